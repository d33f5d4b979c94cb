// Stand-in of the browser page with the Silverlight plug-in: downloads a xap, loads its parts as the
// plug-in does, starts its entry point on the UI thread, and takes typed commands in place of mouse
// and keyboard. Used by Program (standard input) and by tests in process.
using System;
using System.Collections.Generic;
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
        bool _disposed;
        string _lastScreen;
        List<FrameworkElement> _lastWindows = new List<FrameworkElement>();

        /// <summary>The page's and the browser's calls, in the order they happened.</summary>
        public List<string> BrowserCalls { get; } = new List<string>();
        /// <summary>Raised (on the UI thread) for each browser call as it happens.</summary>
        public event Action<string> BrowserCallMade;
        /// <summary>
        /// Raised (on the thread that started the session or ran the command) when what is shown changes:
        /// "screen: IxtaVel.Login" (the pages under the root visual), "window: \"Header\"" (opened),
        /// "window closed: \"Header\"". Checked after Startup, once the start is idle, and after each command.
        /// </summary>
        public event Action<string> Notice;
        /// <summary>Raised when the out-of-browser MainWindow is closed.</summary>
        public event Action Exited;
        public bool HasExited => PluginHost.HasExited;
        /// <summary>Set by the `quit` command.</summary>
        public bool QuitRequested { get; private set; }
        /// <summary>The entry point instance (an Application subclass).</summary>
        public Application App { get; private set; }

        HostSession() { }

        /// <summary>Downloads the xap at xapUrl, loads its parts, starts its entry point and waits for idle.</summary>
        public static HostSession Start(string xapUrl, string query = null, bool oob = false)
        {
            return Start(xapUrl, query, oob, null);
        }

        /// <summary>As Start, with onBrowserCall subscribed to BrowserCallMade before the application starts.</summary>
        public static HostSession Start(string xapUrl, string query, bool oob, Action<string> onBrowserCall, Action<string> onNotice = null)
        {
            var session = new HostSession();
            if (onBrowserCall != null)
                session.BrowserCallMade += onBrowserCall;
            if (onNotice != null)
                session.Notice += onNotice;
            try
            {
                session.Load(new Uri(xapUrl, UriKind.Absolute), query, oob);
            }
            catch
            {
                session.Dispose();
                throw;
            }
            return session;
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
                // One buffered stream: every part is read from it.
                var xapInfo = new StreamResourceInfo(new MemoryStream(xap, false), null);
                XElement manifest = ReadManifest(xapInfo);
                string entryAssembly = (string)manifest.Attribute("EntryPointAssembly");
                string entryType = (string)manifest.Attribute("EntryPointType");
                if (string.IsNullOrEmpty(entryAssembly) || string.IsNullOrEmpty(entryType))
                    throw new InvalidDataException("AppManifest.xaml names no EntryPointAssembly/EntryPointType");

                var loaded = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
                Deployment.Current.Parts.Clear();
                foreach (XElement partElement in manifest.Elements().Where(e => e.Name.LocalName == "Deployment.Parts")
                                                         .Elements().Where(e => e.Name.LocalName == "AssemblyPart"))
                {
                    string partSource = (string)partElement.Attribute("Source");
                    StreamResourceInfo partInfo = Application.GetResourceStream(xapInfo, new Uri(partSource, UriKind.Relative));
                    if (partInfo == null)
                        throw new FileNotFoundException("The xap holds no " + partSource);
                    var part = new AssemblyPart { Source = partSource };
                    Assembly assembly = part.Load(partInfo.Stream);
                    Deployment.Current.Parts.Add(part);
                    if (assembly != null)
                        loaded[assembly.GetName().Name] = assembly;
                }

                Assembly entry;
                if (!loaded.TryGetValue(entryAssembly, out entry))
                    entry = Assembly.Load(new AssemblyName(entryAssembly));
                Type type = entry.GetType(entryType, true);
                App = (Application)CreateInstance(type);
                PluginHost.Start(App);
            });
            ReportChanges(); // the first screen (the busy screen while the loads run)
            StartedIdle = WaitIdle();
            ReportChanges();
        }

        /// <summary>Whether the start reached idle within the timeout.</summary>
        public bool StartedIdle { get; private set; }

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
                foreach (FrameworkElement w in _lastWindows.Where(w => !windows.Contains(w)))
                    lines.Add("window closed: " + Header(w));
                foreach (FrameworkElement w in windows.Where(w => !_lastWindows.Contains(w)))
                    lines.Add("window: " + Header(w));
                _lastWindows = windows;
                return lines;
            });
            foreach (string line in changes)
                Notice?.Invoke(line);
        }

        /// <summary>The outermost visible user controls under the root visual (the pages shown).</summary>
        static IEnumerable<string> Pages()
        {
            UIElement root = Application.Current?.RootVisual;
            if (root == null)
                return Enumerable.Empty<string>();
            var pages = new List<string>();
            var pending = new Stack<DependencyObject>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                DependencyObject d = pending.Pop();
                if (d is UIElement u && u.Visibility == Visibility.Collapsed)
                    continue;
                if (d is UserControl)
                    pages.Add(d.GetType().FullName);
                else
                    foreach (DependencyObject child in PluginHost.GetChildren(d).Reverse())
                        pending.Push(child);
            }
            return pages.Count > 0 ? pages : new List<string> { TypeName(root.GetType()) };
        }

        static string Header(FrameworkElement window)
        {
            string text = TextOf(Property(window, "Header"));
            return text != null ? Quote(text) : TypeName(window.GetType());
        }

        static XElement ReadManifest(StreamResourceInfo xapInfo)
        {
            StreamResourceInfo info = Application.GetResourceStream(xapInfo, new Uri("AppManifest.xaml", UriKind.Relative));
            if (info == null)
                throw new InvalidDataException("The xap holds no AppManifest.xaml");
            using (var reader = new StreamReader(info.Stream))
                return XDocument.Parse(reader.ReadToEnd()).Root;
        }

        static object CreateInstance(Type type)
        {
            try
            {
                return Activator.CreateInstance(type);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>"k=v&amp;k2=v2" (a leading '?' is allowed), keys and values URL-decoded.</summary>
        public static IDictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(query))
                return result;
            foreach (string pair in query.TrimStart('?').Split('&'))
            {
                if (pair.Length == 0)
                    continue;
                int eq = pair.IndexOf('=');
                string key = WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
                string value = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
                result[key] = value;
            }
            return result;
        }

        void OnBrowserCall(string call)
        {
            lock (BrowserCalls)
                BrowserCalls.Add(call);
            BrowserCallMade?.Invoke(call);
        }

        void OnExited()
        {
            Exited?.Invoke();
        }

        /// <summary>Waits until the UI thread has nothing queued or outstanding (up to 30 s).</summary>
        public bool WaitIdle()
        {
            return PluginHost.WaitIdle(IdleTimeout);
        }

        /// <summary>Runs one command line (dump, click, type, key, select, wait, quit) and returns what it prints.</summary>
        public string Run(string command)
        {
            string line = (command ?? "").TrimStart().TrimEnd('\r', '\n');
            if (line.Length == 0)
                return "";
            string verb = NextWord(ref line, false);
            // `type` keeps its text as typed; the other commands' arguments are trimmed.
            line = verb == "type" ? line.TrimStart() : line.Trim();
            string output = "";
            try
            {
                switch (verb)
                {
                    case "dump":
                        output = PluginHost.Invoke(() => Dump());
                        break;
                    case "click":
                        Act(() =>
                        {
                            UIElement e = line.StartsWith("\"") ? FindByText(Unquote(line)) : FindByName(line);
                            if (Property(e, "IsEnabled") is bool enabled && !enabled)
                                throw new InvalidOperationException(line + " is disabled");
                            return () => PluginHost.Click(e);
                        });
                        break;
                    case "type":
                        {
                            string name = NextWord(ref line, false);
                            Act(() =>
                            {
                                UIElement e = FindByName(name);
                                return () => PluginHost.TypeText(e, line);
                            });
                        }
                        break;
                    case "key":
                        {
                            string name = NextWord(ref line);
                            Key key;
                            if (!Enum.TryParse(line, true, out key) || !Enum.IsDefined(typeof(Key), key))
                                throw new ArgumentException("unknown key '" + line + "'");
                            Act(() =>
                            {
                                UIElement e = name == "focused" ? null : FindByName(name);
                                return () => PluginHost.PressKey(e, key);
                            });
                        }
                        break;
                    case "select":
                        {
                            string name = NextWord(ref line);
                            Act(() =>
                            {
                                UIElement e = FindByName(name);
                                return Selection(e, line);
                            });
                        }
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
        /// Looks up the target on the UI thread (errors there are the host's), then queues the action
        /// itself on the dispatcher, so an exception of the application's code goes the way Silverlight
        /// sends it (Application.UnhandledException).
        /// </summary>
        void Act(Func<Action> prepare)
        {
            PluginHost.Invoke(() =>
            {
                Action action = prepare();
                _dispatcher.BeginInvoke(action);
            });
        }

        static Action Selection(UIElement e, string value)
        {
            if (value.StartsWith("#"))
            {
                int index;
                if (!int.TryParse(value.Substring(1), out index))
                    throw new ArgumentException("bad index '" + value + "'");
                PropertyInfo indexProperty = FindProperty(e.GetType(), "SelectedIndex")
                    ?? throw new InvalidOperationException(e.GetType().Name + " has no SelectedIndex");
                return () => SetProperty(indexProperty, e, index);
            }
            PropertyInfo valueProperty = FindProperty(e.GetType(), "SelectedValue")
                ?? throw new InvalidOperationException(e.GetType().Name + " has no SelectedValue");
            Type t = Nullable.GetUnderlyingType(valueProperty.PropertyType) ?? valueProperty.PropertyType;
            object converted = t == typeof(object) || t == typeof(string) ? value : Convert.ChangeType(value, t, System.Globalization.CultureInfo.InvariantCulture);
            return () => SetProperty(valueProperty, e, converted);
        }

        static void SetProperty(PropertyInfo property, object target, object value)
        {
            try
            {
                property.SetValue(target, value);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        // ---- The tree ----

        /// <summary>The visible roots: open windows, topmost (last opened) first, then the root visual.</summary>
        static IEnumerable<DependencyObject> SearchRoots()
        {
            foreach (FrameworkElement window in PluginHost.OpenWindows.Reverse().ToList())
                yield return window;
            if (Application.Current?.RootVisual != null)
                yield return Application.Current.RootVisual;
        }

        /// <summary>d and its descendants, depth first, leaving out Collapsed elements and their subtrees.</summary>
        static IEnumerable<KeyValuePair<DependencyObject, int>> Visible(DependencyObject d, int depth, HashSet<DependencyObject> seen)
        {
            if (d == null || !seen.Add(d) || (d is UIElement u && u.Visibility == Visibility.Collapsed))
                yield break;
            yield return new KeyValuePair<DependencyObject, int>(d, depth);
            foreach (DependencyObject child in PluginHost.GetChildren(d).ToList())
                foreach (var item in Visible(child, depth + 1, seen))
                    yield return item;
        }

        static IEnumerable<DependencyObject> AllVisible()
        {
            var seen = new HashSet<DependencyObject>();
            return SearchRoots().SelectMany(root => Visible(root, 0, seen)).Select(p => p.Key);
        }

        static UIElement FindByName(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("no element name given");
            return AllVisible().OfType<FrameworkElement>().FirstOrDefault(e => e.Name == name)
                ?? throw new InvalidOperationException("no visible element named '" + name + "'");
        }

        static UIElement FindByText(string text)
        {
            return AllVisible().OfType<UIElement>().FirstOrDefault(e => e.GetType().GetEvent("Click") != null && ContentText(e) == text)
                ?? throw new InvalidOperationException("no visible button \"" + text + "\"");
        }

        static string ContentText(object e)
        {
            return TextOf(Property(e, "Content"));
        }

        /// <summary>A string itself, or the Text of an element holding text (a TextBlock as content).</summary>
        static string TextOf(object value)
        {
            return value as string ?? (value == null ? null : Property(value, "Text") as string);
        }

        static string Dump()
        {
            var lines = new List<string>();
            var seen = new HashSet<DependencyObject>();
            if (Application.Current?.RootVisual == null)
                lines.Add("(no root visual)");
            else
                DumpTree(Application.Current.RootVisual, 0, seen, lines);
            foreach (FrameworkElement window in PluginHost.OpenWindows.ToList())
            {
                lines.Add("window " + Header(window));
                DumpTree(window, 1, seen, lines);
            }
            // Runs of identical lines (leaves such as the stars of a star field) are shown once with a count.
            var sb = new StringBuilder();
            for (int i = 0; i < lines.Count;)
            {
                int n = 1;
                while (i + n < lines.Count && lines[i + n] == lines[i])
                    n++;
                sb.Append(lines[i]).Append(n > 1 ? " (x" + n + ")" : "").Append('\n');
                i += n;
            }
            return sb.ToString().TrimEnd('\n');
        }

        static void DumpTree(DependencyObject root, int depth, HashSet<DependencyObject> seen, List<string> lines)
        {
            foreach (var item in Visible(root, depth, seen))
            {
                string indent = new string(' ', 2 * item.Value);
                lines.Add(indent + Describe(item.Key));
                // A validation summary shows its error messages.
                if (item.Key is ValidationSummary summary)
                    foreach (ValidationSummaryItem error in summary.Errors)
                        lines.Add(indent + "  - " + Quote(error.Message ?? ""));
            }
        }

        static string TypeName(Type type)
        {
            // The runtime's own types by their short names, the package's (and C1's) in full.
            return type.Assembly == typeof(UIElement).Assembly ? type.Name : type.FullName;
        }

        static string Describe(DependencyObject d)
        {
            Type type = d.GetType();
            var sb = new StringBuilder(TypeName(type));
            if (d is FrameworkElement fe && !string.IsNullOrEmpty(fe.Name))
                sb.Append(' ').Append(fe.Name);
            if (Property(d, "Text") is string text)
                sb.Append(' ').Append(Quote(text));
            if (Property(d, "Content") is string content)
                sb.Append(' ').Append(Quote(content));
            if (Property(d, "Password") is string password)
                sb.Append(" password=").Append(password.Length);
            if (FindProperty(type, "SelectedValue") != null && Property(d, "SelectedValue") is object selected)
                sb.Append(" selected=").Append(Quote(Convert.ToString(selected, System.Globalization.CultureInfo.InvariantCulture)));
            if (Property(d, "IsChecked") is bool isChecked && isChecked)
                sb.Append(" checked");
            if (Property(d, "IsEnabled") is bool enabled && !enabled)
                sb.Append(" disabled");
            return sb.ToString();
        }

        // ---- Helpers ----

        static PropertyInfo FindProperty(Type type, string name)
        {
            // The most derived declaration wins (members hidden with `new` are skipped).
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p != null && p.CanRead && p.GetIndexParameters().Length == 0)
                    return p;
            }
            return null;
        }

        static object Property(object o, string name)
        {
            PropertyInfo p = o == null ? null : FindProperty(o.GetType(), name);
            if (p == null)
                return null;
            try
            {
                return p.GetValue(o);
            }
            catch (TargetInvocationException)
            {
                return null;
            }
        }

        static string Quote(string s)
        {
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
        }

        static string Unquote(string s)
        {
            s = s.Trim();
            if (s.Length >= 2 && s.StartsWith("\"") && s.EndsWith("\""))
                s = s.Substring(1, s.Length - 2);
            return s.Replace("\\\"", "\"");
        }

        /// <summary>Takes the first space-separated word off line; the rest (trimmed if trimRest) stays in line.</summary>
        static string NextWord(ref string line, bool trimRest = true)
        {
            int space = line.IndexOf(' ');
            string word = space < 0 ? line : line.Substring(0, space);
            line = space < 0 ? "" : line.Substring(space + 1);
            if (trimRest)
                line = line.Trim();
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
            if (_disposed)
                return;
            _disposed = true;
            PluginHost.BrowserCall -= OnBrowserCall;
            PluginHost.Exited -= OnExited;
            PluginHost.Reset();
        }
    }
}
