// The second-level authentication window: the one-time code box, OK/Cancel and code regeneration.
using System;
using System.Windows;
using System.Windows.Input;
using C1.Silverlight;
using IxtaVel.Common.LanteTorWCF;
using SLDataContracts;

namespace IxtaVel.Common
{
    public partial class SecondLevelAuth : C1Window
    {
        /// <summary>
        /// True when the user's second factor was set up by this login; the prompt then says a
        /// first code has been issued.
        /// </summary>
        public bool isUserCreated;

        private bool isGenerateCipherEnabled;

        public SecondLevelAuth()
        {
            InitializeComponent();
        }

        /// <summary>The code the user typed, without surrounding spaces.</summary>
        public string OTPToken
        {
            get { return (txtOTP.Password ?? string.Empty).Trim(); }
        }

        /// <summary>Shows the button that asks the service for a new code.</summary>
        public bool IsGenerateCipherEnabled
        {
            get { return isGenerateCipherEnabled; }
            set
            {
                isGenerateCipherEnabled = value;
                btnRegenerate.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>Shows a message (a refused code, an empty box) under the code box.</summary>
        public void DisplayValidation(string message)
        {
            txtValidation.Text = message ?? string.Empty;
            txtValidation.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SecondLevelAuth_Loaded(object sender, RoutedEventArgs e)
        {
            if (isUserCreated)
                txtPrompt.Text = "Second level authentication has been set up for you. Enter the one-time code sent to you.";
            txtOTP.Focus();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (OTPToken.Length == 0)
            {
                DisplayValidation("Enter the one-time code.");
                txtOTP.Focus();
                return;
            }
            DialogResult = MessageBoxResult.OK;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = MessageBoxResult.Cancel;
        }

        private void txtOTP_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                btnOK_Click(btnOK, new RoutedEventArgs());
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                btnCancel_Click(btnCancel, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Asks the service to issue a new code to the signed-in user (ResetCipher for User's
        /// group and user ID) and shows its answer; the code box is emptied for the new code.
        /// </summary>
        private void btnRegenerate_Click(object sender, RoutedEventArgs e)
        {
            btnRegenerate.IsEnabled = false;
            txtOTP.Password = string.Empty;
            SLDataSet data = ServiceManager.CreateRequestData("GroupId", User.GroupId, "UserId", User.UserId);
            ServiceManager.Send(ServiceOperations.ResetCipher, data, delegate(SLResponse response, Exception error)
            {
                btnRegenerate.IsEnabled = true;
                if (error != null)
                {
                    LogManager.WriteErrorLog("SecondLevelAuth.cs", "btnRegenerate_Click", error);
                    DisplayValidation(error.Message);
                }
                else
                    DisplayValidation(response.ResponseMsg);
                txtOTP.Focus();
            });
        }
    }
}
