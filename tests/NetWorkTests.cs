/*
 * Covers the socket layer end to end. A Lua handler is bound for connect, close, error and receive
 * events, and proto rule strings are bound to 64-bit packet keys. Messages built from Lua tables
 * are sent to the local server, and each test expects the server to send the packet back, where it
 * fills the bound table. Connect binds the handler and waits for OnConnectEnd on channel 1 before
 * any send, and rules take effect only after ReLoadProto. Further tests cover compressed long
 * bodies, raw buffers, rejected messages, channel events and rule parsing.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using JalbeRix;
using LuaInterface;
using Xunit;

public class NetWorkTests
{
    internal const string Handler = @"
handler = {}
for _, name in ipairs({ 'OnConnectEnd', 'OnDisConnect', 'OnConnectedError', 'OnSocketClosed' }) do
  handler[name] = function(self, id) add(name, id, self == handler) end
end
function handler:OnRecvPacket(key, t) received = t add('OnRecvPacket', key, self == handler) end
proto = { 'Id(0,3,0,0)', 'Big(0,5,0,0)', 'Ratio(0,8,0,0)', 'Nick(0,14,16,0)', 'Pos(0,(X(0,7,0,0),Y(0,1,0,0)),0,0)',
  'Count(0,10,0,0)', 'Items@12(0,(Kind(0,2,0,0),Num(0,4,0,0)),0,Count)', 'Pair(0,11,0,2)' }
message = { Id = -5, Big = 1 << 40, Ratio = 0.25, Nick = '玩家one', Pos = { X = 1.5, Y = -2 }, Count = 2,
  Items = { { Kind = 1, Num = 10 }, { Kind = 2, Num = 20 } }, Pair = { -1, 7 } }
";
    /// <summary>
    /// r == proto checks that the received data fills the bound proto table itself. The remaining
    /// checks cover nested, 64-bit, fractional, non-ASCII and array values.
    /// </summary>
    internal const string CheckMessage = "local r = received assert(r == proto and r.Id == -5 and r.Big == 1 << 40 and r.Ratio == 0.25 and r.Nick == '玩家one' and r.Pos.X == 1.5 and r.Pos.Y == -2 and r.Count == 2 and #r.Items == 2 and r.Items[2].Kind == 2 and r.Items[2].Num == 20 and r.Pair[1] == -1 and r.Pair[2] == 7)";
    /// <summary>
    /// Packs 1, 2 and 3 into the top three bytes and 3 into the lowest byte, which gives
    /// 0x0102030000000003.
    /// </summary>
    internal const ulong Key = 1UL << 56 | 2UL << 48 | 3UL << 40 | 3;

    private static NetWorkManager Manager
    {
        get { return JalbeRixEntry.GetManager<NetWorkManager>(); }
    }

    private static TestGame Connect()
    {
        return Connect(new TestGame(Handler));
    }

    internal static TestGame Connect(TestGame game)
    {
        GameLuaWrappers.BindNetWorkHandler(game.Lua.GetTable("handler"));
        GameLuaWrappers.ConnectServer("127.0.0.1", TestGame.Server.TcpPort, 1);
        TestGame.Until(() => game.Log().Contains("OnConnectEnd,1,true"));
        return game;
    }

    /// <summary>
    /// Returns the shared global message table after setting its head. Later edits to message, such
    /// as those in the bad-message test, carry over to the next send.
    /// </summary>
    internal static LuaTable Message(TestGame game, ulong key)
    {
        LuaTable message = game.Lua.GetTable("message");
        message["head"] = key;
        return message;
    }

    /// <summary>
    /// Counts every OnRecvPacket line logged so far, so waiting for count n includes packets that
    /// arrived earlier.
    /// </summary>
    internal static void WaitForPacket(TestGame game, int count = 1)
    {
        TestGame.Until(() => game.Log().Count(l => l.StartsWith("OnRecvPacket")) >= count);
    }

    [Fact]
    public void MessageRoundTripFillsTheBoundProtoTable()
    {
        using (TestGame game = Connect())
        {
            Assert.True(GameLuaWrappers.BindRecvTable(game.Lua.GetTable("proto"), Key));
            GameLuaWrappers.ReLoadProto();
            Assert.True(Manager.SendMessage(1, Message(game, Key)));
            WaitForPacket(game);
            // Lua integers are signed 64-bit, so the key appears in the log in its long form.
            Assert.Equal("OnRecvPacket," + unchecked((long)Key) + ",true", game.Log().Last());
            game.Lua.DoString(CheckMessage);
        }
    }

    [Fact]
    public void LongBodyGoesOutCompressedAndComesBackWhole()
    {
        // 40000 repeated bytes are expected to compress to under 1000 bytes on the wire, while
        // GetAddr reports the uncompressed body length.
        var packet = new NetWorkPacket();
        packet.Head.ParseUInt64(Key);
        packet.Stream.WriteSChars(new string('x', 40000), 40000);
        var wire = new MiMemStream();
        new NetWorkHelper().Serialize(packet, wire);
        Assert.Equal(40000, packet.GetAddr());
        Assert.True(wire.Length < 1000);
        var fresh = new NetWorkPacket();
        fresh.Stream.WriteInt32(42);
        // After writing, ResetRead lets the same stream be read from its start.
        fresh.ResetRead();
        Assert.Equal(42, fresh.Stream.ReadInt32());

        using (TestGame game = Connect())
        {
            // 'ab' repeated 20000 times is 40000 characters, which matches the declared length of
            // Text.
            game.Lua.DoString("long = { 'Text(0,15,40000,0)' } longMessage = { head = " + unchecked((long)Key) + ", Text = string.rep('ab', 20000) }");
            GameLuaWrappers.BindRecvTable(game.Lua.GetTable("long"), Key);
            GameLuaWrappers.ReLoadProto();
            Assert.True(Manager.SendMessage(1, game.Lua.GetTable("longMessage")));
            WaitForPacket(game);
            game.Lua.DoString("assert(received.Text == string.rep('ab', 20000))");
        }
    }

    [Fact]
    public void GameKeyBindsHeadBytesGameIndexAndCommand()
    {
        using (TestGame game = Connect())
        {
            // Binds by top byte 7 and the pair 0x0102. The key sent below carries 7, then 1 and 2
            // in the next bytes, and is expected to reach the proto table.
            Assert.True(GameLuaWrappers.BindRecvTableGame(game.Lua.GetTable("proto"), 7, 0x0102));
            GameLuaWrappers.ReLoadProto();
            Assert.True(Manager.SendMessage(1, Message(game, 7UL << 56 | 1UL << 48 | 2UL << 40 | 3)));
            WaitForPacket(game);
            game.Lua.DoString(CheckMessage);
        }
    }

    [Fact]
    public void SendBufferSendsTheStreamBytesUnchanged()
    {
        using (TestGame game = Connect())
        {
            // Key 3 on its own is bound to rule raw. SendBuffer sends the int 42 and "ok" padded
            // to 4 characters with no other change, and the echo is parsed through raw.
            game.Lua.DoString("raw = { 'A(0,3,0,0)', 'B(0,15,4,0)' }");
            GameLuaWrappers.BindRecvTable(game.Lua.GetTable("raw"), 3);
            GameLuaWrappers.ReLoadProto();
            var buffer = new MiMemStream();
            buffer.WriteInt32(42);
            buffer.WriteSChars("ok", 4);
            Assert.True(Manager.SendBuffer(1, buffer));
            WaitForPacket(game);
            game.Lua.DoString("assert(received.A == 42 and received.B == 'ok')");
        }
    }

    [Fact]
    public void ConnectCloseAndErrorEventsReachLua()
    {
        using (TestGame game = Connect())
        {
            Assert.True(Manager.HasNetWorkChannel(1));
            Assert.False(Manager.IsClosed(1));
            INetWorkChannel channel = Assert.Single(Manager.GetAllNetworkChannels());
            Assert.True(channel.ChannelID == 1 && channel.Connected);

            // Close raises OnSocketClosed before it returns and keeps the channel registered as
            // closed. DisConnectServer then removes the channel.
            Manager.Close(1);
            Assert.Equal("OnSocketClosed,1,true", game.Log().Last());
            Assert.True(Manager.IsClosed(1));
            GameLuaWrappers.DisConnectServer(1);
            Assert.False(Manager.HasNetWorkChannel(1));
            Assert.Empty(Manager.GetAllNetworkChannels());

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // A C# subscriber to the error event runs alongside the Lua handler. Here it creates
            // channel 4, which is checked after the failure.
            Manager.ChannelConnectedError += id => Manager.CreateNetWorkChannel(4);
            GameLuaWrappers.ConnectServer("127.0.0.1", closedPort, 2);
            // Calls JalbeRixEntry.Update directly instead of playing full frames, with a 10 second
            // limit.
            Assert.True(SpinWait.SpinUntil(() => { JalbeRixEntry.Update(0.02f, 0.02f); return game.Log().Contains("OnConnectedError,2,true"); }, 10000));
            Assert.True(Manager.IsClosed(2) && Manager.HasNetWorkChannel(4));

            // A 300-character host name is longer than a DNS name may be, so the connect is
            // expected to fail and report the error to Lua on channel 3.
            GameLuaWrappers.ConnectServer(new string('a', 300), TestGame.Server.TcpPort, 3);
            TestGame.Until(() => game.Log().Contains("OnConnectedError,3,true"));
        }
    }

    [Fact]
    public void BadMessagesAreNotSentAndUnknownPacketsAreDropped()
    {
        // Stderr is captured so the drop message for the unknown packet can be checked once the
        // game is disposed.
        TextWriter errors = Console.Error;
        var log = new StringWriter();
        Console.SetError(log);
        try
        {
            using (TestGame game = Connect())
            {
                GameLuaWrappers.BindRecvTable(game.Lua.GetTable("proto"), Key);
                GameLuaWrappers.ReLoadProto();
                // Each of these is expected to return false without sending: a key with no bound
                // rule, a nil Nick, a string Id, and Count 2 with only one item.
                Assert.False(Manager.SendMessage(1, Message(game, Key + 0x100)));
                game.Lua.DoString("message.Nick = nil");
                Assert.False(Manager.SendMessage(1, Message(game, Key)));
                game.Lua.DoString("message.Nick = '玩家one' message.Id = 'abc'");
                Assert.False(Manager.SendMessage(1, Message(game, Key)));
                game.Lua.DoString("message.Id = -5 message.Items[2] = nil");
                Assert.False(Manager.SendMessage(1, Message(game, Key)));

                var unknown = new MiMemStream();
                // A bare int body is expected to come back and be dropped with a "no rule"
                // message, so exactly one OnRecvPacket appears, from the valid message.
                unknown.WriteInt32(1);
                Assert.True(Manager.SendBuffer(1, unknown));
                game.Lua.DoString("message.Items[2] = { Kind = 2, Num = 20 }");
                Assert.True(Manager.SendMessage(1, Message(game, Key)));
                WaitForPacket(game);
                Assert.Single(game.Log(), l => l.StartsWith("OnRecvPacket"));
                game.Lua.DoString(CheckMessage);
            }
        }
        finally
        {
            Console.SetError(errors);
        }
        Assert.Contains("ReadPacket: no rule for key 3", log.ToString());
    }

    [Fact]
    public void RuleParsesNestedStructuresServerSizesAndCountsByName()
    {
        // ToString moves @12 into the second slot and prints the nested rule after =>. Arr's size
        // is 4 x 5 = 20, and the test expects the total to be 1 + 2 + 20, where 2 is the size of
        // the nested struct.
        var rule = new NetWorkRule("(Id(0,3,0,0),Items@12(1,(Kind(0,2,0,0),Num(0,4,0,0)),0,Count),Arr(0,3,4,5))");
        Assert.Equal("(Id(0,3,0,0),Items(1,12,0,0)=>(Kind(0,2,0,0),Num(0,4,0,0)),Arr(0,3,4,5))", rule.ToString());
        NetWorkRuleData items = rule.Datas[1];
        Assert.Equal("12", items.ServerSizeStr);
        Assert.Equal("Count", items.LenStr);
        Assert.Equal(1, items.ConType);
        Assert.Equal(2, items.StructData.Size);
        Assert.Equal(20, rule.Datas[2].Size);
        Assert.Equal(1 + 2 + 20, rule.Size);
    }
}
