// Stand-in of the product's web server and WCF service: serves web/ and answers LanteTorWCF's SOAP 1.1 calls on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using SLDataContracts;

namespace IxtaVel.Server
{
    /// <summary>Starts the site in process (the command line and the tests use it).</summary>
    public static class SiteServer
    {
        public const string ServicePath = "/Services/LanteTorWCF.svc";
        const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        const string Tempuri = "http://tempuri.org/";

        static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".xml", "text/xml" }, { ".txt", "text/plain" }, { ".png", "image/png" },
            { ".xap", "application/x-silverlight-app" }, { ".zip", "application/zip" }
        };

        /// <summary>A running site: its address and its live data.</summary>
        public sealed class Running : IDisposable
        {
            internal HttpListener Listener;
            internal LanteTorService Service;
            internal TextWriter Log;
            public Uri BaseUri;
            public string WebRoot;
            public SiteData Data;

            public void Dispose()
            {
                Listener.Close();
            }
        }

        /// <summary>Starts the site on 127.0.0.1:port (0 = a free port) with a fresh copy of the data; log null = the console.</summary>
        public static Running Start(int port, string webRoot, TextWriter log = null, string dataDir = null)
        {
            log = TextWriter.Synchronized(log ?? Console.Out);
            Running r = new Running { WebRoot = Path.GetFullPath(webRoot ?? DefaultWebRoot()), Log = log, Data = SiteData.Load(dataDir) };
            r.Service = new LanteTorService(r.Data, log);
            if (port == 0)
            {
                TcpListener t = new TcpListener(IPAddress.Loopback, 0);
                t.Start();
                port = ((IPEndPoint)t.LocalEndpoint).Port;
                t.Stop();
            }
            r.Listener = new HttpListener();
            r.Listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            r.Listener.Prefixes.Add("http://localhost:" + port + "/");
            r.Listener.Start();
            r.BaseUri = new Uri("http://127.0.0.1:" + port + "/");
            Task.Run(async () =>
            {
                while (r.Listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = await r.Listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Handle(r, c));
                }
            });
            return r;
        }

        /// <summary>The repository's web/ folder, found upwards from the server assembly, else web/ of the current directory.</summary>
        public static string DefaultWebRoot()
        {
            for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "LoginScreen.slnx")))
                    return Path.Combine(d.FullName, "web");
            return "web";
        }

        static void Handle(Running r, HttpListenerContext c)
        {
            HttpListenerResponse res = c.Response;
            string method = c.Request.HttpMethod, path = Uri.UnescapeDataString(c.Request.Url.AbsolutePath);
            try
            {
                if (path.Equals(ServicePath, StringComparison.OrdinalIgnoreCase)) Service(r, c);
                else ServeFile(r, c, path);
            }
            catch (Exception ex)
            {
                r.Log.WriteLine("server: {0} {1} failed: {2}", method, path, ex.Message);
                try { Write(res, 500, "text/plain", ex.Message); } catch (Exception) { }
            }
            r.Log.WriteLine("server: {0} {1} {2}", method, path, res.StatusCode);
            try { res.Close(); } catch (Exception) { }
        }

        static void ServeFile(Running r, HttpListenerContext c, string path)
        {
            string full = Path.GetFullPath(Path.Combine(r.WebRoot, path.TrimStart('/'))), type;
            if (full.StartsWith(r.WebRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(full)
                && ContentTypes.TryGetValue(Path.GetExtension(full), out type))
                Write(c.Response, 200, type, File.ReadAllBytes(full));
            else
                Write(c.Response, 404, "text/plain", "Not found: " + path);
        }

        /// <summary>One SOAP 1.1 call: the Body's element names the operation; its "request" child is the SLRequest.</summary>
        static void Service(Running r, HttpListenerContext c)
        {
            XmlDocument doc = new XmlDocument();
            using (Stream s = c.Request.InputStream) doc.Load(s);
            XmlElement call = doc.DocumentElement?["Body", Soap]?.FirstChild as XmlElement;
            string op = call?.LocalName;
            SLResponse answer;
            if (op == "GetLinksDetail")
                answer = r.Service.GetLinksDetail();
            else if (op == "ProcessRequest")
            {
                SLRequest request;
                using (XmlReader xr = new XmlNodeReader(call["request", Tempuri]))
                    request = (SLRequest)new DataContractSerializer(typeof(SLRequest), "request", Tempuri).ReadObject(xr);
                answer = r.Service.ProcessRequest(request);
                r.Log.WriteLine("server: ProcessRequest {0} -> {1} {2} \"{3}\"", request.OperationCode, answer.ResponseStatus, answer.ResponseCode, answer.ResponseMsg);
            }
            else
                throw new InvalidOperationException("Unknown operation '" + op + "'");
            MemoryStream ms = new MemoryStream();
            // Disposing the writer closes the three open elements.
            using (XmlWriter w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                w.WriteStartElement("s", "Envelope", Soap);
                w.WriteStartElement("s", "Body", Soap);
                w.WriteStartElement(op + "Response", Tempuri);
                new DataContractSerializer(typeof(SLResponse), op + "Result", Tempuri).WriteObject(w, answer);
            }
            Write(c.Response, 200, "text/xml; charset=utf-8", ms.ToArray());
        }

        static void Write(HttpListenerResponse res, int status, string type, string text) => Write(res, status, type, Encoding.UTF8.GetBytes(text));

        static void Write(HttpListenerResponse res, int status, string type, byte[] body)
        {
            res.StatusCode = status;
            res.ContentType = type;
            res.ContentLength64 = body.Length;
            res.OutputStream.Write(body, 0, body.Length);
        }
    }
}
