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
            public Uri BaseUri { get; internal set; }
            public int Port { get; internal set; }
            public string WebRoot { get; internal set; }
            public SiteData Data { get; internal set; }
            public TextWriter Log { get; internal set; }

            public void Dispose()
            {
                try { Listener.Close(); } catch (ObjectDisposedException) { }
            }
        }

        /// <summary>Starts the site on 127.0.0.1:port (0 = a free port) with a fresh copy of Data/*.xml; logs to the console.</summary>
        public static Running Start(int port, string webRoot)
        {
            return Start(port, webRoot, Console.Out, null);
        }

        /// <summary>As Start(port, webRoot), with the log (TextWriter.Null for none) and the data directory (null = Data beside the assembly).</summary>
        public static Running Start(int port, string webRoot, TextWriter log, string dataDir)
        {
            log = TextWriter.Synchronized(log ?? TextWriter.Null);
            Running r = new Running { WebRoot = Path.GetFullPath(webRoot ?? DefaultWebRoot()), Log = log };
            r.Data = SiteData.Load(dataDir ?? SiteData.DefaultDataDir);
            r.Service = new LanteTorService(r.Data, log);
            for (int attempt = 0; ; attempt++)
            {
                int p = port != 0 ? port : FreePort();
                HttpListener l = new HttpListener();
                l.Prefixes.Add("http://127.0.0.1:" + p + "/");
                l.Prefixes.Add("http://localhost:" + p + "/");
                try
                {
                    l.Start();
                }
                catch (HttpListenerException)
                {
                    l.Close();
                    if (port != 0 || attempt >= 10) throw;
                    continue;
                }
                r.Listener = l;
                r.Port = p;
                r.BaseUri = new Uri("http://127.0.0.1:" + p + "/");
                break;
            }
            Task.Run(() => Loop(r));
            return r;
        }

        /// <summary>The repository's web/ folder, found upwards from the server assembly, else from the current directory.</summary>
        public static string DefaultWebRoot()
        {
            foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
                for (DirectoryInfo d = new DirectoryInfo(start); d != null; d = d.Parent)
                    if (File.Exists(Path.Combine(d.FullName, "LoginScreen.slnx")) && Directory.Exists(Path.Combine(d.FullName, "web")))
                        return Path.Combine(d.FullName, "web");
            return Path.Combine(Directory.GetCurrentDirectory(), "web");
        }

        static int FreePort()
        {
            TcpListener t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int p = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            return p;
        }

        static async Task Loop(Running r)
        {
            while (r.Listener.IsListening)
            {
                HttpListenerContext c;
                try { c = await r.Listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(r, c));
            }
        }

        static void Handle(Running r, HttpListenerContext c)
        {
            HttpListenerResponse res = c.Response;
            string path = Uri.UnescapeDataString(c.Request.Url.AbsolutePath);
            try
            {
                if (path.Equals(ServicePath, StringComparison.OrdinalIgnoreCase))
                {
                    if (c.Request.HttpMethod != "POST") Write(res, 405, "text/plain", Encoding.UTF8.GetBytes("SOAP 1.1 POST only"));
                    else
                        try { Service(r, c); }
                        catch (Exception ex) when (ex is XmlException || ex is SerializationException) { Fault(res, ex.Message); }
                }
                else if (c.Request.HttpMethod == "GET" || c.Request.HttpMethod == "HEAD") ServeFile(r, c, path);
                else Write(res, 405, "text/plain", Encoding.UTF8.GetBytes("Method not allowed"));
            }
            catch (Exception ex)
            {
                r.Log.WriteLine("server: {0} {1} failed: {2}", c.Request.HttpMethod, path, ex.Message);
                try { Write(res, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); } catch (Exception) { }
            }
            r.Log.WriteLine("server: {0} {1} {2}", c.Request.HttpMethod, path, res.StatusCode);
            try { res.Close(); } catch (Exception) { }
        }

        static void ServeFile(Running r, HttpListenerContext c, string path)
        {
            string full = Path.GetFullPath(Path.Combine(r.WebRoot, path.TrimStart('/')));
            string type;
            if (!full.StartsWith(r.WebRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(full)
                || !ContentTypes.TryGetValue(Path.GetExtension(full), out type))
            {
                Write(c.Response, 404, "text/plain", Encoding.UTF8.GetBytes("Not found: " + path));
                return;
            }
            byte[] body = File.ReadAllBytes(full);
            Write(c.Response, 200, type, c.Request.HttpMethod == "HEAD" ? null : body, body.Length);
        }

        /// <summary>One SOAP 1.1 call: the Body's element names the operation; its "request" child is the SLRequest.</summary>
        static void Service(Running r, HttpListenerContext c)
        {
            XmlDocument doc = new XmlDocument();
            using (Stream s = c.Request.InputStream) doc.Load(s);
            XmlElement body = doc.DocumentElement == null ? null : doc.DocumentElement["Body", Soap];
            XmlElement call = null;
            if (body != null)
                foreach (XmlNode n in body.ChildNodes)
                    if (n is XmlElement) { call = (XmlElement)n; break; }
            string op = call != null ? call.LocalName : (c.Request.Headers["SOAPAction"] ?? "").Trim('"').Split('/')[^1];
            SLResponse answer;
            if (op == "GetLinksDetail")
                answer = r.Service.GetLinksDetail();
            else if (op == "ProcessRequest")
            {
                XmlElement req = call == null ? null : call["request", Tempuri];
                SLRequest request = null;
                if (req != null)
                    using (XmlReader xr = new XmlNodeReader(req))
                        request = (SLRequest)new DataContractSerializer(typeof(SLRequest), "request", Tempuri).ReadObject(xr);
                answer = r.Service.ProcessRequest(request);
                r.Log.WriteLine("server: ProcessRequest {0} -> {1} {2} \"{3}\"", request == null ? "?" : request.OperationCode,
                    answer.ResponseStatus, answer.ResponseCode, answer.ResponseMsg);
            }
            else
            {
                Fault(c.Response, "Unknown operation '" + op + "'");
                return;
            }
            MemoryStream ms = new MemoryStream();
            using (XmlWriter w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                w.WriteStartElement("s", "Envelope", Soap);
                w.WriteStartElement("s", "Body", Soap);
                w.WriteStartElement(op + "Response", Tempuri);
                new DataContractSerializer(typeof(SLResponse), op + "Result", Tempuri).WriteObject(w, answer);
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
            }
            Write(c.Response, 200, "text/xml; charset=utf-8", ms.ToArray());
        }

        static void Fault(HttpListenerResponse res, string text)
        {
            string xml = "<s:Envelope xmlns:s=\"" + Soap + "\"><s:Body><s:Fault><faultcode>s:Client</faultcode><faultstring xml:lang=\"en-US\">"
                + System.Security.SecurityElement.Escape(text) + "</faultstring></s:Fault></s:Body></s:Envelope>";
            Write(res, 500, "text/xml; charset=utf-8", Encoding.UTF8.GetBytes(xml));
        }

        static void Write(HttpListenerResponse res, int status, string type, byte[] body, long length = -1)
        {
            res.StatusCode = status;
            res.ContentType = type;
            res.ContentLength64 = length >= 0 ? length : body.Length;
            if (body != null) res.OutputStream.Write(body, 0, body.Length);
        }
    }
}
