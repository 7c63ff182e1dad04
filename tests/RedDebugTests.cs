using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using Application = UnityEngine.Application;

namespace RedExternal.Tests {
  /// <summary>
  /// The game's start, done once for every test: RedDebug keeps its state in statics, so only
  /// messages logged before the first Initialize reach the pre-init log.
  /// </summary>
  public class GameStart : IDisposable {
    /// <summary>
    /// Dispose deletes this folder recursively, which also removes every test's folder, since
    /// NewLogFolder and the regular-file test create theirs under Root.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "RedDebugTests-" + Guid.NewGuid());
    public readonly string StartLogFolder;

    public GameStart() {
      StartLogFolder = RedDebugTests.NewLogFolder(Root);
      Directory.CreateDirectory(StartLogFolder);
      // Numerically 10 is the highest, but as text run_log_10 sorts before run_log_9, so the start
      // test proves the run log is chosen by number and appended to, not replaced.
      File.WriteAllText(Path.Combine(StartLogFolder, "run_log_9.txt"), "nine\n");
      File.WriteAllText(Path.Combine(StartLogFolder, "run_log_10.txt"), "ten\n");

      // The expected PreInitLog text keeps each message's log type as a prefix, while run log
      // lines hold only the message.
      RedDebug.Log("Game", "before start");
      RedDebug.LogWarning("Game", "early warning");
      RedDebug.Initialize(new FileExternalLogSource(), false, new List<string> { "Game" }, new List<string> { "Game" });
      RedDebug.Log("Game", "after start");
      RedDebug.Shutdown();
    }

    public void Dispose() {
      Directory.Delete(Root, true);
    }
  }

  public class RedDebugTests : IClassFixture<GameStart> {
    private static readonly string NL = Environment.NewLine;
    private readonly GameStart m_gameStart;
    private readonly string m_logFolder;

    public RedDebugTests(GameStart gameStart) {
      m_gameStart = gameStart;
      m_logFolder = NewLogFolder(gameStart.Root);
      // Tag filters live in statics and would carry over from the previous test; once cleared, no
      // tag reaches the console.
      RedDebug.ClearTagFilters();
    }

