// Shared by the stand-in servers under stubs/ (compiled into each): listens on a host and port of
// this machine and hands each request to Serve.
using System.Net;
using System.Net.Sockets;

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
            _ = Task.Run(() => Serve(context));
        }
    }

    protected abstract void Serve(HttpListenerContext context);
}
