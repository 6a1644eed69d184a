// Test helper: a GameMgr started as a scene starts it, frames played until a condition holds, and
// the GameServer stand-in on 127.0.0.1 serving a temporary folder.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using JalbeRix;
using LuaInterface;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class TestGame : IDisposable
{
    /// <summary>
    /// add converts each argument with tostring and joins them with commas, so add('x', 2, true)
    /// logs "x,2,true".
    /// </summary>
    private const string Prelude = @"log = {}
function add(...)
  local t = table.pack(...)
  for i = 1, t.n do t[i] = tostring(t[i]) end
  log[#log + 1] = table.concat(t, ',')
end
";
    /// <summary>
    /// Static, so one temp web root and one server are shared by every test in the run.
    /// </summary>
    public static readonly string WebRoot = Directory.CreateTempSubdirectory("jalberix-www").FullName;
    public static readonly GameServer Server = new GameServer(WebRoot);
    private readonly GameObject _GameObject;

    public TestGame(string mainScript = "")
    {
        // Written under streamingAssetsPath, and GameMgr refers to it by the path relative to that
        // folder.
        ScriptPath = Path.Combine(Application.streamingAssetsPath, "Tests", "Main.lua");
        Directory.CreateDirectory(Path.GetDirectoryName(ScriptPath));
        File.WriteAllText(ScriptPath, Prelude + mainScript);
        _GameObject = new GameObject("GameMgr");
        _GameObject.AddComponent<GameMgr>().LuaMainScript = "Tests/Main.lua";
        // Plays one frame so GameMgr starts and runs the script before the constructor returns.
        EngineLoop.Frame(0.02f);
    }

    public string ScriptPath { get; private set; }

    public LuaState Lua
    {
        get { return GameMgr.Instance.GetLuaEngine().LuaState; }
    }

    public static string Url(string file)
    {
        return "http://127.0.0.1:" + Server.HttpPort + "/" + file;
    }

    /// <summary>
    /// Evaluates the expression into the global __table, which is overwritten on every call.
    /// </summary>
    public LuaTable Table(string expression)
    {
        Lua.DoString("__table = " + expression);
        return Lua.GetTable("__table");
    }

    public string[] Log()
    {
        LuaTable log = Lua.GetTable("log");
        // Lua arrays start at 1, so the range runs from 1 to the log's length.
        return Enumerable.Range(1, log.Length).Select(i => (string)log[i]).ToArray();
    }

    /// <summary>Plays frames until the condition holds; fails after ten seconds.</summary>
    public static void Until(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            // Fails the test after 10 seconds. The short sleep gives socket and HTTP work time to
            // progress between frames.
            Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
            Thread.Sleep(2);
            EngineLoop.Frame(0.02f);
        }
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(_GameObject);
    }
}
