using System;
using System.Collections.Generic;
using System.IO;
using RedExternal;
using Xunit;

namespace RedExternal.Tests {
  public class RedDebugTests {
    /// <summary>
    /// Runs the action with standard output, the stand-in's engine console, captured.
    /// </summary>
    private static string Console(Action action) {
      var previous = System.Console.Out;
      var output = new StringWriter();
      System.Console.SetOut(output);
      try {
        action();
      } finally {
        System.Console.SetOut(previous);
      }
      return output.ToString();
    }

    [Fact]
    public void FilteredTagReachesConsoleAndOtherTagDoesNot() {
      string output = Console(() => {
        RedDebug.Initialize(new NullExternalLogSource(), false, new List<string> { "Game", "AI" }, new List<string>());
        RedDebug.SetTagFiltered("Game", true);
        RedDebug.Log("Game", "shown");
        RedDebug.Log("AI", "hidden");
      });

      Assert.Contains($"Log: Game: shown{Environment.NewLine}", output);
      Assert.DoesNotContain("hidden", output);
    }
  }
}
