// Stand-in for the game's server, on 127.0.0.1. TCP: every byte a client sends comes back to it.
// HTTP: GET serves a file under the root folder (a Range header gives 206 with that part, a
// missing file 404 with a short text body); POST and PUT answer 200 with the request body echoed.
// Run alone: dotnet run --project stubs/GameServer -- ROOT [TCP_PORT] [HTTP_PORT]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

public sealed class GameServer : IDisposable
{
    private readonly string _Root;
    private readonly TcpListener _Tcp;
    private readonly HttpListener _Http = new HttpListener();

    public GameServer(string root, int tcpPort = 0, int httpPort = 0)
    {
        _Root = Path.GetFullPath(root);
        _Tcp = new TcpListener(IPAddress.Loopback, tcpPort);
        _Tcp.Start();
        TcpPort = ((IPEndPoint)_Tcp.LocalEndpoint).Port;
        if (httpPort == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            httpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        HttpPort = httpPort;
        _Http.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
        _Http.Start();
        Task.Run(AcceptTcp);
        Task.Run(AcceptHttp);
    }

    public int TcpPort { get; private set; }
    public int HttpPort { get; private set; }

    public static void Main(string[] args)
    {
        using (var server = new GameServer(args.Length > 0 ? args[0] : ".", args.Length > 1 ? int.Parse(args[1]) : 0, args.Length > 2 ? int.Parse(args[2]) : 0))
        {
            Console.WriteLine("tcp 127.0.0.1:{0}, http 127.0.0.1:{1}; Enter stops", server.TcpPort, server.HttpPort);
            Console.ReadLine();
        }
    }

    private async Task AcceptTcp()
    {
        while (true)
        {
            TcpClient client = await _Tcp.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    try
                    {
                        await stream.CopyToAsync(stream);
                    }
                    catch (IOException)
                    {
                    }
                }
            });
        }
    }

    private async Task AcceptHttp()
    {
        while (true)
        {
            HttpListenerContext context = await _Http.GetContextAsync();
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        using (response)
        {
            byte[] body;
            if (request.HttpMethod == "POST" || request.HttpMethod == "PUT")
            {
                var received = new MemoryStream();
                request.InputStream.CopyTo(received);
                body = received.ToArray();
            }
            else
            {
                string path = Path.GetFullPath(Path.Combine(_Root, Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/')));
                if (!path.StartsWith(_Root) || !File.Exists(path))
                {
                    response.StatusCode = 404;
                    body = Encoding.UTF8.GetBytes("404 Not Found: " + request.Url.AbsolutePath);
                }
                else
                {
                    body = File.ReadAllBytes(path);
                }
                string range = request.Headers["Range"];
                if (response.StatusCode != 404 && range != null && range.StartsWith("bytes="))
                {
                    string[] ends = range.Substring(6).Split('-');
                    int from = int.Parse(ends[0]);
                    int to = ends[1] == "" ? body.Length - 1 : Math.Min(int.Parse(ends[1]), body.Length - 1);
                    if (from > to)
                    {
                        response.StatusCode = 416;
                        return;
                    }
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", from, to, body.Length));
                    body = body.AsSpan(from, to - from + 1).ToArray();
                }
            }
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }

    public void Dispose()
    {
        _Tcp.Stop();
        _Http.Close();
    }
}
