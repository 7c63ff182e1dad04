// Stand-in for the Unity engine, which cannot run here: not the engine, only the members that
// src/ calls, written from those callers. The engine console is standard output.
using System;

namespace UnityEngine {
  public class Object {
  }

  public enum LogType {
    Error,
    Warning,
    Log
  }

  public interface ILogHandler {
    void LogFormat(LogType logType, Object context, string format, params object[] args);
    void LogException(Exception exception, Object context);
  }

  public interface ILogger {
    ILogHandler logHandler { get; set; }
    void Log(LogType logType, string tag, object message, Object context);
    void Log(object message);
  }

  /// <summary>
  /// Hands every message to its current handler.
  /// </summary>
  class Logger : ILogger {
    public ILogHandler logHandler { get; set; }

    public Logger(ILogHandler logHandler) {
      this.logHandler = logHandler;
    }

    public void Log(LogType logType, string tag, object message, Object context) {
      logHandler.LogFormat(logType, context, "{0}: {1}", tag, message);
    }

    public void Log(object message) {
      logHandler.LogFormat(LogType.Log, null, "{0}", message);
    }
  }

  /// <summary>
  /// The engine console: one line a message on standard output.
  /// </summary>
  class ConsoleLogHandler : ILogHandler {
    public void LogFormat(LogType logType, Object context, string format, params object[] args) {
      Console.WriteLine($"{logType}: {string.Format(format, args)}");
    }

    public void LogException(Exception exception, Object context) {
      Console.WriteLine(exception);
    }
  }

  public static class Debug {
    public static ILogger unityLogger { get; } = new Logger(new ConsoleLogHandler());

    public static void Log(object message) {
      unityLogger.Log(message);
    }

    public static void LogError(object message) {
      unityLogger.logHandler.LogFormat(LogType.Error, null, "{0}", message);
    }
  }

  public static class Application {
    /// <summary>
    /// The per-user data folder; tests point it at a folder of their own.
    /// </summary>
    public static string persistentDataPath { get; set; } =
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
  }
}
