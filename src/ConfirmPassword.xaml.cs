using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using C1.Silverlight;

namespace IxtaVel
{
    public partial class ConfirmPassword : C1Window
    {
        #region Public events

        /// <summary>
        /// Public delegate event
        /// </summary>
        public delegate void ConfrmPwdHandler(string strConfPwd, bool bResult);

        /// <summary>
        /// ConfrmPwdHandler object
        /// </summary>
        public event ConfrmPwdHandler evCnfPwdClose;
        #endregion

        #region Private Fields

        private string strNewPasword;
        private string strConfirmPasword;
        private bool isVirtualKeyboardVisible;

        #endregion

        #region Constructor
        /// <summary>
        /// ConfirmPassword Constructor
        /// Date         : 2011-12-21
        /// </summary>
        /// <param name="strNewPwd">New Password</param>
        /// <param name="IsVirualKeyBoardVisible">True or false</param>
        public ConfirmPassword(string strNewPwd, bool IsVirualKeyBoardVisible)
        {
            try
            {
                InitializeComponent();
                // Starts with no errors, so the first OK press is checked afresh.
                this.vsChangePwd.Errors.Clear();
                btnVsChangePwd.Visibility = Visibility.Collapsed;
                KeyPad.Visibility = IsVirualKeyBoardVisible ? Visibility.Visible : Visibility.Collapsed;
                isVirtualKeyboardVisible = IsVirualKeyBoardVisible;
                // The new password is shown only for reference; its box is disabled in the layout
                // and this dialog only collects the confirmation.
                this.txtNewPwd.Password = strNewPwd;

            }
            catch (Exception ex)
            {
                Common.LogManager.WriteErrorLog("ConfirmPassword.cs", "ConfirmPassword", ex);
            }	//End of try catch block

        }		//End of Constructor
        #endregion

        #region Public Properties

        /// <summary>
        /// New password
        /// </summary>
        public string NewPassword
        {
            get
            {
                return strNewPasword;
            }
            set
            {
                strNewPasword = value;
            }
        }

        /// <summary>
        /// Confirm password
        /// </summary>
        public string ConfirmPwd
        {
            get
            {
                return strConfirmPasword;
            }
            set
            {
                strConfirmPasword = value;
            }
        }

        #endregion

        #region Private Events

        /// <summary>
        /// OKButton Press event handler
        /// Date         : 2011-12-21
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.vsChangePwd.Errors.Clear();
                ConfirmPwd = txtConfirmPwd.Password;
                // Empty confirmation clears its box and adds the empty-entry message; the Count
                // check keeps a single message at a time.
                if (string.IsNullOrEmpty(txtConfirmPwd.Password))
                {
                    if (this.vsChangePwd.Errors.Count == 0)
                    {
                        txtConfirmPwd.Password = string.Empty;
                        ValidationSummaryItem vsItem = new ValidationSummaryItem();
                        vsItem.Message = Common.ConfigManager.dMsgMaster["NNSL254"];
                        this.vsChangePwd.Errors.Add(vsItem);
                    }
                }
                else if (txtNewPwd.Password != txtConfirmPwd.Password)
                {
                    txtConfirmPwd.Password = string.Empty;

                    if (this.vsChangePwd.Errors.Count == 0)
                    {
                        ValidationSummaryItem vsItem = new ValidationSummaryItem();
                        vsItem.Message = Common.ConfigManager.dMsgMaster["NNSL16"];
                        this.vsChangePwd.Errors.Add(vsItem);
                    }
                }
                
                // DialogResult is set even on a validation error; C1Window_Closing then cancels
                // the close while errors remain.
                DialogResult = MessageBoxResult.OK;
            }
            catch (Exception ex)
            {
                Common.LogManager.WriteErrorLog("ConfirmPassword.cs", "OKButton_Click", ex);
            }	//End of try catch block
        }		//End of OKButton_Click(object sender, RoutedEventArgs e)

        /// <summary>
        /// The Close event handler
        /// Date         : 2011-12-21
        /// </summary>
        private void C1Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // Keeps the window open and shows the summary while OK left errors; only a clean
                // OK or a Cancel raises evCnfPwdClose.
                if (this.vsChangePwd.Errors.Count > 0 && DialogResult == MessageBoxResult.OK)
                {
                    this.GrdVsSummary.Visibility = Visibility.Visible;
                    btnVsChangePwd.Visibility = Visibility.Collapsed;
                    e.Cancel = true;
                }
                else
                {
                    btnVsChangePwd.Visibility = Visibility.Collapsed;
                    // OK reports true with the confirmation text, Cancel reports false; any other
                    // result raises no event.
                    if (DialogResult == MessageBoxResult.OK)
                    {
                        if (evCnfPwdClose != null)
                            evCnfPwdClose(ConfirmPwd, true);
                    }
                    else if (DialogResult == MessageBoxResult.Cancel)
                    {
                        if (evCnfPwdClose != null)
                            evCnfPwdClose(ConfirmPwd, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Common.LogManager.WriteErrorLog("ConfirmPassword.cs", "C1Window_Closing", ex);
            }	//End of try catch block

        } //End of C1Window_Closing(object sender, CancelEventArgs e)

        /// <summary>
        /// CancelButton_Click event handler
        /// Date         : 2011-12-21
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ConfirmPwd = txtConfirmPwd.Password;
                // Errors are cleared first so the closing handler does not cancel this close.
                this.vsChangePwd.Errors.Clear();
                DialogResult = MessageBoxResult.Cancel;
            }
            catch (Exception ex)
            {
                Common.LogManager.WriteErrorLog("ConfirmPassword.cs", "CancelButton_Click", ex);
            }	//End of try catch block
        }		//End of CancelButton_Click(object sender, RoutedEventArgs e)
        #endregion

        #region Events
       
        /// <summary>
        /// Virtual keypad click: appends the pressed key to the confirm password or removes the last character
        /// </summary>
        private void KeyPad_Click(object sender, LoadXapCompletedEventArgs e)
        {
            // A single-character key state is appended; anything longer is treated as backspace. A
            // null state would throw on Length.
            string strKey = e.UserState as string;
            if (strKey.Length == 1)
            {
                // Keeps the keypad within the limit that MaxLength sets for typing.
                if (txtConfirmPwd.Password.Length < txtConfirmPwd.MaxLength)
                    txtConfirmPwd.Password += strKey;
            }
            else if (!string.IsNullOrEmpty(txtConfirmPwd.Password))
            {
                // Drops only the last character; an empty box is left as it is.
                txtConfirmPwd.Password = txtConfirmPwd.Password.Remove(txtConfirmPwd.Password.Length - 1);
            }
        } //End of KeyPad_Click(object sender, LoadXapCompletedEventArgs e)

        /// <summary>
        /// Used to remove validation summary error
        /// </summary>
        private void btnVsChangePwd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clearing the errors lets the next OK or Cancel close the window.
                this.vsChangePwd.Errors.Clear();
                this.GrdVsSummary.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                Common.LogManager.WriteErrorLog("ConfirmPassword.cs", "btnVsChangePwd_Click", ex);
            }
        }

         /// <summary>
        /// It is to check vertual keyboard is visible
        /// </summary>
        private void txtConfirmPwd_KeyDown(object sender, KeyEventArgs e)
        {
            if (isVirtualKeyboardVisible)
            {
                // While the keypad is shown, physical key presses are swallowed so input comes
                // only from the keypad.
                e.Handled = true;
            }
        } //End of txtConfirmPwd_KeyDown(object sender, KeyEventArgs e)
        #endregion
    }	//End of Class ConfirmPassword
}
