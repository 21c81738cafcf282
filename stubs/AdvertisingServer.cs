// A plain stand-in for the advertising server, so that advertising runs and is tested on this
// machine; it is not the real ad service. From a data folder it serves each language's advert list
// (GET /?language=L gives <data>/L.json) and the media files (GET /<guid> gives <data>/<guid>),
// and it answers, prints and records the impression and click reports.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs
{
    public sealed class AdvertisingServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string dataDir;

        /// <summary>
        /// Each report received: the event (impression or click), the campaignId and the
        /// advertismentId.
        /// </summary>
        public readonly ConcurrentQueue<Tuple<string, string, string>> reports = new ConcurrentQueue<Tuple<string, string, string>>();

        public AdvertisingServer(string dataDir, int port)
        {
            this.dataDir = dataDir;
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            Task.Run(serve);
        }

        private async Task serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // the listener was stopped
                    return;
                }
                answer(context.Request, context.Response);
            }
        }

        private void answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            var name = request.Url.AbsolutePath.Trim('/');
            if (name == "impression" || name == "click")
            {
                var report = Tuple.Create(name, request.QueryString["campaignId"], request.QueryString["advertismentId"]);
                Console.WriteLine("{0}: campaignId={1} advertismentId={2}", report.Item1, report.Item2, report.Item3);
                reports.Enqueue(report);
            }
            else
            {
                var path = Path.Combine(dataDir, name == "" ? request.QueryString["language"] + ".json" : name);
                if (File.Exists(path))
                    response.OutputStream.Write(File.ReadAllBytes(path));
                else
                    response.StatusCode = 404;
            }
            response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        /// Arguments: the port (5080 by default) and the data folder (data beside the program by
        /// default). It serves until it is stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var dataDir = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
            using (new AdvertisingServer(dataDir, port))
            {
                Console.WriteLine("Advertising stand-in on http://127.0.0.1:{0}, serving {1}", port, dataDir);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
