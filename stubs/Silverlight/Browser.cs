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

        static T Check<T>(T o) => !PluginHost.IsRunningOutOfBrowser ? o : throw new InvalidOperationException("The DOM/scripting bridge is disabled.");

        public static HtmlWindow Window => Check(_window);
        public static HtmlDocument Document => Check(_document);
        public static HtmlElement Plugin => Check(_plugin);
        public static BrowserInformation BrowserInformation { get; } = new BrowserInformation();
    }

    public sealed class HtmlWindow
    {
        internal HtmlWindow() { }

        public object Invoke(string name, params object[] args)
        {
            var parts = args.Select(a => a == null ? "null" : Convert.ToString(a, CultureInfo.InvariantCulture));
            PluginHost.RaiseBrowserCall("page: " + name + "(" + string.Join(", ", parts) + ")");
            return null;
        }

        public void Navigate(Uri navigateToUri, string target) => PluginHost.RaiseBrowserCall("browser: open " + navigateToUri.OriginalString + " " + target);

        public object Eval(string code)
        {
            PluginHost.RaiseBrowserCall("page: eval " + code);
            return null;
        }
    }

    public sealed class HtmlDocument
    {
        internal HtmlDocument() { }
        /// <summary>The page address's query string (PluginHost.QueryString).</summary>
        public IDictionary<string, string> QueryString => new Dictionary<string, string>(PluginHost.QueryString);
        public HtmlElement Body { get; } = new HtmlElement();
    }

    public sealed class HtmlElement
    {
        internal HtmlElement() { }
        public void Focus() { }
    }

    public sealed class BrowserInformation
    {
        internal BrowserInformation() { }
        public string ProductName => "Stand-in browser";
    }
}