    /// <summary>
    /// Points persistentDataPath at a new folder and returns the log folder under it.
    /// </summary>
    public static string NewLogFolder(string root) {
      Application.persistentDataPath = Directory.CreateDirectory(Path.Combine(root, Guid.NewGuid().ToString())).FullName;
      return Path.Combine(Application.persistentDataPath, "TalbeVikGameLogs");
    }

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
        // Restored in finally so a throwing action doesn't leave later tests writing into this
        // writer.
        System.Console.SetOut(previous);
      }
      return output.ToString();
    }

    /// <summary>
    /// Every test passes the same Game and AI list third; only the run-log tags and the disabled
    /// flag vary.
    /// </summary>
    private static void Initialize(IExternalLogSource source, List<string> tagsForRunLog, bool isDisabled = false) {
      RedDebug.Initialize(source, isDisabled, new List<string> { "Game", "AI" }, tagsForRunLog);
    }

    private string RunLogPath(int number) {
      return Path.Combine(m_logFolder, $"run_log_{number}.txt");
    }

    private string RunLog(int number) {
      return File.ReadAllText(RunLogPath(number));
    }

    [Fact]
    public void StartWritesPreInitLogAndAppendsToHighestNumberedRunLog() {
      string folder = m_gameStart.StartLogFolder;
      Assert.Equal($"Log: before start{NL}Warning: early warning{NL}", File.ReadAllText(Path.Combine(folder, "PreInitLog.txt")));
      Assert.Equal($"ten\nafter start{NL}", File.ReadAllText(Path.Combine(folder, "run_log_10.txt")));
      Assert.Equal("nine\n", File.ReadAllText(Path.Combine(folder, "run_log_9.txt")));
      // No run_log_11 exists, so Initialize continued the highest-numbered log instead of opening
      // a new one.
      Assert.False(File.Exists(Path.Combine(folder, "run_log_11.txt")));
    }

    [Fact]
    public void MessagesGoToRunLogByRunLogTagsAndToConsoleByFilteredTags() {
      Initialize(new FileExternalLogSource(), new List<string> { "Game" });
      RedDebug.SetTagFiltered("AI", true);
      string output = Console(() => {
        RedDebug.Log("AI", "shown");
        RedDebug.LogWarning("Game", "filed");
      });
      RedDebug.Shutdown();

      Assert.Equal($"Log: AI: shown{NL}", output);
      Assert.Equal($"filed{NL}", RunLog(1));
    }

    [Fact]
    public void TagFiltersChooseWhichTagsReachTheConsole() {
      Initialize(new NullExternalLogSource(), new List<string>());
      string TagsShown() {
        string output = Console(() => {
          foreach (string tag in new[] { "Game", "AI", "UI" }) {
            RedDebug.Log(tag, "m");
          }
        });
        // Turns each "Log: UI: m" line into "UI ", so the result lists the shown tags in logging
        // order.
        return output.Replace("Log: ", "").Replace($": m{NL}", " ").Trim();
      }

      RedDebug.SetTagFiltered("UI", true);
      Assert.Equal("UI", TagsShown());
      RedDebug.SetTagFiltered("UI", false);
      Assert.Equal("", TagsShown());
      RedDebug.SetAllTagsFiltered(true);
      Assert.Equal("Game AI UI", TagsShown());
      // UI shows too, though it is outside the Game and AI list given to Initialize.
      RedDebug.SetAllButTagFiltered("AI");
      Assert.Equal("Game UI", TagsShown());
      RedDebug.ClearTagFilters();
      Assert.Equal("", TagsShown());
    }

    [Fact]
    public void StartNewLogOpensTheNextNumber() {
      Initialize(new FileExternalLogSource(), new List<string> { "Game" });
      RedDebug.Log("Game", "one");
      RedDebug.StartNewLog();
      RedDebug.Log("Game", "two");
      RedDebug.Shutdown();

      Assert.Equal($"one{NL}", RunLog(1));
      Assert.Equal($"two{NL}", RunLog(2));
    }

    [Fact]
    public void InitializeAgainAndShutdownCloseTheRunLog() {
      Initialize(new FileExternalLogSource(), new List<string> { "Game" });
      RedDebug.Log("Game", "first");
      // Reopens the highest-numbered log, run_log_1, and appends to it.
      Initialize(new FileExternalLogSource(), new List<string> { "Game" });
      RedDebug.Log("Game", "last");
      RedDebug.Shutdown();

      // Only a closed file can be opened with no sharing.
      using (new FileStream(RunLogPath(1), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
      }
      Assert.Equal($"first{NL}last{NL}", RunLog(1));
    }

    [Fact]
    public void DisabledRedDebugWritesNothing() {
      Initialize(new FileExternalLogSource(), new List<string> { "Game" });
      RedDebug.SetTagFiltered("Game", true);
      // Game is filtered in and is a run-log tag, yet once disabled neither console nor file gets
      // the message; run_log_1 exists, empty, from the first Initialize.
      Initialize(new FileExternalLogSource(), new List<string> { "Game" }, isDisabled: true);

      Assert.Equal("", Console(() => RedDebug.Log("Game", "hidden")));
      Assert.Equal("", RunLog(1));
    }

    [Fact]
    public void EngineMessageReachesConsoleOnceThroughRedDebug() {
      Initialize(new NullExternalLogSource(), new List<string>());

      // A single expected line means the engine message is printed once while RedDebug is
      // initialized.
      Assert.Equal($"Log: engine{NL}", Console(() => UnityEngine.Debug.Log("engine")));
    }

    [Fact]
    public void NullLogSourceWritesNoFile() {
      Initialize(new NullExternalLogSource(), new List<string> { "Game" });
      RedDebug.Log("Game", "nowhere");
      RedDebug.StartNewLog();
      RedDebug.Shutdown();

      Assert.False(Directory.Exists(m_logFolder));
    }

    [Fact]
    public void NewRunLogDeletesOldestOfHundredAndLeavesFilesWithoutNumber() {
      Directory.CreateDirectory(m_logFolder);
      for (int number = 1; number <= 100; number++) {
        File.WriteAllText(RunLogPath(number), "");
        // File n is dated an hour ago plus n seconds; run_log_50 is then set two days back and
        // becomes the oldest numbered file.
        File.SetLastWriteTime(RunLogPath(number), DateTime.Now.AddHours(-1).AddSeconds(number));
      }
      File.SetLastWriteTime(RunLogPath(50), DateTime.Now.AddDays(-2));
      string noNumber = Path.Combine(m_logFolder, "run_log_old.txt");
      File.WriteAllText(noNumber, "old");
      // Older still, but with no number in its name, so the deletion must pass it over.
      File.SetLastWriteTime(noNumber, DateTime.Now.AddDays(-3));

      Initialize(new FileExternalLogSource(), new List<string> { "Game" });
      RedDebug.Log("Game", "latest");
      RedDebug.StartNewLog();
      RedDebug.Shutdown();

      Assert.Equal($"latest{NL}", RunLog(100));
      // The oldest file, 50, was deleted to make room for 101, not the lowest number, 1.
      Assert.False(File.Exists(RunLogPath(50)));
      Assert.True(File.Exists(RunLogPath(1)));
      Assert.True(File.Exists(RunLogPath(101)));
      Assert.Equal("old", File.ReadAllText(noNumber));
    }

    [Fact]
    public void RunLogThatCannotOpenIsReportedAndLaterMessagesAreNotThrown() {
      Application.persistentDataPath = Path.Combine(m_gameStart.Root, "regular-file");
      // persistentDataPath is now a regular file, so no log folder can be made beneath it; the
      // failed open and each unwritten message are reported as errors, not thrown.
      File.WriteAllText(Application.persistentDataPath, "");

      string output = Console(() => {
        Initialize(new FileExternalLogSource(), new List<string> { "Game" });
        RedDebug.Log("Game", "lost");
      });

      Assert.Contains("Error: Could not open log file at", output);
      Assert.Contains("Error: Could not write message to log file: lost", output);
    }
  }
}
