/*
 * Drives the Http helper against the local server, which serves files from TestGame.WebRoot: GET,
 * multipart POST, JSON and PUT-style posts, file upload, and the difference between HTTP errors
 * and network errors. Callbacks store their results in fields and the test plays frames until one
 * appears. Because the waits only check for non-null or non -1, those fields are reset before each
 * later request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using JalbeRix;
using UnityEngine.Networking;
using Xunit;

public class HttpTests
{
    private string _Text;
    private HTTP_RES? _Result;
    /// <summary>
    /// -1 means no upload callback has arrived yet.
    /// </summary>
    private int _Code = -1;

    private void OnResult(string text, HTTP_RES result)
    {
        _Text = text;
        _Result = result;
    }

    private void OnUpload(string text, int code)
    {
        _Text = text;
        _Code = code;
    }

    private void WaitForResult()
    {
        TestGame.Until(() => _Result != null);
    }

    [Fact]
    public void GetGivesTheServedTextAlsoAfterItsObjectIsDestroyed()
    {
        File.WriteAllText(Path.Combine(TestGame.WebRoot, "notice.txt"), "服务器公告");
        Http.Get(TestGame.Url("notice.txt"), OnResult);
        WaitForResult();
        Assert.Equal(HTTP_RES.SUCCESS, _Result);
        Assert.Equal("服务器公告", _Text);

        // Destroys the GameObject that hosts the requests. A second Get is still expected to
        // succeed afterwards.
        UnityEngine.Object.Destroy(UnityEngine.GameObject.Find("JalbeRixUnityWebRequest"));
        _Result = null;
        _Text = null;
        Http.Get(TestGame.Url("notice.txt"), OnResult);
        WaitForResult();
        Assert.Equal("服务器公告", _Text);
    }

    [Fact]
    public void PostSendsEveryMultipartSection()
    {
        var sections = new List<IMultipartFormSection> { new MultipartFormDataSection("user", "alice"), new MultipartFormDataSection("score", "42") };
        Http.Post(TestGame.Url("post"), sections, OnResult);
        WaitForResult();
        Assert.Equal(HTTP_RES.SUCCESS, _Result);
        // The pattern accepts field names with or without quotes and requires user before score,
        // each followed by its value.
        Assert.Matches("name=\"?user\"?[\\s\\S]*alice[\\s\\S]*name=\"?score\"?[\\s\\S]*42", _Text);
    }

    [Fact]
    public void PostJsonAndPostPutSendTheString()
    {
        Http.PostJson(TestGame.Url("json"), "{\"id\":1}", OnResult);
        WaitForResult();
        Assert.Equal("{\"id\":1}", _Text);
        _Result = null;
        Http.PostPut(TestGame.Url("put"), "name=bob", OnResult);
        WaitForResult();
        Assert.Equal(HTTP_RES.SUCCESS, _Result);
        Assert.Equal("name=bob", _Text);
    }

    [Fact]
    public void UploadFileSendsTheFileAndAMissingFileSendsNothing()
    {
        string path = Path.Combine(TestGame.WebRoot, "save.dat");
        File.WriteAllText(path, "save data");
        // The test expects status 200, with the body echoing the uploaded file's content.
        Http.UploadFile(TestGame.Url("upload"), "", path, OnUpload);
        TestGame.Until(() => _Code != -1);
        Assert.Equal(200, _Code);
        Assert.Equal("save data", _Text);

        _Code = -1;
        Http.UploadFile(TestGame.Url("upload"), "", path + ".missing", OnUpload);
        // Twenty frames pass without any callback, so a missing file is expected to produce no
        // callback at all rather than an error code.
        for (int i = 0; i < 20; i++)
        {
            UnityEngine.EngineLoop.Frame(0.02f);
        }
        Assert.Equal(-1, _Code);
    }

    [Fact]
    public void MissingFileAndClosedPortGiveTheirErrors()
    {
        Http.Get(TestGame.Url("missing.txt"), OnResult);
        WaitForResult();
        Assert.Equal(HTTP_RES.HTTP_ERROR, _Result);
        Assert.Contains("404", _Text);

        // Binding port 0 makes the OS choose a free port, and stopping the listener closes it. A
        // later connection there fails as a network error, whereas the missing file above gives an
        // HTTP 404.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _Result = null;
        Http.Get("http://127.0.0.1:" + closedPort + "/x", OnResult);
        WaitForResult();
        Assert.Equal(HTTP_RES.NETWORK_ERROR, _Result);
    }
}
