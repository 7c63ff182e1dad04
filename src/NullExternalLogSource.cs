/*
 * Implements the log source contract with empty methods, so RedDebug can run with nothing written
 * to any external log.
 */
using System.Collections.Generic;

namespace RedExternal {
  public class NullExternalLogSource : IExternalLogSource {

    void System.IDisposable.Dispose() {
    }

    void IExternalLogSource.StartLog(bool startNewLogFile) {
    }

    void IExternalLogSource.LogPreinitMessages(IReadOnlyList<string> preInitMsgs) {
      //NOP
    }

    void IExternalLogSource.LogMessage(object message) {
      //NOP
    }

  }
}
