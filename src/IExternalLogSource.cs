/*
 * Contract for a run log target: start it, write pre-init messages, write messages, and dispose to
 * close.
 */
using System;
using System.Collections.Generic;

namespace RedExternal {
  public interface IExternalLogSource: IDisposable {
    void StartLog(bool startNewLogFile);
    void LogPreinitMessages(IReadOnlyList<string> preInitMsgs);
    void LogMessage(object message);
  }
}
