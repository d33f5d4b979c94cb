// Stands in for ComponentOne's C1.Silverlight.C1Window (a floating window) and its Anchor / CancelEventArgs types.
using System;
using System.Windows;
using System.Windows.Controls;

namespace C1.Silverlight
{
    public enum Anchor { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

    public class CancelEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public delegate void CancelEventHandler(object sender, CancelEventArgs e);

    public class C1Window : ContentControl
    {
        MessageBoxResult _dialogResult;

        public object Header { get; set; }

        /// <summary>Set when the window is shown with ShowModal (no input blocking here).</summary>
        public bool IsModal { get; private set; }

        // Placement asked by Position; there is no layout, so it is only remembered.
        public Anchor WindowAnchor { get; private set; }
        public FrameworkElement ReferenceElement { get; private set; }
        public Anchor ReferenceAnchor { get; private set; }

        public event CancelEventHandler Closing;
        public event EventHandler Closed;

        /// <summary>Setting it closes the window (Closing may cancel that; the value stays).</summary>
        public MessageBoxResult DialogResult
        {
            get { return _dialogResult; }
            set { _dialogResult = value; Close(); }
        }

        bool IsOpen { get { return PluginHost.OpenWindows.Contains(this); } }

        public void Position(Anchor windowAnchor, FrameworkElement reference, Anchor referenceAnchor)
        {
            WindowAnchor = windowAnchor;
            ReferenceElement = reference;
            ReferenceAnchor = referenceAnchor;
        }

        public void Show()
        {
            if (!IsOpen) PluginHost.ShowWindow(this);
        }

        public void ShowModal()
        {
            IsModal = true;
            Show();
        }

        public void Close()
        {
            if (!IsOpen) return;
            var e = new CancelEventArgs();
            if (Closing != null) Closing(this, e);
            if (e.Cancel) return;
            PluginHost.CloseWindow(this);
            if (Closed != null) Closed(this, EventArgs.Empty);
        }
    }
}
