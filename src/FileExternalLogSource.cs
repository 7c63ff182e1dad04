/*
 * Writes run log output to numbered text files in a folder under Unity's persistent data path,
 * plus a separate file for messages gathered before logging started. StartLog either reopens the
 * highest-numbered run log for appending or creates the next number, first deleting the oldest
 * file once the folder holds the maximum. LogMessage then writes through the single open writer
 * until Dispose closes it. All paths share one folder, which is created when missing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace RedExternal {
  public class FileExternalLogSource : IExternalLogSource {
    private const string LOG_FILE_NAME = "run_log_";
    private const string LOG_FILE_EXTENSION = ".txt";
    private const int MAX_LOG_FILES = 100;
    private const string TALBEVIK_LOG_DIRECTORY_NAME = "/TalbeVikGameLogs";
    private const string PREINIT_LOGFILE_NAME = "/PreInitLog.txt";

    /// <summary>
    /// Splitting on both characters turns "run_log_7.txt" into run, log, 7, txt, so index 2 holds
    /// the number; names that give no number there throw and are skipped.
    /// </summary>
    private static readonly char[] s_logFileNameSplitChars = new[] { '_', '.' };
    private static readonly string s_logFileSearchFormat = LOG_FILE_NAME + "*" + LOG_FILE_EXTENSION;

    /// <summary>
    /// Open run log writer; it is null before StartLog, after Dispose, or when opening failed, and
    /// LogMessage expects it to be set.
    /// </summary>
    private StreamWriter m_externalLogStreamWriter;

    /// <summary>
    /// Returns the full path of the parsable run log with the highest number, or null when the
    /// folder is missing or holds none; because the running maximum starts at 0, a file numbered 0
    /// is never picked.
    /// </summary>
    private static string GetLatestLogFileName() {

      string logDirectoryFullPath = UnityEngine.Application.persistentDataPath + TALBEVIK_LOG_DIRECTORY_NAME;

      string latestLogFilename = null;
      int latestLogNumber = 0;
      
      if (Directory.Exists(logDirectoryFullPath)) {
        var logFiles = Directory.GetFiles(logDirectoryFullPath, s_logFileSearchFormat);
        if (logFiles.Length > 0) {
          foreach (var logFileFullPath in logFiles) {
            try {
              //unity search pattern is greedy so it can find other files
              string logNumber = Path.GetFileName(logFileFullPath).Split(s_logFileNameSplitChars)[2];
              //remember our largest log number
              int parsedLogNumber = int.Parse(logNumber);
              if (parsedLogNumber > latestLogNumber) {
                latestLogNumber = parsedLogNumber;
                latestLogFilename = logFileFullPath;
              }
            } catch {
              //unrelated file was found!
              UnityEngine.Debug.Log($"Couldn't parse filename {logFileFullPath} in run log directory.");
            }
          }
        }
      } 

      return latestLogFilename;
    }

    /// <summary>
    /// Returns largest parsed number plus one, e.g. files 1 to 4 give run_log_5.txt, and an empty
    /// or new folder gives run_log_1.txt. At most one old file is removed per call.
    /// </summary>
    private static string GetNewLogFileName() {
      
      string logDirectoryFullPath = UnityEngine.Application.persistentDataPath + TALBEVIK_LOG_DIRECTORY_NAME;

      int largestLogNumber = 0;
      
      if (Directory.Exists(logDirectoryFullPath)) {
        var logFiles = Directory.GetFiles(logDirectoryFullPath, s_logFileSearchFormat);
        string oldestLogFilename = null;
        DateTime oldestTime = DateTime.Now;
        foreach (var logFileFullPath in logFiles) {
          try {
            //unity search pattern is greedy so it can find other files
            string logNumber = Path.GetFileName(logFileFullPath).Split(s_logFileNameSplitChars)[2];
            
            //remember our largest log number
            int parsedLogNumber = int.Parse(logNumber);
            if (parsedLogNumber > largestLogNumber) {
              largestLogNumber = parsedLogNumber;
            }
            
            //remember the file datetime to delete the oldest
            DateTime logFileWriteTime = File.GetLastWriteTime(logFileFullPath);
            if (logFileWriteTime < oldestTime) {
              oldestLogFilename = logFileFullPath;
              oldestTime = logFileWriteTime;
            }
            
          } catch {
            //unrelated file was found?
            UnityEngine.Debug.Log($"Couldn't parse filename {logFileFullPath} in run log directory.");
          }
        }
        
        // The count includes matched files whose names failed to parse, but only a parsed file can
        // be the one deleted.
        if (logFiles.Length >= MAX_LOG_FILES && !string.IsNullOrEmpty(oldestLogFilename)) {
          File.Delete(oldestLogFilename);
        }

        
      } else {
        // Failure is only logged; the returned path then points into a missing folder, so opening
        // a writer on it in StartLog throws and is caught there.
        try {
          Directory.CreateDirectory(logDirectoryFullPath);
        } catch (System.Exception x) {
          UnityEngine.Debug.unityLogger.Log($"Couldn't create directory {logDirectoryFullPath} for log files ({x})");
        } 
      }

      return $"{logDirectoryFullPath}/{LOG_FILE_NAME}{largestLogNumber + 1}{LOG_FILE_EXTENSION}";
      
    }

    private static string GetPreinitLogName() {
      string logDirectoryFullPath = UnityEngine.Application.persistentDataPath + TALBEVIK_LOG_DIRECTORY_NAME;

      if (!Directory.Exists(logDirectoryFullPath)) {
        try {
          Directory.CreateDirectory(logDirectoryFullPath);
        } catch (System.Exception x) {
          UnityEngine.Debug.unityLogger.Log($"Couldn't create directory {logDirectoryFullPath} for log files ({x})");
        } 
      }
      return logDirectoryFullPath + PREINIT_LOGFILE_NAME;
      
    }

    //IExternalLogSource implementations    

    void IExternalLogSource.StartLog(bool startNewLogFile) {

      string logFilename = null;
      if (!startNewLogFile) {
        logFilename = GetLatestLogFileName();
      }
      
      try {
        if (logFilename == null) {
          logFilename = GetNewLogFileName();
          m_externalLogStreamWriter = new StreamWriter(logFilename, false); //always start a new
        } else {
          m_externalLogStreamWriter = new StreamWriter(logFilename, true); //start log from end of existing log
        }

      } catch (Exception x) {
        // On failure the writer stays null, so LogMessage has nothing to write to until a later
        // StartLog succeeds.
        UnityEngine.Debug.LogError($"Could not open log file at {logFilename}  ({x})");
        m_externalLogStreamWriter = null;
      }
    }

    /// <summary>
    /// Nulling the writer in finally lets StartLog open a fresh one even when Close threw.
    /// </summary>
    void IDisposable.Dispose() {
      //close external log
      try {
        m_externalLogStreamWriter?.Close(); 
      } catch (Exception x) {
        UnityEngine.Debug.LogError($"Could not close log file ({x})");
      } finally {
        m_externalLogStreamWriter = null;
      }
    }

    void IExternalLogSource.LogPreinitMessages(IReadOnlyList<string> preInitMsgs) {
      string preInitLogFilename = GetPreinitLogName();
      // Deleting first means the file holds only this batch, even though the writer below opens in
      // append mode.
      if (File.Exists(preInitLogFilename)) {
        File.Delete(preInitLogFilename);
      }

      try {
        using (var preinitFileWriter = new StreamWriter(preInitLogFilename, true)) {
          foreach (string preinitString in preInitMsgs) {
            preinitFileWriter.WriteLine(preinitString);
          }
        }
      } catch (Exception x) {
        UnityEngine.Debug.unityLogger.Log($"Couldn't write file at {preInitLogFilename} for log files ({x})");
      }
    }

    void IExternalLogSource.LogMessage(object message) {
      // Flushing after every line puts each message on disk at once, so the file is complete up to
      // the last call even if Dispose never runs.
      m_externalLogStreamWriter.WriteLine(message);
      m_externalLogStreamWriter.Flush();
    }
  }
}
