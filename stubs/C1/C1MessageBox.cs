// Stands in for ComponentOne's C1.Silverlight.C1MessageBox: a C1Window with a text and one button per answer.
using System;
using System.Windows;
using System.Windows.Controls;

namespace C1.Silverlight
{
    public enum C1MessageBoxButton { OK, OKCancel, YesNo, YesNoCancel }

    public enum C1MessageBoxIcon { None, Information, Question, Warning, Error }

    public class C1MessageBox : C1Window
    {
        /// <summary>
        /// The icon is only kept here: this stub draws no image for it, while ComponentOne's
        /// message box shows the image that matches the chosen icon.
        /// </summary>
        public C1MessageBoxIcon Icon { get; private set; }

        public static void Show(string text) { Show(text, null, C1MessageBoxButton.OK, C1MessageBoxIcon.None, null); }
        public static void Show(string text, string caption) { Show(text, caption, C1MessageBoxButton.OK, C1MessageBoxIcon.None, null); }
        public static void Show(string text, string caption, Action<MessageBoxResult> callback) { Show(text, caption, C1MessageBoxButton.OK, C1MessageBoxIcon.None, callback); }
        public static void Show(string text, string caption, C1MessageBoxButton button) { Show(text, caption, button, C1MessageBoxIcon.None, null); }
        public static void Show(string text, string caption, C1MessageBoxButton button, Action<MessageBoxResult> callback) { Show(text, caption, button, C1MessageBoxIcon.None, callback); }
        public static void Show(string text, string caption, C1MessageBoxButton button, C1MessageBoxIcon icon) { Show(text, caption, button, icon, null); }

        /// <summary>Shows the box; the button clicked closes it and is passed to callback.</summary>
        public static void Show(string text, string caption, C1MessageBoxButton button, C1MessageBoxIcon icon, Action<MessageBoxResult> callback)
        {
            var box = new C1MessageBox { Header = caption, Icon = icon };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (MessageBoxResult result in Answers(button))
            {
                var b = new Button { Name = result.ToString(), Content = result.ToString() };
                b.Click += delegate
                {
                    box.DialogResult = result;
                    if (callback != null) callback(result);
                };
                buttons.Children.Add(b);
            }
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = text });
            panel.Children.Add(buttons);
            box.Content = panel;
            box.ShowModal();
        }

        static MessageBoxResult[] Answers(C1MessageBoxButton button)
        {
            switch (button)
            {
                case C1MessageBoxButton.OKCancel: return new[] { MessageBoxResult.OK, MessageBoxResult.Cancel };
                case C1MessageBoxButton.YesNo: return new[] { MessageBoxResult.Yes, MessageBoxResult.No };
                case C1MessageBoxButton.YesNoCancel: return new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel };
                default: return new[] { MessageBoxResult.OK };
            }
        }
    }
}
