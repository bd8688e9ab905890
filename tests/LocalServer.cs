/*
 * Runs an HttpListener on a free loopback port and serves canned byte arrays by path from a loop
 * started in the constructor; unknown paths get 404. Tests set pages through the indexer and read
 * the captured request headers afterwards. Dispose closes the listener, which makes the pending
 * GetContextAsync throw and ends the loop.
 */
using System.Net;
using System.Net.Sockets;

namespace TaskNest.Tests;

/// <summary>An HTTP server on 127.0.0.1 that answers each path with the bytes it was given, and remembers the request headers.</summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _pages = new();

    public LocalServer()
    {
        Port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        // The serve loop is started and not awaited; any exception while waiting for a request
        // ends it instead of reaching the test.
        _ = Serve();
    }

    public int Port { get; }
    public string Url(string path) => $"http://127.0.0.1:{Port}/{path}";
    public List<WebHeaderCollection> Requests { get; } = [];

    public byte[] this[string path] { set => _pages[path] = value; }

    /// <summary>A port nothing listens on right now.</summary>
    public static int FreePort()
    {
        // Binding to port 0 lets the operating system pick an unused port, which is read back and
        // then released.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Headers are recorded before the path lookup, so requests that end in 404 are
            // captured too.
            lock (Requests) Requests.Add((WebHeaderCollection)context.Request.Headers);
            // The leading slash is trimmed so the key matches the path strings given to the
            // indexer and Url.
            if (_pages.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var body))
            {
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            // Closing sends the response; for a 404 no body was written, so the body is empty.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
