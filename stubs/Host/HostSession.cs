// Stand-in of the browser page with the Silverlight plug-in: downloads a xap, loads its parts as the
// plug-in does, starts its entry point on the UI thread, and takes typed commands in place of mouse
// and keyboard. Used by Program (standard input) and by tests in process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Resources;
using System.Windows.Threading;
using System.Xml.Linq;

namespace Host
{
    public class HostSession : IDisposable
    {
        static readonly HttpClient Http = new HttpClient();
        static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);

        Dispatcher _dispatcher;
        string _lastScreen;
        List<FrameworkElement> _lastWindows = new List<FrameworkElement>();

        /// <summary>The page's and the browser's calls, in the order they happened.</summary>
        public List<string> BrowserCalls { get; } = new List<string>();
        /// <summary>Raised (on the UI thread) for each browser call as it happens.</summary>
        public event Action<string> BrowserCallMade;
        /// <summary>
        /// What is shown changed: "screen: IxtaVel.Login" (the pages under the root visual), "window: \"Header\"",
        /// "window closed: \"Header\"". Checked after Startup, once the start is idle, and after each command.
        /// </summary>
        public event Action<string> Notice;
        /// <summary>Raised when the out-of-browser MainWindow is closed.</summary>
        public event Action Exited;
        public bool HasExited => PluginHost.HasExited;
        /// <summary>Set by the `quit` command.</summary>
        public bool QuitRequested { get; private set; }
        /// <summary>Whether the start reached idle within the timeout.</summary>
        public bool StartedIdle { get; private set; }
        /// <summary>The entry point instance (an Application subclass).</summary>
        public Application App { get; private set; }

        HostSession() { }

        /// <summary>Downloads the xap at xapUrl, loads its parts, starts its entry point and waits for idle.</summary>
        public static HostSession Start(string xapUrl, string query = null, bool oob = false) => Start(xapUrl, query, oob, null);

        /// <summary>As Start, with handlers of BrowserCallMade and Notice subscribed before the application starts.</summary>
        public static HostSession Start(string xapUrl, string query, bool oob, Action<string> onBrowserCall, Action<string> onNotice = null)
        {
            var session = new HostSession();
            session.BrowserCallMade += onBrowserCall;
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
            PluginHost.QueryString = ParseQuery(query);
            PluginHost.IsRunningOutOfBrowser = oob;
            PluginHost.BrowserCall += OnBrowserCall;
            PluginHost.Exited += OnExited;
            _dispatcher = PluginHost.StartUiThread();
            PluginHost.Invoke(() =>
            {
                // One buffered stream: the manifest and every part are read from it.
                var xapInfo = new StreamResourceInfo(new MemoryStream(xap, false), null);
                XElement manifest = XDocument.Load(Resource(xapInfo, "AppManifest.xaml")).Root;
                string entryAssembly = (string)manifest.Attribute("EntryPointAssembly");
                string entryType = (string)manifest.Attribute("EntryPointType");
                if (string.IsNullOrEmpty(entryAssembly) || string.IsNullOrEmpty(entryType))
                    throw new InvalidDataException("AppManifest.xaml names no EntryPointAssembly/EntryPointType");
                Assembly entry = null;
                Deployment.Current.Parts.Clear();
                foreach (XElement p in manifest.Elements().Where(e => e.Name.LocalName == "Deployment.Parts").Elements()
                                               .Where(e => e.Name.LocalName == "AssemblyPart"))
                {
                    var part = new AssemblyPart { Source = (string)p.Attribute("Source") };
                    Assembly assembly = part.Load(Resource(xapInfo, part.Source));
                    Deployment.Current.Parts.Add(part);
                    if (assembly?.GetName().Name == entryAssembly)
                        entry = assembly;
                }
                entry = entry ?? Assembly.Load(new AssemblyName(entryAssembly));
                App = (Application)Activator.CreateInstance(entry.GetType(entryType, true));
                PluginHost.Start(App);
            });
            ReportChanges(); // the first screen (the busy screen while the loads run)
            StartedIdle = WaitIdle();
            ReportChanges();
        }

        static Stream Resource(StreamResourceInfo xap, string name) =>
            Application.GetResourceStream(xap, new Uri(name, UriKind.Relative))?.Stream
            ?? throw new FileNotFoundException("the xap holds no " + name);

