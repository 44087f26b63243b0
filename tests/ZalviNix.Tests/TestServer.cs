/*
 * Finds a free loopback port, starts an HttpListener on it, and runs a background loop that
 * answers one request at a time. It keeps answering until Dispose closes the listener.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ZalviNix.Tests {

  /// <summary>
  /// HTTP-сервер на 127.0.0.1: отдаёт заданные файлы с Content-Length, на прочие пути — 404.
  /// С truncate обрывает соединение на половине файла.
  /// </summary>
  public sealed class TestServer : IDisposable
  {
    private readonly HttpListener listener = new HttpListener();
    private readonly Dictionary<string, byte[]> files;
    private readonly bool truncate;

    public string BaseUrl { get; }

    public TestServer(Dictionary<string, byte[]> files, bool truncate = false)
    {
        this.files = files;
        this.truncate = truncate;
        // Binding to port 0 lets the system pick a free port. The probe is then stopped so
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        BaseUrl = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(BaseUrl);
        listener.Start();
        // The loop is not awaited, so the constructor returns as soon as the listener is running.
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, which ends the loop.
            try { context = await listener.GetContextAsync(); }
            catch { return; }

            var response = context.Response;
            // The request path "/update.zip" becomes the key "update.zip", so keys never start
            // with a slash.
            if (files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var body))
            {
                // The full length is announced even in truncate mode, so the client expects more
                // bytes than it gets. For 300,000 bytes, only 150,000 are sent before Abort.
                response.ContentLength64 = body.Length;
                if (truncate)
                {
                    await response.OutputStream.WriteAsync(body.AsMemory(0, body.Length / 2));
                    await response.OutputStream.FlushAsync();
                    response.Abort();
                    // Close must be skipped after Abort, because the response is already torn
                    // down.
                    continue;
                }
                await response.OutputStream.WriteAsync(body);
            }
            else
            {
                // Unknown paths get a 404 with an empty body.
                response.StatusCode = 404;
            }
            response.Close();
        }
    }

    public void Dispose()
    {
        listener.Close();
    }
  }
}
