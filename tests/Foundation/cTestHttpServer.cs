// Test helper: a small HttpListener on 127.0.0.1 (free port) that hands each request to the test's handler.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace LORDALIX.DataHistoryProvider.Tests.Foundation
{
    /// <summary>
    /// Each instance owns one HttpListener on its own loopback port and serves until Dispose; the
    /// handler is called once per request on a background task.
    /// </summary>
    public sealed class cTestHttpServer : IDisposable
    {
        private readonly HttpListener Listener = new HttpListener();
        private readonly Func<HttpListenerRequest, string, (int Status, string Body)> Handler;
        public readonly int Port;
        public string Url => "http://127.0.0.1:" + Port;

        public cTestHttpServer(Func<HttpListenerRequest, string, (int Status, string Body)> Handler)
        {
            this.Handler = Handler;
            // Binding a TcpListener to port 0 lets the system pick a free port, which is read and
            // released so HttpListener can take it.
            var Tcp = new TcpListener(IPAddress.Loopback, 0);
            Tcp.Start();
            Port = ((IPEndPoint)Tcp.LocalEndpoint).Port;
            Tcp.Stop();
            // HttpListener prefixes must end with a slash; Url itself has none, so callers append
            // paths that start with one.
            Listener.Prefixes.Add(Url + "/");
            Listener.Start();
            Task.Run(Loop);
        }

        private async Task Loop()
        {
            while (Listener.IsListening)
            {
                HttpListenerContext Ctx;
                // GetContextAsync throws once the listener is stopped, which ends the loop.
                try { Ctx = await Listener.GetContextAsync(); } catch { return; }
                try
                {
                    string RequestBody = new StreamReader(Ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    var (Status, Body) = Handler(Ctx.Request, RequestBody);
                    Ctx.Response.StatusCode = Status;
                    Ctx.Response.ContentType = "application/json";
                    byte[] Bytes = Encoding.UTF8.GetBytes(Body ?? "");
                    Ctx.Response.OutputStream.Write(Bytes, 0, Bytes.Length);
                }
                catch { Ctx.Response.StatusCode = 500; }
                Ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            try { Listener.Stop(); Listener.Close(); } catch { }
        }
    }
}