        /// <summary>"k=v&amp;k2=v2" (a leading '?' is allowed), keys and values URL-decoded.</summary>
        public static IDictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>();
            foreach (string pair in (query ?? "").TrimStart('?').Split('&').Where(p => p.Length > 0))
            {
                int eq = pair.IndexOf('=');
                result[WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
            return result;
        }

        void OnBrowserCall(string call)
        {
            lock (BrowserCalls)
                BrowserCalls.Add(call);
            BrowserCallMade?.Invoke(call);
        }

        void OnExited() => Exited?.Invoke();

        /// <summary>Waits until the UI thread has nothing queued or outstanding (up to 30 s).</summary>
        public bool WaitIdle() => PluginHost.WaitIdle(IdleTimeout);

        void ReportChanges()
        {
            List<string> changes = PluginHost.Invoke(() =>
            {
                var lines = new List<string>();
                string screen = string.Join(", ", Pages());
                if (screen != _lastScreen)
                    lines.Add("screen: " + (screen.Length > 0 ? screen : "(empty)"));
                _lastScreen = screen;
                List<FrameworkElement> windows = PluginHost.OpenWindows.ToList();
                lines.AddRange(_lastWindows.Where(w => !windows.Contains(w)).Select(w => "window closed: " + Header(w)));
                lines.AddRange(windows.Where(w => !_lastWindows.Contains(w)).Select(w => "window: " + Header(w)));
                _lastWindows = windows;
                return lines;
            });
            foreach (string line in changes)
                Notice?.Invoke(line);
        }

        /// <summary>The outermost visible user controls under the root visual (the pages shown).</summary>
        static List<string> Pages()
        {
            var pages = new List<string>();
            var pending = new Stack<DependencyObject>();
            if (Application.Current?.RootVisual != null)
                pending.Push(Application.Current.RootVisual);
            while (pending.Count > 0)
            {
                DependencyObject d = pending.Pop();
                if (d is UserControl)
                    pages.Add(d.GetType().FullName);
                else if (!(d is UIElement u && u.Visibility == Visibility.Collapsed))
                    foreach (DependencyObject child in PluginHost.GetChildren(d).Reverse())
                        pending.Push(child);
            }
            return pages;
        }

        /// <summary>Runs one command line (dump, click, type, key, select, wait, quit) and returns what it prints.</summary>
        public string Run(string command)
        {
            string line = (command ?? "").TrimStart().TrimEnd('\r', '\n');
            string verb = NextWord(ref line);
            // `type` keeps its text as typed; the other commands' arguments are trimmed.
            line = verb == "type" ? line.TrimStart() : line.Trim();
            string output = "";
            try
            {
                switch (verb)
                {
                    case "": return "";
                    case "dump":
                        output = PluginHost.Invoke(() => Dump());
                        break;
                    case "click":
                        Act(() =>
                        {
                            UIElement e = line.StartsWith("\"") ? FindByText(line.Trim('"')) : FindByName(line);
                            if (Property(e, "IsEnabled") is false)
                                throw new InvalidOperationException(line + " is disabled");
                            return () => PluginHost.Click(e);
                        });
                        break;
                    case "type":
                        string target = NextWord(ref line);
                        Act(() =>
                        {
                            UIElement e = FindByName(target);
                            return () => PluginHost.TypeText(e, line);
                        });
                        break;
                    case "key":
                        string name = NextWord(ref line);
                        if (!Enum.TryParse(line, true, out Key key) || !Enum.IsDefined(typeof(Key), key))
                            throw new ArgumentException("unknown key '" + line + "'");
                        Act(() =>
                        {
                            UIElement e = name == "focused" ? null : FindByName(name);
                            return () => PluginHost.PressKey(e, key);
                        });
                        break;
                    case "select":
                        string list = NextWord(ref line);
                        Act(() => Selection(FindByName(list), line.Trim()));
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

        /// <summary>
        /// Looks up the target on the UI thread (errors there are the host's), then queues the action itself
        /// on the dispatcher, so an exception of the application's code goes where Silverlight sends it
        /// (Application.UnhandledException).
        /// </summary>
        void Act(Func<Action> prepare) => PluginHost.Invoke(() => { _dispatcher.BeginInvoke(prepare()); });

        /// <summary>Sets SelectedValue (or SelectedIndex for #N) by reflection: the host knows no C1 types.</summary>
        static Action Selection(UIElement e, string value)
        {
            bool byIndex = value.StartsWith("#");
            PropertyInfo p = FindProperty(e.GetType(), byIndex ? "SelectedIndex" : "SelectedValue")
                ?? throw new InvalidOperationException(e.GetType().Name + " has no " + (byIndex ? "SelectedIndex" : "SelectedValue"));
            Type t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            object v = byIndex ? int.Parse(value.Substring(1), CultureInfo.InvariantCulture)
                : t == typeof(object) || t == typeof(string) ? value : Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
            return () =>
            {
                try { p.SetValue(e, v); }
                catch (TargetInvocationException x) { ExceptionDispatchInfo.Capture(x.InnerException).Throw(); }
            };
        }

        // ---- The tree ----

        /// <summary>d and its descendants with their depths, leaving out Collapsed elements and their subtrees.</summary>
        static IEnumerable<KeyValuePair<DependencyObject, int>> Visible(DependencyObject d, int depth, HashSet<DependencyObject> seen)
        {
            if (d == null || !seen.Add(d) || (d is UIElement u && u.Visibility == Visibility.Collapsed))
                yield break;
            yield return new KeyValuePair<DependencyObject, int>(d, depth);
            foreach (DependencyObject child in PluginHost.GetChildren(d).ToList())
                foreach (var item in Visible(child, depth + 1, seen))
                    yield return item;
        }

        /// <summary>Visible elements: in open windows, topmost (last opened) first, then under the root visual.</summary>
        static IEnumerable<DependencyObject> AllVisible()
        {
            var seen = new HashSet<DependencyObject>();
            var roots = PluginHost.OpenWindows.Reverse().Cast<DependencyObject>().Append(Application.Current?.RootVisual).ToList();
            return roots.SelectMany(root => Visible(root, 0, seen)).Select(p => p.Key);
        }

        static UIElement FindByName(string name) =>
            AllVisible().OfType<FrameworkElement>().FirstOrDefault(e => e.Name == name)
            ?? throw new InvalidOperationException("no visible element named '" + name + "'");

        static UIElement FindByText(string text) =>
            AllVisible().OfType<UIElement>().FirstOrDefault(e => e.GetType().GetEvent("Click") != null && TextOf(Property(e, "Content")) == text)
            ?? throw new InvalidOperationException("no visible button \"" + text + "\"");

        static string Dump()
        {
            var lines = new List<string>();
            var seen = new HashSet<DependencyObject>();
            if (Application.Current?.RootVisual == null)
                lines.Add("(no root visual)");
            DumpTree(Application.Current?.RootVisual, 0, seen, lines);
            foreach (FrameworkElement window in PluginHost.OpenWindows.ToList())
            {
                lines.Add("window " + Header(window));
                DumpTree(window, 1, seen, lines);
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

        static void DumpTree(DependencyObject root, int depth, HashSet<DependencyObject> seen, List<string> lines)
        {
            foreach (var item in Visible(root, depth, seen))
            {
                string indent = new string(' ', 2 * item.Value);
                lines.Add(indent + Describe(item.Key));
                if (item.Key is ValidationSummary summary)
                    lines.AddRange(summary.Errors.Select(error => indent + "  - " + Quote(error.Message ?? "")));
            }
        }

        static string Describe(DependencyObject d)
        {
            var sb = new StringBuilder(TypeName(d.GetType()));
            if (d is FrameworkElement fe && !string.IsNullOrEmpty(fe.Name))
                sb.Append(' ').Append(fe.Name);
            if (Property(d, "Text") is string text)
                sb.Append(' ').Append(Quote(text));
            if (Property(d, "Content") is string content)
                sb.Append(' ').Append(Quote(content));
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

        /// <summary>The public property's value (the most derived declaration), or null.</summary>
        static object Property(object o, string name)
        {
            PropertyInfo p = o == null ? null : FindProperty(o.GetType(), name);
            try { return p?.GetValue(o); }
            catch (TargetInvocationException) { return null; }
        }

        static PropertyInfo FindProperty(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
                if (t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly) is PropertyInfo p && p.CanRead && p.GetIndexParameters().Length == 0)
                    return p;
            return null;
        }

        static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";

        /// <summary>Takes the first space-separated word off line; the rest stays in line.</summary>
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
            PluginHost.Exited -= OnExited;
            PluginHost.Reset();
        }
    }
}
