/*
 * Stand-in HTTP server for the distribution API and file mirrors: answers GET and HEAD for the
 * routes of a PublishedFolder on 127.0.0.1 and 404 for anything else.
 */
using System.Net;

namespace Stubs;

public sealed class Server : IDisposable
{
    readonly HttpListener _listener = new();

    public static Server Start(PublishedFolder publication, int port)
    {
        var server = new Server();
        server._listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        server._listener.Start();
        _ = Task.Run(async () =>
        {
            while (server._listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await server._listener.GetContextAsync(); } catch (Exception) { return; }
                var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'));
                if (publication.Routes.TryGetValue(path, out var body))
                {
                    context.Response.ContentLength64 = body.Length;
                    if (context.Request.HttpMethod != "HEAD") await context.Response.OutputStream.WriteAsync(body);
                }
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
        return server;
    }

    public void Dispose() => _listener.Close();
}
