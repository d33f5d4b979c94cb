/*
 * Attached behavior that turns key presses on an element into actions: Enter clicks the button
 * named by DefaultButtonName, and Escape closes the element when it is a C1Window subclass. Enter
 * focuses the button first and clicks it from the GotFocus handler, with the view, button and
 * invokeProvider fields carrying state between the two steps. IsHandled marks a key as consumed,
 * so KeyDown is flagged handled, and so is KeyUp if the flag is still set.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Interactivity;
using System.Windows.Input;

using C1.Silverlight;

namespace IxtaVel
{
    public class KeyBehavior : Behavior<FrameworkElement>
    {
        FrameworkElement view;
        Button button;
        ButtonAutomationPeer peer;
        IInvokeProvider invokeProvider;
        public string DefaultButtonName { get; set; }

        protected override void OnAttached()
        {
            AssociatedObject.KeyDown += KeyBehaviorKeyDown;
            AssociatedObject.KeyUp += KeyBehaviorKeyUp;
        }

        protected override void OnDetaching()
        {
            if (AssociatedObject != null)
            {
                AssociatedObject.KeyDown -= KeyBehaviorKeyDown;
                AssociatedObject.KeyUp -= KeyBehaviorKeyUp;
            }
        }

        void KeyBehaviorKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    // Enter does nothing unless a non-empty button name is set.
                    if (DefaultButtonName != null && DefaultButtonName != string.Empty)
                        HandleEnterKey(sender);
                    break;
                case Key.Escape:
                    HandleEscapeKey(sender);
                    break;
            }

            // The flag is cleared right after use, so it affects only the current key press.
            if (IsHandled)
            {
                e.Handled = true;
                IsHandled = false;
            }
        }

        void KeyBehaviorKeyUp(object sender, KeyEventArgs e)
        {
            if (IsHandled)
            {
                e.Handled = true;
                IsHandled = false;
            }
        }

        private void HandleEnterKey(object sender)
        {
            view = sender as FrameworkElement;
            if (view != null)
            {
                // FindName searches the sender's name scope; a missing or disabled button leaves
                // the key unhandled.
                button = view.FindName(DefaultButtonName) as Button;
                if (button != null && button.IsEnabled == true)
                {
                    peer = new ButtonAutomationPeer(button);
                    invokeProvider = peer.GetPattern(PatternInterface.Invoke) as IInvokeProvider;
                    if (invokeProvider != null)
                    {
                        // The click runs from GotFocus, so it happens only after the button has
                        // actually taken focus.
                        button.GotFocus += DefaultButtonBehavior_GotFocus;
                        button.Focus();
                        IsHandled = true;
                    }
                }
            }
        }

        void DefaultButtonBehavior_GotFocus(object sender, RoutedEventArgs e)
        {
            if (view != null && button != null && invokeProvider != null)
            {
                invokeProvider.Invoke();
                // Unsubscribing inside the handler limits each Enter press to at most one click.
                button.GotFocus -= DefaultButtonBehavior_GotFocus;
            }

            view = null;
            button = null;
            invokeProvider = null;
        }

        private void HandleEscapeKey(object sender)
        {
            view = sender as FrameworkElement;
            // Matches only when the sender's direct base class is named C1Window, so classes that
            // derive from C1Window further down the chain are ignored.
            if (view != null && view.GetType().BaseType.Name == "C1Window")
            {
                C1Window window = view as C1Window;
                if (window != null)
                {
                    window.Close();
                    ClearElements();
                }
            }
        }

        private void ClearElements()
        {
            view = null;
            button = null;
            invokeProvider = null;
            // Marks the Escape as consumed so that KeyDown sets it handled.
            IsHandled = true;
        }

        bool IsHandled = false;
    }
}
