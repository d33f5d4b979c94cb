// Stand-in of the Silverlight runtime: the HTML bridge (System.Windows.Browser).
// The page's script and the browser belong to the host: each call is raised as PluginHost.BrowserCall text:
// Invoke -> "page: Name(arg1, arg2, ...)" (null as "null"), Navigate -> "browser: open URL TARGET",
// Eval -> "page: eval CODE". Body/Plugin focus are silent. Out of browser the bridge is unavailable, as in Silverlight.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        static readonly HtmlWindow _window = new HtmlWindow();
        static readonly HtmlDocument _document = new HtmlDocument();
        static readonly HtmlElement _plugin = new HtmlElement();

        public static bool IsEnabled => !PluginHost.IsRunningOutOfBrowser;
        static T Check<T>(T o) => IsEnabled ? o : throw new InvalidOperationException("The DOM/scripting bridge is disabled.");

        public static HtmlWindow Window => Check(_window);
        public static HtmlDocument Document => Check(_document);
        public static HtmlElement Plugin => Check(_plugin);
        public static BrowserInformation BrowserInformation { get; } = new BrowserInformation();
    }

    public abstract class ScriptObject
    {
        public virtual object Invoke(string name, params object[] args) => null;
    }

    public abstract class HtmlObject : ScriptObject { }

    public sealed class HtmlWindow : HtmlObject
    {
        internal HtmlWindow() { }

        public override object Invoke(string name, params object[] args)
        {
            var parts = (args ?? new object[0]).Select(a => a == null ? "null" : Convert.ToString(a, CultureInfo.InvariantCulture));
            PluginHost.RaiseBrowserCall("page: " + name + "(" + string.Join(", ", parts) + ")");
            return null;
        }

        public void Navigate(Uri navigateToUri) => Navigate(navigateToUri, "_self", "");
        public void Navigate(Uri navigateToUri, string target) => Navigate(navigateToUri, target, "");
        public HtmlWindow Navigate(Uri navigateToUri, string target, string targetFeatures)
        {
            PluginHost.RaiseBrowserCall("browser: open " + navigateToUri.OriginalString + " " + (string.IsNullOrEmpty(target) ? "_self" : target));
            return this;
        }

        public object Eval(string code) { PluginHost.RaiseBrowserCall("page: eval " + code); return null; }
    }

    public sealed class HtmlDocument : HtmlObject
    {
        internal HtmlDocument() { }
        /// <summary>The page address's query string (PluginHost.QueryString).</summary>
        public IDictionary<string, string> QueryString => new Dictionary<string, string>(PluginHost.QueryString ?? new Dictionary<string, string>());
        public HtmlElement Body { get; } = new HtmlElement();
        public Uri DocumentUri => PluginHost.Source;
    }

    public sealed class HtmlElement : HtmlObject
    {
        internal HtmlElement() { }
        public void Focus() { }
    }

    public sealed class BrowserInformation
    {
        internal BrowserInformation() { }
        public string ProductName => "Stand-in browser";
        public string ProductVersion => "1.0";
        public string Name => "Stand-in browser";
        public Version BrowserVersion => new Version(1, 0);
        public string UserAgent => "Mozilla/5.0 (compatible; Stand-in browser)";
    }
}
