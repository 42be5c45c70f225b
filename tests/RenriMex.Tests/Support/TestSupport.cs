/*
 * Provides disposable fixtures: a unique temporary folder with path helpers, and a loopback HTTP
 * server that records each request and passes it to a test-supplied handler. Both swallow errors
 * during disposal, so cleanup does not throw out of a test.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

// The Godot stand-in has one scene tree and one environment per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenriMex.Tests.Support;

/// <summary>A folder under the temp directory, removed when the test ends.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance creates a fresh folder with the rmx-test- prefix as soon as it is constructed.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("rmx-test-").FullName;
    /// <summary>
    /// The indexer only combines paths and creates nothing on disk; Write also creates any missing
    /// parent folders.
    /// </summary>
    public string this[string relative] => System.IO.Path.Combine(Path, relative);

    public string Write(string relative, string text)
    {
        string p = this[relative];
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p)!);
        File.WriteAllText(p, text);
        return p;
    }

    public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
}

/// <summary>An HTTP listener on 127.0.0.1 that answers each request with the test's handler.</summary>
public sealed class LocalServer : IDisposable
{
    readonly HttpListener _listener = new();
    readonly Func<HttpListenerContext, Task> _handler;
    public string Url { get; }
    public List<HttpListenerRequest> Requests { get; } = new();

    public LocalServer(Func<HttpListenerContext, Task> handler)
    {
        _handler = handler;
        // Starting a TcpListener on port 0 lets the OS choose a free port. The port is released
        // again so the HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The accept loop runs on a background task that is never awaited.
        _ = Task.Run(Loop);
    }

    async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is stopped, and that ends the loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            // Requests is locked because the loop adds to it from a pool thread.
            lock (Requests) Requests.Add(ctx.Request);
            // If the handler throws, the connection is aborted instead of closed, so the client
            // sees a failed request rather than a reply.
            try { await _handler(ctx); ctx.Response.Close(); } catch { try { ctx.Response.Abort(); } catch { } }
        }
    }

    public static async Task Send(HttpListenerContext ctx, byte[] body, int status = 200, string type = "application/octet-stream")
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        // The length is set before writing, so the response is sent with a fixed Content-Length
        // instead of chunked.
        ctx.Response.ContentLength64 = body.Length;
        await ctx.Response.OutputStream.WriteAsync(body);
    }

    public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch { } }
}
