// Stand-in of the Silverlight runtime: keyboard input, cursors and automation peers
// (System.Windows.Input, System.Windows.Automation.Peers, System.Windows.Automation.Provider).
// Input comes from PluginHost.Click/TypeText/PressKey; key and text events bubble up Parent and stop when Handled.
using System;
using System.Windows.Automation.Provider;
using System.Windows.Controls;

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
        public bool Handled { get; set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public sealed class TextCompositionEventArgs : RoutedEventArgs { }

    public delegate void TextCompositionEventHandler(object sender, TextCompositionEventArgs e);

    public sealed class Cursor { internal Cursor() { } }

    public static class Cursors
    {
        public static Cursor Hand { get; } = new Cursor();
    }

    internal static class InputRouter
    {
        /// <summary>Raises the event on the source and up the Parent chain until a key event is handled; true when handled.</summary>
        static bool Bubble(UIElement source, RoutedEventArgs e, Action<UIElement> raise)
        {
            e.OriginalSource = source;
            foreach (UIElement u in source.Route())
            {
                raise(u);
                if ((e as KeyEventArgs)?.Handled == true) return true;
            }
            return false;
        }

        internal static bool RaiseKey(UIElement source, Key key, bool down)
        {
            var e = new KeyEventArgs { Key = key };
            return Bubble(source, e, u => u.RaiseKey(e, down));
        }

        internal static void RaiseTextInputStart(UIElement source)
        {
            var e = new TextCompositionEventArgs();
            Bubble(source, e, u => u.RaiseTextInputStart(e));
        }

        internal static void RaiseFocus(UIElement source, bool got)
        {
            var e = new RoutedEventArgs();
            Bubble(source, e, u => u.RaiseFocus(e, got));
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
    public enum PatternInterface { Invoke = 0 }

    /// <summary>Its Invoke pattern presses the button (raises Click) when it is enabled.</summary>
    public class ButtonAutomationPeer : IInvokeProvider
    {
        readonly Button _owner;
        public ButtonAutomationPeer(Button owner) { _owner = owner; }
        /// <summary>
        /// Returns the peer for every pattern asked, unlike Silverlight, whose button peer returns
        /// itself only for Invoke.
        /// </summary>
        public object GetPattern(PatternInterface patternInterface) => this;

        void IInvokeProvider.Invoke()
        {
            if (!_owner.IsEnabledInTree) throw new InvalidOperationException("The button is not enabled.");
            _owner.OnClick();
        }
    }
}

namespace System.Windows.Automation.Provider
{
    public interface IInvokeProvider { void Invoke(); }
}
