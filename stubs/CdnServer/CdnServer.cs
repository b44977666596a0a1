// Stand-in for the maker's catalogue API (GetDirectory) and its CDN, which can't be reached here.
// It serves one catalogue folder laid out as <folder>/<product>/<branch>/<product>_<version>.zip,
// answering whatever host a request names, so the launcher reaches it as an HTTP proxy.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace CdnServer
{
    public class CdnServer : IDisposable
    {
        private readonly string folder;
        private readonly HttpListener listener = new HttpListener();

        public CdnServer(string folder, int port)
        {
            this.folder = Path.GetFullPath(folder);
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 1 ? int.Parse(args[1]) : 8080;
            new CdnServer(args[0], port);
            Console.WriteLine("Serving " + args[0] + " on port " + port);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                using (HttpListenerResponse response = context.Response)
                {
                    // One request a connection. The launcher talks to this as to a proxy, and Mono's client
                    // reads Proxy-Connection there, so it is told too: else it may send on a closing connection.
                    response.KeepAlive = false;
                    response.Headers["Proxy-Connection"] = "close";
                    Uri url = context.Request.Url;
                    if (url.AbsolutePath == "/Cloud/Cloud/GetDirectory")
                    {
                        string name = context.Request.QueryString["folder"];
                        DirectoryInfo dir = new DirectoryInfo(Path.Combine(folder, name));
                        var files = dir.Exists ? dir.GetFiles().Select(f => new
                        {
                            FullPath = "/" + name + f.Name,
                            f.Name,
                            Size = f.Length,
                            DateModified = f.LastWriteTime
                        }).ToArray() : new object[0];
                        Send(response, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(files)));
                    }
                    else
                    {
                        string path = Path.Combine(folder, Uri.UnescapeDataString(url.AbsolutePath).TrimStart('/'));
                        if (File.Exists(path))
                            Send(response, File.ReadAllBytes(path));
                        else
                            response.StatusCode = 404;
                    }
                }
            }
        }

        private static void Send(HttpListenerResponse response, byte[] body)
        {
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
