/*
 * Loopback HTTP server for the tests: the constructor queues each path's answers and starts a
 * background loop, which records every request, then replies with that path's next answer as JSON.
 * Disposing closes the listener, and the loop then ends.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LicenseTests;

/// <summary>测试进程内的 HTTP 服务：每个路径依次给出答复（最后一条重复），并记下收到的请求体。</summary>
sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, Queue<string>> _answers = new();
    public List<(string Path, string Body)> Received { get; } = new();
    /// <summary>
    /// HttpListener prefixes must end with "/", so Url does too, and tests append paths straight
    /// after it.
    /// </summary>
    public string Url { get; } = $"http://127.0.0.1:{FreePort()}/";

    public TestServer(params (string Path, string Json)[] answers)
    {
        foreach (var (path, json) in answers)
        {
            if (!_answers.ContainsKey(path)) _answers[path] = new();
            _answers[path].Enqueue(json);
        }
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>A loopback port that nothing listens on.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            // Once Dispose closes the listener this throws, and the loop quits.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var path = ctx.Request.Url!.AbsolutePath;
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            lock (Received) Received.Add((path, body));
            // A path with no answers throws here and stops serving.
            var answers = _answers[path];
            // With a queue of W, W, E, requests one and two dequeue W, and the third and every
            // later request peeks E.
            var bytes = Encoding.UTF8.GetBytes(answers.Count > 1 ? answers.Dequeue() : answers.Peek());
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
