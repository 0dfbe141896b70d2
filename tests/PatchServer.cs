/*
 * Serves a folder's files over HTTP on a loopback port, so download code can be tested against
 * real requests, including resumed downloads with Range headers. A background loop answers one
 * request at a time until Dispose closes the listener, and it records each requested path.
 */
using System.Net;
using System.Net.Sockets;

namespace Launcher.Tests;

/// <summary>
/// The patch server inside a test: serves the files of a folder, with byte ranges, on a free loopback port.
/// </summary>
sealed class PatchServer : IDisposable
{
    readonly HttpListener _listener = new();
    readonly string _root;

    public PatchServer(string root)
    {
        _root = root;
        // Binding port 0 lets the OS pick a free port, which is released at once and reused for
        // the HttpListener prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        ManifestUrl = new Uri($"http://127.0.0.1:{port}/patch_manifest.json");
        // The loop runs in the background, and the constructor returns once the listener has
        // started.
        _ = Task.Run(ServeAsync);
    }

    public Uri ManifestUrl { get; }

    /// <summary>The paths asked for, in order.</summary>
    public List<string> Requests { get; } = [];

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener makes the pending GetContextAsync throw, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            var path = context.Request.Url!.AbsolutePath.TrimStart('/');
            // Requests is locked because test code on another thread can use the list while this
            // loop adds to it.
            lock (Requests) Requests.Add(path);
            var file = Path.Combine(_root, path);
            using var response = context.Response;
            if (!File.Exists(file))
            {
                response.StatusCode = 404;
                // continue still disposes the response through its using, which sends the 404.
                continue;
            }
            var bytes = await File.ReadAllBytesAsync(file);
            long from = 0;
            if (context.Request.Headers["Range"] is { } range && range.StartsWith("bytes="))
            {
                // Only an open-ended range of the form bytes=N- is handled: the trailing dash is
                // trimmed and the rest parsed as the start. For bytes=100000- on a 300000-byte
                // file, the reply is 206 with bytes 100000-299999/300000 and a 200000-byte body.
                from = long.Parse(range[6..].TrimEnd('-'));
                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {from}-{bytes.Length - 1}/{bytes.Length}");
            }
            response.ContentLength64 = bytes.Length - from;
            // A client that hangs up mid-write raises HttpListenerException, which is ignored so
            // the loop keeps serving.
            try { await response.OutputStream.WriteAsync(bytes.AsMemory((int)from)); }
            catch (HttpListenerException) { }
        }
    }

    public void Dispose() => _listener.Close();
}
