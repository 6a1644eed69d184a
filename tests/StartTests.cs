/*
 * Covers start-up and restart. Example.Program.Main runs its main script, returns 0 and leaves no
 * GameMgr instance behind. ReStart replaces the Lua state and runs the main script text read at
 * start, even after the file is deleted, and networking works again in the new state.
 * BufferWrap.New accepts no arguments.
 */
using System;
using System.IO;
using JalbeRix;
using LuaInterface;
using Xunit;

public class StartTests
{
    [Fact]
    public void ExampleRunsTheMainScriptAndExits()
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, Example.Program.Main());
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Contains("BufferWrap.New(): BufferWrap", output.ToString());
        Assert.Contains("BufferWrap.New(1): false, invalid arguments to ctor method: BufferWrap.New", output.ToString());
        // After Main returns, no GameMgr instance remains.
        Assert.Null(GameMgr.Instance);
    }

    [Fact]
    public void ReStartRunsTheMainScriptReadAtStartInANewState()
    {
        // main counts the runs of the script in one state. A value of 1 after the restart shows a
        // single fresh run, with nothing carried over.
        using (var game = new TestGame("main = (main or 0) + 1" + NetWorkTests.Handler))
        {
            LuaState first = game.Lua;
            first.DoString("earlier = 1");
            GameLuaWrappers.BindRecvTableGame(first.GetTable("proto"), 7, 0x0102);
            GameLuaWrappers.ReLoadProto();
            NetWorkTests.Connect(game);
            // With the file deleted, the new state can only run the text that was read at start.
            File.Delete(game.ScriptPath);
            GameLuaWrappers.ReStart();
            Assert.NotSame(first, game.Lua);
            game.Lua.DoString("assert(earlier == nil and main == 1)");

            // Binding and connecting are done again through the new state before sending.
            GameLuaWrappers.BindRecvTable(game.Lua.GetTable("proto"), NetWorkTests.Key);
            GameLuaWrappers.ReLoadProto();
            NetWorkTests.Connect(game);
            Assert.True(JalbeRixEntry.GetManager<NetWorkManager>().SendMessage(1, NetWorkTests.Message(game, NetWorkTests.Key)));
            NetWorkTests.WaitForPacket(game);
            game.Lua.DoString(NetWorkTests.CheckMessage);
        }
    }

    [Fact]
    public void BufferWrapNewMakesAnObjectAndRejectsArguments()
    {
        using (var game = new TestGame())
        {
            game.Lua.DoString("local b = BufferWrap.New() add(tostring(b), getmetatable(b) == BufferWrap) add(pcall(BufferWrap.New, 1))");
            Assert.Equal(new[] { "BufferWrap,true", "false,invalid arguments to ctor method: BufferWrap.New" }, game.Log());
            // An uncaught error surfaces as a LuaException whose message is the bare ctor error.
            var e = Assert.Throws<LuaException>(() => game.Lua.DoString("BufferWrap.New(1, 2)"));
            Assert.Equal("invalid arguments to ctor method: BufferWrap.New", e.Message);
            game.Lua.DoString("add(tostring(BufferWrap.New()))");
            // Logging still works after the error, adding a third entry.
            Assert.Equal(3, game.Log().Length);
        }
    }
}
