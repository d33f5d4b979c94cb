// Stand-in of the browser page with the Silverlight plug-in: downloads a xap, loads its parts and starts its entry point
// on the UI thread, and takes typed commands in place of mouse and keyboard. Used by Program and by tests in process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;

namespace Host
{
    public class HostSession : IDisposable
    {
        static readonly HttpClient Http = new HttpClient();

        string _lastScreen;
        List<FrameworkElement> _lastWindows = new List<FrameworkElement>();
        Action<string> _onBrowserCall;

        /// <summary>The page's, the browser's and the plug-in's calls, in the order they happened.</summary>
        public List<string> BrowserCalls { get; } = new List<string>();
        /// <summary>"screen: IxtaVel.Login" (the pages under the root visual), "window: \"Header\"", "window closed: \"Header\"":
        /// checked after Startup, once the start is idle, and after each command.</summary>
        public event Action<string> Notice;
        public bool HasExited => PluginHost.HasExited;
        public bool QuitRequested { get; private set; }
        public bool StartedIdle { get; private set; }

        /// <summary>Downloads the xap at xapUrl, loads its parts, starts its entry point and waits for idle.</summary>
        public static HostSession Start(string xapUrl, string query = null, bool oob = false) => Start(xapUrl, query, oob, null);

        /// <summary>As Start; the handlers get each browser call and notice as it comes, also during the start.</summary>
        public static HostSession Start(string xapUrl, string query, bool oob, Action<string> onBrowserCall, Action<string> onNotice = null)
        {
            var session = new HostSession { _onBrowserCall = onBrowserCall };
            session.Notice += onNotice;
            try
            {
                session.Load(new Uri(xapUrl, UriKind.Absolute), query, oob);
                return session;
            }
            catch (Exception e)
            {
                session.Dispose();
                ExceptionDispatchInfo.Capture(Unwrap(e)).Throw();
                throw;
            }
        }

