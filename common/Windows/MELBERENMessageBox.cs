// The product's message box: its Show overloads, each over the C1MessageBox.Show of the same shape.
using System;
using System.Windows;
using C1.Silverlight;

namespace IxtaVel.Common
{
    public static class MELBERENMessageBox
    {
        /// <summary>An OK box with a caption.</summary>
        public static void Show(string message, string caption)
        {
            C1MessageBox.Show(message, caption);
        }

        /// <summary>The buttons asked for; the one clicked is passed to callback.</summary>
        public static void Show(string message, string caption, C1MessageBoxButton button, Action<MessageBoxResult> callback)
        {
            C1MessageBox.Show(message, caption, button, callback);
        }

        /// <summary>The buttons and icon asked for; the button clicked is passed to callback.</summary>
        public static void Show(string message, string caption, C1MessageBoxButton button, C1MessageBoxIcon icon, Action<MessageBoxResult> callback)
        {
            C1MessageBox.Show(message, caption, button, icon, callback);
        }
    }
}
