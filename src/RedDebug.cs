/*
 * Routes tagged log calls to the Unity console and to an external log source, installing itself as
 * Unity's log handler. Messages logged before Initialize are buffered as text and handed to the
 * source's pre-init log during Initialize. After that, a tag reaches the console only while it is
 * in the filtered set, and reaches the external log only if it is in the list given for external
 * logging. Disabling at Initialize turns all logging calls into no-ops.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RedExternal {
  public class RedDebug : ILogHandler {
    private static bool s_isInitialized = false;
    private static bool s_redDebugDisabled = false;
    private static bool s_externalLogEnabled = false;

    /// <summary>
    /// Same logger object that Debug.unityLogger refers to; since Initialize swaps its handler to
    /// this instance, calls on it pass through LogFormat below.
    /// </summary>
    private readonly ILogger m_defaultLogger = Debug.unityLogger;
    /// <summary>
    /// Captured at construction, before Initialize replaces the handler, so it keeps Unity's
    /// original handler.
    /// </summary>
    private readonly ILogHandler m_defaultLogHandler = Debug.unityLogger.logHandler;
    /// <summary>
    /// Tags whose messages go to the console; empty at start, so nothing reaches the console until
    /// a tag is marked filtered.
    /// </summary>
    private readonly HashSet<string> m_filteredTags = new HashSet<string>();
    private readonly LogType[] m_knownLogTypes = (LogType[])Enum.GetValues(typeof(LogType));

    private List<string> m_knownTags;
    private List<string> m_tagsForExternalLog;
    private static readonly List<string> s_preInitLogMsgs = new List<string>();
    private IExternalLogSource m_externalLogSource;

    //keep a singleton instance
    private static RedDebug s_instance;

    private static RedDebug Instance {
      get {
        if (s_instance == null) {
          s_instance = new RedDebug();
        }

        return s_instance;
      }
    }

    /// <param name="outputSrc">The source of where external logging will occur, if set for external logging.</param>
    /// <param name="isDisabled">Whether debugging is disabled.</param>
    /// <param name="tagList">The full list of log tags.</param>
    /// <param name="tagsForRedDebugLog">Filter for Red External log output.</param>
    public static void Initialize(
      IExternalLogSource outputSrc,
      bool isDisabled,
      List<string> tagList,
      List<string> tagsForRedDebugLog) {
      // Marked initialized even when disabled, so messages stop being buffered; LogInternal
      // returns early instead.
      s_isInitialized = true;
      s_externalLogEnabled = false;

      s_redDebugDisabled = isDisabled;
      if (s_redDebugDisabled) {
        return;
      }

      try {
        Instance.m_knownTags = tagList;
        // A run log left open by an earlier Initialize is closed before the new source replaces it.
        Instance.CloseExternalLog();
        Instance.m_externalLogSource = outputSrc;

        //attach our log handler
        Debug.unityLogger.logHandler = Instance;

        Instance.StartExternalLog(false, tagsForRedDebugLog);

        // The buffer is handed over even if no external tags were given, then emptied so it is
        // written only once.
        if (s_preInitLogMsgs.Count > 0) {
          Instance.m_externalLogSource.LogPreinitMessages(s_preInitLogMsgs);
          s_preInitLogMsgs.Clear();
        }
      } catch (Exception x) {
        Debug.LogError($"Unable to initialize RedDebug, continuing. {x}");
      }
    }


    public static void Shutdown() {
      Instance.CloseExternalLog();
    }

    public static void StartNewLog() {
      //if we have a current log file, replace it with a new log file
      try {
        if (s_externalLogEnabled) {
          Instance.CloseExternalLog();
          // Reuses the current external tag list and forces a new file instead of appending to the
          // latest one.
          Instance.StartExternalLog(true, Instance.m_tagsForExternalLog);
        }
      } catch (Exception x) {
        Debug.LogError($"Could not start a new log file  ({x})");
      }
    }

    private static void LogInternal(LogType logType, string tag, object message, UnityEngine.Object context) {
      if (s_redDebugDisabled) {
        return;
      }

      try {
        if (s_isInitialized) {
          //send the log message only if it is filtered
          if (Instance.m_filteredTags.Contains(tag)) {
            Instance.m_defaultLogger.Log(logType, tag, message, context);
          }
        
          if ((Instance.m_tagsForExternalLog != null) && Instance.m_tagsForExternalLog.Contains(tag)) {
            Instance.m_externalLogSource.LogMessage(message);
          }
        } else {
          // Tag and context are dropped from buffered entries, e.g. a warning "ready" becomes
          // "Warning: ready".
          string preInitMsg = $"{logType}: {message}";
          s_preInitLogMsgs.Add(preInitMsg);
        }
      } catch (Exception x) {
        Debug.LogError($"Could not write message to log file: {message}  ({x})");
      }
    }

    //public static methods
    public static void Log(string tag, object message, UnityEngine.Object context = null) {
      LogInternal(LogType.Log, tag, message, context);
    }

    public static void LogWarning(string tag, object message, UnityEngine.Object context = null) {
      LogInternal(LogType.Warning, tag, message, context);
    }


    public static void SetTagFiltered(string tag, bool filter) {
      // Does nothing until Initialize has stored a tag list. An unknown tag is added to that list,
      // which is the caller's own list object.
      if (Instance.m_knownTags == null || Instance.m_filteredTags == null) {
        return;
      }

      if (!Instance.m_knownTags.Contains(tag)) {
        Instance.m_knownTags.Add(tag);
      }
      
      if (filter) {
        Instance.m_filteredTags.Add(tag);
      } else {
        Instance.m_filteredTags.Remove(tag);
      }
    }


    public static void SetAllTagsFiltered(bool filter) {
      if (Instance.m_knownTags == null) {
        return;
      }

      // SetTagFiltered only adds tags not already present, so the list is not changed while being
      // enumerated.
      foreach (string knownTag in Instance.m_knownTags) {
        SetTagFiltered(knownTag, filter);
      }
    }


    /// <summary>
    /// Hides only the given tag from the console: every other known tag is marked filtered.
    /// </summary>
    public static void SetAllButTagFiltered(string tag) {
      if (Instance.m_knownTags == null || Instance.m_filteredTags == null) {
        return;
      }
      
      if (!Instance.m_knownTags.Contains(tag)) {
        Instance.m_knownTags.Add(tag);
      }

      Instance.m_filteredTags.Clear();
      foreach (string knownTag in Instance.m_knownTags) {
        if (knownTag != tag) {
          Instance.m_filteredTags.Add(knownTag);
        }
      }
    }

    public static void ClearTagFilters() {
      Instance.m_filteredTags?.Clear();
    }


    //ILogHandler implementation

    void ILogHandler.LogFormat(LogType logType, UnityEngine.Object context, string format, params object[] args) {
      if (s_redDebugDisabled) {
        return;
      }

      // The original handler is put back for the duration of the call, so logging it does through
      // Debug.unityLogger goes to it instead of re-entering this method.
      Debug.unityLogger.logHandler = m_defaultLogHandler;
      m_defaultLogHandler.LogFormat(logType, context, format, args);
      Debug.unityLogger.logHandler = this;
    }

    void ILogHandler.LogException(Exception exception, UnityEngine.Object context) {
      if (s_redDebugDisabled) {
        return;
      }
      
      Debug.unityLogger.logHandler = m_defaultLogHandler;
      m_defaultLogHandler.LogException(exception, context);
      Debug.unityLogger.logHandler = this;
    }

    /// <summary>
    /// Stores the tag list as given, null included; the source is started and external logging
    /// marked enabled only for a non-empty list, so an empty list leaves external output off.
    /// </summary>
    private void StartExternalLog(bool forceStartNewLogFile, List<string> listOfTagsForExternalLogging = null) {
      if (s_redDebugDisabled) {
        return;
      }

      if (listOfTagsForExternalLogging != null) {
        m_tagsForExternalLog = listOfTagsForExternalLogging;
      } else {
        m_tagsForExternalLog = null;
      }

      if (listOfTagsForExternalLogging != null && listOfTagsForExternalLogging.Count > 0) {
        s_externalLogEnabled = true;
        m_externalLogSource.StartLog(forceStartNewLogFile);
      }
    }

    private void CloseExternalLog() {
      if (s_redDebugDisabled) {
        return;
      }
      // The source is disposed but kept, so StartNewLog can start it again on the same object;
      // s_externalLogEnabled is left as it was.
      m_externalLogSource?.Dispose();

    }
  }
}