        void Load(Uri source, string query, bool oob)
        {
            byte[] xap = Http.GetByteArrayAsync(source).GetAwaiter().GetResult();
            PluginHost.StartedXap = xap;
            PluginHost.Source = source;
            // "k=v&k2=v2" (a leading '?' is allowed), keys and values URL-decoded.
            var pairs = new Dictionary<string, string>();
            foreach (string[] kv in (query ?? "").TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2)))
                pairs[WebUtility.UrlDecode(kv[0])] = kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : "";
            PluginHost.QueryString = pairs;
            PluginHost.IsRunningOutOfBrowser = oob;
            PluginHost.BrowserCall += OnBrowserCall;
            PluginHost.StartUiThread();
            PluginHost.Invoke(() =>
            {
                using var zip = new ZipArchive(new MemoryStream(xap));
                XElement manifest = XDocument.Load(zip.GetEntry("AppManifest.xaml").Open()).Root;
                var loaded = new Dictionary<string, Assembly>();
                foreach (XElement p in manifest.Descendants().Where(e => e.Name.LocalName == "AssemblyPart"))
                {
                    var part = new AssemblyPart { Source = (string)p.Attribute("Source") };
                    Assembly assembly = part.Load(zip.GetEntry(part.Source).Open());
                    loaded[assembly.GetName().Name] = assembly;
                    Deployment.Current.Parts.Add(part);
                }
                Type entry = loaded[(string)manifest.Attribute("EntryPointAssembly")].GetType((string)manifest.Attribute("EntryPointType"), true);
                PluginHost.Start((Application)Activator.CreateInstance(entry));
            });
            ReportChanges(); // the first screen (the busy screen while the loads run)
            StartedIdle = WaitIdle();
            ReportChanges();
        }

        void OnBrowserCall(string call)
        {
            lock (BrowserCalls)
                BrowserCalls.Add(call);
            _onBrowserCall?.Invoke(call);
        }

        /// <summary>Waits until the UI thread has nothing queued or outstanding (up to 30 s).</summary>
        public bool WaitIdle() => PluginHost.WaitIdle(TimeSpan.FromSeconds(30));

        void ReportChanges()
        {
            List<string> changes = PluginHost.Invoke(() =>
            {
                var lines = new List<string>();
                string screen = string.Join(", ", Pages(Application.Current?.RootVisual));
                if (screen != _lastScreen)
                    lines.Add("screen: " + (screen.Length > 0 ? screen : "(empty)"));
                _lastScreen = screen;
                List<FrameworkElement> windows = PluginHost.OpenWindows.ToList();
                lines.AddRange(_lastWindows.Except(windows).Select(w => "window closed: " + Header(w)));
                lines.AddRange(windows.Except(_lastWindows).Select(w => "window: " + Header(w)));
                _lastWindows = windows;
                return lines;
            });
            foreach (string line in changes)
                Notice?.Invoke(line);
        }

        /// <summary>The outermost user controls under d that are not in a collapsed element (the pages shown).</summary>
        static IEnumerable<string> Pages(DependencyObject d) =>
            d is UserControl ? new[] { d.GetType().FullName }
            : d == null || d is UIElement u && u.Visibility == Visibility.Collapsed ? Enumerable.Empty<string>()
            : PluginHost.GetChildren(d).SelectMany(Pages);

        /// <summary>Runs one command line (dump, click, type, key, select, wait, quit) and returns what it prints.</summary>
        public string Run(string command)
        {
            string line = (command ?? "").TrimStart().TrimEnd('\r', '\n');
            string verb = NextWord(ref line);
            // `type` keeps its text as typed, the other commands' arguments are trimmed; `click` has no second argument.
            line = verb == "type" ? line.TrimStart() : line.Trim();
            string name = verb == "click" ? line : NextWord(ref line), output = "";
            try
            {
                switch (verb)
                {
                    case "": return "";
                    case "dump":
                        output = PluginHost.Invoke(() => Dump());
                        break;
                    case "click":
                        Act(() => On(Enabled(name.StartsWith("\"") ? FindByText(name.Trim('"')) : FindByName(name), name), PluginHost.Click));
                        break;
                    case "type":
                        Act(() => On(FindByName(name), e => PluginHost.TypeText(e, line)));
                        break;
                    case "key":
                        if (!Enum.TryParse(line, true, out Key key) || !Enum.IsDefined(typeof(Key), key))
                            throw new ArgumentException("unknown key '" + line + "'");
                        Act(() => On(name == "focused" ? null : FindByName(name), e => PluginHost.PressKey(e, key)));
                        break;
                    case "select":
                        Act(() => Selection(FindByName(name), line.Trim()));
                        break;
                    case "wait":
                        return WaitIdle() ? "idle" : "timeout";
                    case "quit":
                        QuitRequested = true;
                        return "";
                    default:
                        throw new ArgumentException("unknown command '" + verb + "' (dump, click, type, key, select, wait, quit)");
                }
            }
            catch (Exception e)
            {
                output = "error: " + Unwrap(e).Message;
            }
            if (!WaitIdle())
                output += (output.Length > 0 ? "\n" : "") + "timeout";
            ReportChanges();
            return output;
        }

        /// <summary>Looks up the target on the UI thread (errors there are the host's), then queues the action, so an exception
        /// of the application's code goes where Silverlight sends it (Application.UnhandledException).</summary>
        void Act(Func<Action> prepare) => PluginHost.Invoke(() => { Deployment.Current.Dispatcher.BeginInvoke(prepare()); });

        static Action On(UIElement e, Action<UIElement> act) => () => act(e);

        static UIElement Enabled(UIElement e, string what) => Property(e, "IsEnabled") is false ? throw new InvalidOperationException(what + " is disabled") : e;

        /// <summary>Sets SelectedValue (or SelectedIndex for #N) by reflection: the host knows no C1 types.</summary>
        static Action Selection(UIElement e, string value)
        {
            bool byIndex = value.StartsWith("#");
            string name = byIndex ? "SelectedIndex" : "SelectedValue";
            PropertyInfo p = FindProperty(e.GetType(), name) ?? throw new InvalidOperationException(e.GetType().Name + " has no " + name);
            object v = byIndex ? int.Parse(value.Substring(1), CultureInfo.InvariantCulture) : value;
            return () => p.SetValue(e, v); // the dispatcher reports the setter's exception unwrapped
        }

        /// <summary>d and its descendants with their depths, leaving out Collapsed elements and their subtrees.</summary>
        static IEnumerable<(DependencyObject Element, int Depth)> Visible(DependencyObject d, int depth, HashSet<DependencyObject> seen)
        {
            if (d == null || !seen.Add(d) || (d is UIElement u && u.Visibility == Visibility.Collapsed))
                yield break;
            yield return (d, depth);
            foreach (DependencyObject child in PluginHost.GetChildren(d))
                foreach (var item in Visible(child, depth + 1, seen))
                    yield return item;
        }

        /// <summary>Visible elements: in open windows, topmost (last opened) first, then under the root visual.</summary>
        static IEnumerable<UIElement> AllVisible()
        {
            var seen = new HashSet<DependencyObject>();
            var roots = PluginHost.OpenWindows.Reverse().Cast<DependencyObject>().Append(Application.Current?.RootVisual).ToList();
            return roots.SelectMany(root => Visible(root, 0, seen)).Select(p => p.Element).OfType<UIElement>();
        }

        static UIElement Find(Func<UIElement, bool> match, string what) => AllVisible().FirstOrDefault(match) ?? throw new InvalidOperationException("no visible " + what);

        static UIElement FindByName(string name) => Find(e => (e as FrameworkElement)?.Name == name, "element named '" + name + "'");

        static UIElement FindByText(string text) =>
            Find(e => e.GetType().GetEvent("Click") != null && TextOf(Property(e, "Content")) == text, "button \"" + text + "\"");

        static string Dump()
        {
            var lines = new List<string>();
            var seen = new HashSet<DependencyObject>();
            void Tree(DependencyObject root, int depth)
            {
                foreach (var item in Visible(root, depth, seen))
                {
                    string indent = new string(' ', 2 * item.Depth);
                    lines.Add(indent + Describe(item.Element));
                    if (item.Element is ValidationSummary summary)
                        lines.AddRange(summary.Errors.Select(error => indent + "  - " + Quote(error.Message ?? "")));
                }
            }
            if (Application.Current?.RootVisual == null)
                lines.Add("(no root visual)");
            Tree(Application.Current?.RootVisual, 0);
            foreach (FrameworkElement window in PluginHost.OpenWindows.ToList())
            {
                lines.Add("window " + Header(window));
                Tree(window, 1);
            }
            // Runs of identical lines (leaves such as the stars of a star field) are shown once with a count.
            var sb = new StringBuilder();
            for (int i = 0, n; i < lines.Count; i += n)
            {
                for (n = 1; i + n < lines.Count && lines[i + n] == lines[i]; n++) { }
                sb.Append(lines[i]).Append(n > 1 ? " (x" + n + ")" : "").Append('\n');
            }
            return sb.ToString().TrimEnd('\n');
        }

        static string Describe(DependencyObject d)
        {
            var sb = new StringBuilder(TypeName(d.GetType()));
            if (d is FrameworkElement fe && !string.IsNullOrEmpty(fe.Name))
                sb.Append(' ').Append(fe.Name);
            foreach (string name in new[] { "Text", "Content" })
                if (Property(d, name) is string text)
                    sb.Append(' ').Append(Quote(text));
            if (Property(d, "Password") is string password)
                sb.Append(" password=").Append(password.Length);
            if (Property(d, "SelectedValue") is object selected)
                sb.Append(" selected=").Append(Quote(Convert.ToString(selected, CultureInfo.InvariantCulture)));
            if (Property(d, "IsChecked") is true)
                sb.Append(" checked");
            if (Property(d, "IsEnabled") is false)
                sb.Append(" disabled");
            return sb.ToString();
        }

        /// <summary>The runtime's own types by their short names, the package's (and C1's) in full.</summary>
        static string TypeName(Type type) => type.Assembly == typeof(UIElement).Assembly ? type.Name : type.FullName;

        static string Header(FrameworkElement window) => TextOf(Property(window, "Header")) is string h ? Quote(h) : TypeName(window.GetType());

        /// <summary>A string itself, or the Text of an element holding text (a TextBlock as content).</summary>
        static string TextOf(object value) => value as string ?? Property(value, "Text") as string;

        /// <summary>The most derived public property's value, or null.</summary>
        static object Property(object o, string name) => o == null ? null : FindProperty(o.GetType(), name)?.GetValue(o);

        static PropertyInfo FindProperty(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
                if (t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly) is PropertyInfo p && p.GetIndexParameters().Length == 0)
                    return p;
            return null;
        }

        static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";

        static string NextWord(ref string line)
        {
            int space = line.IndexOf(' ');
            string word = space < 0 ? line : line.Substring(0, space);
            line = space < 0 ? "" : line.Substring(space + 1);
            return word;
        }

        static Exception Unwrap(Exception e)
        {
            while ((e is TargetInvocationException || e is AggregateException) && e.InnerException != null)
                e = e.InnerException;
            return e;
        }

        /// <summary>Forgets the started application (PluginHost.Reset) so another session can start in this process.</summary>
        public void Dispose()
        {
            PluginHost.BrowserCall -= OnBrowserCall;
            PluginHost.Reset();
        }
    }
}
