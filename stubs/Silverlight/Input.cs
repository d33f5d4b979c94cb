// Stand-in of the Silverlight runtime: keyboard input, cursors and automation peers
// (System.Windows.Input, System.Windows.Automation.Peers, System.Windows.Automation.Provider).
// Input comes from PluginHost.Click/TypeText/PressKey; key and text events bubble up Parent and stop when Handled.
using System;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace System.Windows.Input
{
    public enum Key
    {
        None = 0, Back = 1, Tab = 2, Enter = 3, Shift = 4, Ctrl = 5, Alt = 6, CapsLock = 7, Escape = 8, Space = 9,
        PageUp = 10, PageDown = 11, End = 12, Home = 13, Left = 14, Up = 15, Right = 16, Down = 17, Insert = 18, Delete = 19,
        D0 = 20, D1, D2, D3, D4, D5, D6, D7, D8, D9,
        A = 30, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 56, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        NumPad0 = 68, NumPad1, NumPad2, NumPad3, NumPad4, NumPad5, NumPad6, NumPad7, NumPad8, NumPad9,
        Multiply = 78, Add, Subtract, Decimal, Divide, Unknown = 255
    }

    public sealed class KeyEventArgs : RoutedEventArgs
    {
        public Key Key { get; internal set; }
        public int PlatformKeyCode { get; internal set; }
        public bool Handled { get; set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public sealed class TextCompositionEventArgs : RoutedEventArgs
    {
        public string Text { get; internal set; }
        public bool Handled { get; set; }
    }

    public delegate void TextCompositionEventHandler(object sender, TextCompositionEventArgs e);

    public sealed class Cursor
    {
        readonly string _name;
        internal Cursor(string name) { _name = name; }
        public override string ToString() => _name;
    }

    public static class Cursors
    {
        public static Cursor Arrow { get; } = new Cursor("Arrow");
        public static Cursor Hand { get; } = new Cursor("Hand");
        public static Cursor Wait { get; } = new Cursor("Wait");
        public static Cursor IBeam { get; } = new Cursor("IBeam");
    }

    public static class FocusManager
    {
        public static object GetFocusedElement() => PluginHost.FocusedElement;
    }

    /// <summary>Routing of input events: a control's On* method, then the element's handlers, up the Parent chain.</summary>
    internal static class InputRouter
    {
        internal static bool RaiseKey(UIElement source, Key key, bool down)
        {
            var e = new KeyEventArgs { Key = key, PlatformKeyCode = (int)key, OriginalSource = source };
            foreach (UIElement u in source.Route())
            {
                (u as Control)?.CallOnKey(e, down);
                if (!e.Handled) u.RaiseKey(e, down);
                if (e.Handled) break;
            }
            return e.Handled;
        }

        internal static bool RaiseTextInputStart(UIElement source, string text)
        {
            var e = new TextCompositionEventArgs { Text = text, OriginalSource = source };
            foreach (UIElement u in source.Route())
            {
                (u as Control)?.CallOnTextInputStart(e);
                if (!e.Handled) u.RaiseTextInputStart(e);
                if (e.Handled) break;
            }
            return e.Handled;
        }

        internal static void RaiseFocus(UIElement source, bool got)
        {
            var e = new RoutedEventArgs { OriginalSource = source };
            (source as Control)?.CallOnFocus(e, got);
            foreach (UIElement u in source.Route()) u.RaiseFocus(e, got);
        }

        internal static Key KeyOf(char ch)
        {
            char c = char.ToUpperInvariant(ch);
            if (c >= 'A' && c <= 'Z') return Key.A + (c - 'A');
            if (c >= '0' && c <= '9') return Key.D0 + (c - '0');
            return c == ' ' ? Key.Space : c == '\n' ? Key.Enter : Key.Unknown;
        }
    }
}

namespace System.Windows.Automation.Peers
{
    public enum PatternInterface { Invoke = 0, Selection, Value, RangeValue, Scroll, ScrollItem, ExpandCollapse, Grid, GridItem, MultipleView, Window, SelectionItem, Dock, Table, TableItem, Toggle, Transform }

    public abstract class AutomationPeer : DependencyObject
    {
        public virtual object GetPattern(PatternInterface patternInterface) => null;
    }

    public class FrameworkElementAutomationPeer : AutomationPeer
    {
        public FrameworkElementAutomationPeer(FrameworkElement owner) { Owner = owner ?? throw new ArgumentNullException(nameof(owner)); }
        public UIElement Owner { get; }
    }

    public abstract class ButtonBaseAutomationPeer : FrameworkElementAutomationPeer
    {
        protected ButtonBaseAutomationPeer(ButtonBase owner) : base(owner) { }
    }

    /// <summary>Its Invoke pattern presses the button (raises Click) when it is enabled.</summary>
    public class ButtonAutomationPeer : ButtonBaseAutomationPeer, IInvokeProvider
    {
        public ButtonAutomationPeer(Button owner) : base(owner) { }
        public override object GetPattern(PatternInterface patternInterface) => patternInterface == PatternInterface.Invoke ? this : null;
        void IInvokeProvider.Invoke()
        {
            var b = (Button)Owner;
            if (!b.IsEnabledInTree) throw new InvalidOperationException("The button is not enabled.");
            b.PerformClick();
        }
    }
}

namespace System.Windows.Automation.Provider
{
    public interface IInvokeProvider { void Invoke(); }
}
