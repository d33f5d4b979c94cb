// Stand-in of the Silverlight runtime: the bridge between the plug-in and the program hosting it
// (stand-in only: what the browser and the plug-in would provide). Used by the host program and the tests.
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace System.Windows
{
    public static class PluginHost
    {
        static readonly List<FrameworkElement> _windows = new List<FrameworkElement>();

        /// <summary>Address of the started package (Application.Current.Host.Source).</summary>
        public static Uri Source { get; set; }
        public static bool IsRunningOutOfBrowser { get; set; }
        /// <summary>The page's query string (HtmlPage.Document.QueryString).</summary>
        public static IDictionary<string, string> QueryString { get; set; } = new Dictionary<string, string>();
        /// <summary>Bytes of the package that was started (compared by CheckAndDownloadUpdateAsync).</summary>
        public static byte[] StartedXap { get; set; }
        /// <summary>Size of the plug-in's window.</summary>
        public static double WindowWidth = 1280, WindowHeight = 1024;
        /// <summary>The user answers No to the plug-in's quota question (only a test sets it; Yes otherwise).</summary>
        public static bool DeclinesQuota { get; set; }

        /// <summary>Calls to the page's script, to the browser and the plug-in's questions, as text (see Browser.cs, Storage.cs).</summary>
        public static event Action<string> BrowserCall;
        internal static void RaiseBrowserCall(string text) => BrowserCall?.Invoke(text);

        public static event Action Exited;
        public static bool HasExited { get; private set; }
        internal static void RaiseExited() { HasExited = true; Exited?.Invoke(); }

        /// <summary>Starts the one UI thread (once) and returns its dispatcher.</summary>
        public static Dispatcher StartUiThread() { Dispatcher.Ui.Start(); return Dispatcher.Ui; }

        /// <summary>Runs <paramref name="a"/> on the UI thread and waits; its exception is rethrown here.</summary>
        public static void Invoke(Action a)
        {
            if (Dispatcher.Ui.CheckAccess()) { a(); return; }
            StartUiThread();
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim(false))
            {
                Dispatcher.Ui.Enqueue(() =>
                {
                    try { a(); }
                    catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
                    finally { done.Set(); }
                }, true);
                done.Wait();
            }
            error?.Throw();
        }

        public static T Invoke<T>(Func<T> f)
        {
            T result = default(T);
            Invoke(() => { result = f(); });
            return result;
        }

        /// <summary>True once nothing counted is queued, running or outstanding on the UI thread; false on timeout.</summary>
        public static bool WaitIdle(TimeSpan timeout) => !Dispatcher.Ui.IsRunning || Dispatcher.Ui.WaitIdle(timeout);

        /// <summary>On the UI thread: raises the application's Startup (its exceptions go to UnhandledException).</summary>
        public static void Start(Application app) => Invoke(() =>
        {
            try { app.RaiseStartup(); }
            catch (Exception ex) { Dispatcher.ReportUnhandled(ex); }
        });

        /// <summary>Windows shown over the root visual (C1Window adds itself through ShowWindow).</summary>
        public static IList<FrameworkElement> OpenWindows => _windows;

        public static void ShowWindow(FrameworkElement window)
        {
            if (_windows.Contains(window)) return;
            _windows.Add(window);
            Tree.GoLive(window);
        }

        public static void CloseWindow(FrameworkElement window)
        {
            if (_windows.Remove(window)) Tree.GoDead(window);
        }

        /// <summary>Forgets the application, windows, focus, settings cache, timers, package parts and the exit flag.</summary>
        public static void Reset()
        {
            Application.Current = null;
            _windows.Clear();
            FocusedElement = null;
            IsolatedStorageSettings.DropCache();
            HasExited = false;
            DeclinesQuota = false;
            DispatcherTimer.StopAll();
            Deployment.Current.Parts.Clear();
            Deployment.Current.ExternalParts.Clear();
            AssemblyPart.Parts = new AssemblyPart.PartContext();
            System.Windows.Markup.XamlBuilder.Types.Clear();
        }

        public static UIElement FocusedElement { get; internal set; }

        /// <summary>LostFocus on the old element (a TextBox first pushes its Text binding), then GotFocus.</summary>
        internal static void MoveFocus(Control target)
        {
            UIElement old = FocusedElement;
            if (old == target) return;
            FocusedElement = target;
            (old as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            if (old != null) InputRouter.RaiseFocus(old, false);
            if (FocusedElement == target) InputRouter.RaiseFocus(target, true);
        }

        static bool OnUi(Action a)
        {
            if (!Dispatcher.Ui.IsRunning || Dispatcher.Ui.CheckAccess()) return false;
            Invoke(a);
            return true;
        }

        /// <summary>A mouse click: focuses the element (when it takes focus), toggles toggle buttons, raises Click.</summary>
        public static void Click(UIElement e)
        {
            if (OnUi(() => Click(e))) return;
            if (e is Control c && !c.IsEnabledInTree) return;
            (e as Control)?.Focus();
            (e as ButtonBase)?.OnClick();
        }

        /// <summary>Focus, then per character: KeyDown, text input unless the key was handled (TextBox/PasswordBox take it), KeyUp.</summary>
        public static void TypeText(UIElement e, string text)
        {
            if (OnUi(() => TypeText(e, text))) return;
            (e as Control)?.Focus();
            foreach (char ch in text ?? "")
            {
                Key key = InputRouter.KeyOf(ch);
                if (!InputRouter.RaiseKey(e, key, true))
                {
                    InputRouter.RaiseTextInputStart(e);
                    Edit(e, s => s + ch);
                }
                InputRouter.RaiseKey(e, key, false);
            }
        }

        /// <summary>KeyDown then KeyUp bubbling from <paramref name="e"/> (null: the focused element).
        /// When not handled, Back deletes in a text box and Enter/Space press a button.</summary>
        public static void PressKey(UIElement e, Key key)
        {
            if (OnUi(() => PressKey(e, key))) return;
            UIElement source = e ?? FocusedElement;
            if (source == null) return;
            if (!InputRouter.RaiseKey(source, key, true))
            {
                if (key == Key.Back) Edit(source, s => s.Substring(0, Math.Max(0, s.Length - 1)));
                else if ((key == Key.Enter || key == Key.Space) && source is ButtonBase b && b.IsEnabledInTree) b.OnClick();
            }
            InputRouter.RaiseKey(source, key, false);
        }

        /// <summary>Typing edits the end of a TextBox's Text or a PasswordBox's Password (within its MaxLength).</summary>
        static void Edit(UIElement e, Func<string, string> change)
        {
            DependencyProperty dp = e is TextBox ? TextBox.TextProperty : e is PasswordBox ? PasswordBox.PasswordProperty : null;
            if (dp == null) return;
            string old = (string)e.GetValue(dp), now = change(old);
            if (now != old && (!(e is PasswordBox p) || p.MaxLength <= 0 || now.Length <= p.MaxLength)) e.SetValue(dp, now);
        }

        /// <summary>Children for tree walks: panel children, content, child, the items panel of an ItemsControl.</summary>
        public static IEnumerable<DependencyObject> GetChildren(DependencyObject d) =>
            d is UIElement u ? new List<DependencyObject>(u.LogicalChildren) : new List<DependencyObject>();
    }
}
