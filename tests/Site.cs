using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text;
using Host;
using IxtaVel.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One start as a user makes it: the server on a free loopback port with fresh data, empty
    /// isolated storage, then LoginScreen.xap through the host's loader.
    /// </summary>
    public sealed class Site : IDisposable
    {
        public SiteServer.Running Server { get; private set; }
        public HostSession Host { get; private set; }
        /// <summary>What the server printed: each request and service answer.</summary>
        public StringWriter Log { get; } = new StringWriter();
        string _web;

        /// <summary><paramref name="changeWeb"/>, when given, changes a copy of web/ that this site serves.</summary>
        public static Site Start(Action<SiteData> setup = null, string query = null, bool oob = false, bool clearStorage = true, Action<string> changeWeb = null)
        {
            if (clearStorage)
                ClearStorage();
            var site = new Site();
            if (changeWeb != null)
                changeWeb(site._web = CopyWeb());
            site.Server = SiteServer.Start(0, site._web ?? SiteServer.DefaultWebRoot(), site.Log);
            setup?.Invoke(site.Server.Data);
            site.Host = HostSession.Start(new Uri(site.Server.BaseUri, "ClientBin/LoginScreen.xap").AbsoluteUri, query, oob);
            return site;
        }

        /// <summary>Starts the screen again on the same server, keeping isolated storage.</summary>
        public void Restart(string query = null, bool oob = false)
        {
            Host.Dispose();
            Host = HostSession.Start(new Uri(Server.BaseUri, "ClientBin/LoginScreen.xap").AbsoluteUri, query, oob);
        }

        /// <summary>Runs the host's commands in order and returns what they printed.</summary>
        public string Run(params string[] commands)
        {
            var output = new StringBuilder();
            foreach (string command in commands)
                output.AppendLine(Host.Run(command));
            return output.ToString();
        }

        public string Dump() => Host.Run("dump");

        /// <summary>Types the user ID and password and clicks Login.</summary>
        public string Login(string userId, string password) =>
            Run("type txtUserID " + userId, "type txtPassword " + password, "click btnLogin", "wait", "dump");

        /// <summary>A copy of web/ in a new temporary folder.</summary>
        public static string CopyWeb()
        {
            string root = SiteServer.DefaultWebRoot(), web = Path.Combine(Path.GetTempPath(), "web-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(web, Path.GetRelativePath(root, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            return web;
        }

        public static void ClearStorage()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                store.Remove();
        }

        public void Dispose()
        {
            Host?.Dispose();
            Server?.Dispose();
            if (_web != null)
                Directory.Delete(_web, true);
        }
    }
}
