// Shared by the stand-in servers under stubs/ (compiled into each): listens on a host and port of
// this machine, hands each request to Serve and closes its response, and runs as a console program.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs;

public abstract class HttpStandIn : IDisposable
{
    readonly HttpListener listener = new();

    public Uri BaseUri { get; private set; } = null!;

    /// <summary>Listens on the host and port given; port 0 takes a free one.</summary>
    protected void Listen(string host, int port)
    {
        if (port == 0)
        {
            // HttpListener cannot pick a port itself, so a free one is borrowed from the system.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUri = new Uri($"http://{host}:{port}/");
        listener.Prefixes.Add(BaseUri.AbsoluteUri);
        listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    public void Dispose() => listener.Close();

    async Task AcceptAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    void Answer(HttpListenerContext context)
    {
        // A client that went away ends its request quietly.
        try { Serve(context); }
        catch (HttpListenerException) { }
        finally { try { context.Response.Close(); } catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { } }
    }

    protected abstract void Serve(HttpListenerContext context);

    protected static void Json(HttpListenerResponse response, JsonNode body, int status = 200)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }

    /// <summary>
    /// Runs a stand-in as a console program on HOST:PORT from the first argument (default
    /// 127.0.0.1:0, a free port) until Ctrl+C; <paramref name="describe"/> says where it listens.
    /// </summary>
    public static async Task<int> RunAsync<T>(string[] args, string name, Func<string, int, T> start, Func<T, string> describe) where T : HttpStandIn
    {
        string address = args.FirstOrDefault() ?? "127.0.0.1:0";
        int colon = address.LastIndexOf(':');
        if (colon < 1 || !int.TryParse(address[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int port) || port > 65535)
        {
            Console.Error.WriteLine($"usage: {name} [HOST:PORT]   (default 127.0.0.1:0, a free port)");
            return 2;
        }
        using var server = start(address[..colon], port);
        Console.WriteLine(describe(server) + "Ctrl+C stops it.");
        var stopped = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
        await stopped.Task;
        return 0;
    }
}
