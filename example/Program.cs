// Does a game's part: starts RedDebug, logs under a few tags and shuts it down.
using System;
using System.Collections.Generic;
using System.IO;
using RedExternal;

// Runs RedDebug as a game would: one message before Initialize, messages under three tags with
// Game shown on the console, an engine message, a second run log, then Shutdown.
RedDebug.Log("Game", "Loading settings before RedDebug starts");

// false leaves RedDebug enabled; the last list names the tags written to the run log.
RedDebug.Initialize(
  new FileExternalLogSource(),
  false,
  new List<string> { "Game", "AI", "Network" },
  new List<string> { "Game", "Network" });
RedDebug.SetTagFiltered("Game", true);

RedDebug.Log("Game", "Level loaded");
RedDebug.LogWarning("Game", "Frame took 40 ms");
RedDebug.Log("AI", "Path found");
RedDebug.LogWarning("Network", "Ping above 200 ms");
UnityEngine.Debug.Log("Engine: scene ready");

RedDebug.StartNewLog();
RedDebug.Log("Network", "Reconnected");
RedDebug.Shutdown();

Console.WriteLine($"Logs are in {Path.Combine(UnityEngine.Application.persistentDataPath, "TalbeVikGameLogs")}");
