/*
 * Tests that a 300 KiB file of random bytes, served from TestGame's web root, downloads through
 * DownloadManager. The tests bind Lua handler methods with GameLuaWrappers and check what the game
 * log records from them. Other tests resume from a partial file, report a 404, go on to the next
 * queued download after a failure, and stop calling Lua after unbinding. The last test drives
 * HttpDownloadAgentHelper directly and checks the order of its events for a whole download and for
 * one that starts at an offset. Each test waits by polling TestGame.Until, which needs the awaited
 * event to arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalbeRix;
using UnityEngine;
using Xunit;

public class DownloadTests
{
    /// <summary>
    /// Each of the four handler methods forwards its name, the id, the value and whether self is
    /// the handler table to add; the asserts expect log lines such as
    /// "OnDownloadStart,&lt;id&gt;,0,true".
    /// </summary>
    private const string Handler = @"
handler = {}
for _, name in ipairs({ 'OnDownloadStart', 'OnDownloadUpdate', 'OnDownloadSuccess', 'OnDownloadFail' }) do
  handler[name] = function(self, id, path, uri, value) add(name, id, value, self == handler) end
end
";
    private static readonly byte[] Served = new byte[300 * 1024];

    static DownloadTests()
    {
        // The fixed seed 7 gives the same bytes on every run, and the static constructor writes
        // them to pack.bin before any test asks for it.
        new Random(7).NextBytes(Served);
        File.WriteAllBytes(Path.Combine(TestGame.WebRoot, "pack.bin"), Served);
    }

    private static string NewPath()
    {
        // A fresh temp folder per call keeps tests apart; the res subfolder is not created here,
        // so the first test relies on the download itself to make it.
        return Path.Combine(Directory.CreateTempSubdirectory("jalberix-dl").FullName, "res", "pack.bin");
    }

    private static TestGame Bind()
    {
        var game = new TestGame(Handler);
        GameLuaWrappers.BindDownloadHandler(game.Lua.GetTable("handler"));
        return game;
    }

    private static void WaitForEnd(TestGame game, int count = 1)
    {
        // Counts finished downloads, success or failure, so a test that queues three waits with
        // count 3.
        TestGame.Until(() => game.Log().Count(l => l.StartsWith("OnDownloadSuccess") || l.StartsWith("OnDownloadFail")) >= count);
    }

    [Fact]
    public void DownloadReportsStartGrowingLengthAndSuccess()
    {
        using (TestGame game = Bind())
        {
            string path = NewPath();
            int id = JalbeRixEntry.GetManager<DownloadManager>().AddDownload(path, TestGame.Url("pack.bin"));
            WaitForEnd(game);
            string[] log = game.Log();
            Assert.Equal("OnDownloadStart," + id + ",0,true", log.First());
            Assert.Equal("OnDownloadSuccess," + id + "," + Served.Length + ",true", log.Last());
            int[] lengths = log.Where(l => l.StartsWith("OnDownloadUpdate")).Select(l => int.Parse(l.Split(',')[2])).ToArray();
            Assert.NotEmpty(lengths);
            // The reported lengths must never go down: the list has to equal itself sorted.
            Assert.Equal(lengths.OrderBy(l => l), lengths);
            Assert.Equal(Served, File.ReadAllBytes(path));
        }
    }

    [Fact]
    public void DownloadResumesFromThePartAlreadyThere()
    {
        using (TestGame game = Bind())
        {
            string path = NewPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // 100000 bytes already exist, so the start callback reports 100000 and the final file
            // must still equal all 307200 served bytes, not the part plus a full copy.
            File.WriteAllBytes(path, Served.Take(100000).ToArray());
            int id = JalbeRixEntry.GetManager<DownloadManager>().AddDownload(path, TestGame.Url("pack.bin"));
            WaitForEnd(game);
            Assert.Equal("OnDownloadStart," + id + ",100000,true", game.Log().First());
            Assert.Equal(Served, File.ReadAllBytes(path));
        }
    }

    [Fact]
    public void FailureIsReportedTheNextDownloadRunsAndUnbindStopsLuaCalls()
    {
        using (TestGame game = Bind())
        {
            var manager = JalbeRixEntry.GetManager<DownloadManager>();
            string none = NewPath();
            string part = NewPath();
            Directory.CreateDirectory(Path.GetDirectoryName(part));
            File.WriteAllBytes(part, Served.Take(5).ToArray());
            int missing = manager.AddDownload(none, TestGame.Url("missing.bin"));
            // The same missing URL goes to a path with nothing there and to a file holding 5
            // bytes; after the failure the first path must not exist and the 5-byte file must be
            // left as it was.
            manager.AddDownload(part, TestGame.Url("missing.bin"));
            int next = manager.AddDownload(NewPath(), TestGame.Url("pack.bin"));
            WaitForEnd(game, 3);
            Assert.Contains("OnDownloadFail," + missing + ",HTTP/1.1 404 Not Found,true", game.Log());
            // The good download queued after two failures must still succeed and be the last thing
            // logged.
            Assert.Equal("OnDownloadSuccess," + next + "," + Served.Length + ",true", game.Log().Last());
            Assert.False(File.Exists(none));
            Assert.Equal(Served.Take(5), File.ReadAllBytes(part));

            int calls = game.Log().Length;
            GameLuaWrappers.UnBindDownHandler();
            bool done = false;
            manager.DownloadSuccess += (sender, e) => done = true;
            manager.AddDownload(NewPath(), TestGame.Url("pack.bin"));
            TestGame.Until(() => done);
            // After unbinding, a finished download still raises the C# DownloadSuccess event, but
            // the Lua log must not grow.
            Assert.Equal(calls, game.Log().Length);
        }
    }

    [Fact]
    public void HelperEventsArriveInOrderForWholeAndRangedDownloads()
    {
        foreach (int from in new[] { 0, 1000 })
        {
            var events = new List<string>();
            int received = 0;
            using (var helper = new HttpDownloadAgentHelper())
            {
                helper.DownloadAgentHelperStartTrans += (s, e) => events.Add("start:" + e.Length);
                helper.DownloadAgentHelperUpdateBytes += (s, e) => { events.Add("bytes"); received += e.Length; };
                helper.DownloadAgentHelperUpdateLength += (s, e) => events.Add("length");
                helper.DownloadAgentHelperComplete += (s, e) => events.Add("complete:" + e.Length);
                helper.DownloadAgentHelperError += (s, e) => events.Add("error:" + e.ResponseCode);
                if (from == 0)
                {
                    helper.Download(TestGame.Url("pack.bin"));
                }
                else
                {
                    helper.Download(TestGame.Url("pack.bin"), from);
                }
                // The helper only raises its events from Update, so the wait condition pumps it on
                // each poll.
                TestGame.Until(() => { helper.Update(); return events.Any(e => e.StartsWith("complete") || e.StartsWith("error")); });
            }
            // With from = 1000 the expected length is 307200 - 1000 = 306200, for both the start
            // and complete events and the byte total.
            int length = Served.Length - from;
            Assert.Equal("start:" + length, events.First());
            Assert.Equal("complete:" + length, events.Last());
            Assert.Equal(length, received);
            string middle = string.Join(",", events.Skip(1).Take(events.Count - 2));
            // Between start and complete, every bytes event must be followed by a length event,
            // with at least one such pair.
            Assert.Matches("^bytes,length(,bytes,length)*$", middle);
        }
    }
}
