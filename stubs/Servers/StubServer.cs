// Stand-in plumbing: the loopback HTTP listener that the SPIn and S3 stand-ins share.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Servers
{
    public abstract class StubServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        protected StubServer(int port)
        {
            Port = port == 0 ? FreePort() : port;
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        }

        public int Port { get; }

        public string Url => $"http://127.0.0.1:{Port}/";

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public StubServer Start()
        {
            _listener.Start();
            Task.Run(Listen);
            return this;
        }

        public void Dispose()
        {
            _listener.Close();
        }

        protected abstract void Handle(HttpListenerContext context);

        protected static void Answer(HttpListenerContext context, int statusCode, string content, string contentType)
        {
            var bytes = Encoding.UTF8.GetBytes(content ?? string.Empty);
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        protected static byte[] ReadBody(HttpListenerRequest request)
        {
            using (var stream = new MemoryStream())
            {
                request.InputStream.CopyTo(stream);
                return stream.ToArray();
            }
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    lock (this)
                    {
                        Handle(context);
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    Answer(context, 500, ex.Message, "text/plain");
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }
    }
}
