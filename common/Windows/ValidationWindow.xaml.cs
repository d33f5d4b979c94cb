// The login form's validation window: shows the errors of a form's view model in a summary.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using C1.Silverlight;

namespace IxtaVel.Common
{
    public partial class ValidationWindow : C1Window
    {
        private readonly FrameworkElement targetValidation;
        private DispatcherTimer closeTimer;
        private bool isOpen;

        /// <summary>
        /// targetValidation is the element whose DataContext (an INotifyDataErrorInfo) holds the
        /// errors; the window reads them each time it is displayed.
        /// </summary>
        public ValidationWindow(FrameworkElement targetValidation, double winWidth, double winHeight, string winHeader)
        {
            InitializeComponent();
            this.targetValidation = targetValidation;
            this.Width = winWidth;
            this.Height = winHeight;
            this.Header = winHeader;
            this.Closed += ValidationWindow_Closed;
        }

        /// <summary>
        /// Fills the summary with the current errors, places the window against referenceElement
        /// and shows it (modal or not). A window already open is only refreshed. A positive
        /// timerMilliseconds closes it after that time.
        /// </summary>
        public void DisplayValidation(Anchor windowAnchor, FrameworkElement referenceElement, Anchor referenceAnchor, bool isModal, int timerMilliseconds)
        {
            try
            {
                RefreshErrors();
                if (isOpen)
                    return;

                this.Position(windowAnchor, referenceElement, referenceAnchor);
                isOpen = true;
                if (isModal)
                    ShowModal();
                else
                    Show();

                if (timerMilliseconds > 0)
                {
                    StopTimer();
                    closeTimer = new DispatcherTimer();
                    closeTimer.Interval = TimeSpan.FromMilliseconds(timerMilliseconds);
                    closeTimer.Tick += closeTimer_Tick;
                    closeTimer.Start();
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("ValidationWindow.cs", "DisplayValidation", ex);
            }
        }

        /// <summary>
        /// Empties the summary and closes the window if it is open (the form is going away).
        /// </summary>
        public void CleanUp()
        {
            try
            {
                StopTimer();
                vsErrors.Errors.Clear();
                if (isOpen)
                    Close();
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("ValidationWindow.cs", "CleanUp", ex);
            }
        }

        /// <summary>
        /// Form errors (GetErrors(null)) first, then each public property's errors in declaration
        /// order; the same message is listed once.
        /// </summary>
        private void RefreshErrors()
        {
            vsErrors.Errors.Clear();
            INotifyDataErrorInfo source = targetValidation == null ? null : targetValidation.DataContext as INotifyDataErrorInfo;
            if (source == null)
                return;

            List<string> messages = new List<string>();
            AddMessages(messages, source.GetErrors(null));
            foreach (PropertyInfo property in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetIndexParameters().Length == 0)
                    AddMessages(messages, source.GetErrors(property.Name));
            }

            foreach (string message in messages)
            {
                ValidationSummaryItem item = new ValidationSummaryItem();
                item.Message = message;
                vsErrors.Errors.Add(item);
            }
        }

        private static void AddMessages(List<string> messages, IEnumerable errors)
        {
            if (errors == null)
                return;
            foreach (object error in errors)
            {
                string text = error == null ? null : error.ToString();
                if (!string.IsNullOrEmpty(text) && !messages.Contains(text))
                    messages.Add(text);
            }
        }

        private void closeTimer_Tick(object sender, EventArgs e)
        {
            StopTimer();
            if (isOpen)
                Close();
        }

        private void StopTimer()
        {
            if (closeTimer != null)
            {
                closeTimer.Stop();
                closeTimer.Tick -= closeTimer_Tick;
                closeTimer = null;
            }
        }

        private void btnCloseValidation_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ValidationWindow_Closed(object sender, EventArgs e)
        {
            isOpen = false;
            StopTimer();
        }
    }
}
