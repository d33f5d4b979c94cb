// Stand-in of the product's web server and WCF service: command line `Server [--port N] [--web DIR]`.
using System;
using System.Threading;

namespace IxtaVel.Server
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8080;
            string web = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out port)) i++;
                else if (args[i] == "--web" && i + 1 < args.Length) web = args[++i];
                else
                {
                    Console.Error.WriteLine("usage: Server [--port N (default 8080)] [--web DIR (default: the repository's web/)]");
                    return 2;
                }
            }
            using (SiteServer.Running site = SiteServer.Start(port, web))
            {
                Console.WriteLine("Serving {0} at {1} (service {2}); Ctrl+C stops.", site.WebRoot, site.BaseUri,
                    new Uri(site.BaseUri, SiteServer.ServicePath.TrimStart('/')));
                ManualResetEventSlim stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
                stop.Wait();
            }
            return 0;
        }
    }
}
