/*
 * Drives a forgot-password window: it checks the entered group ID, user ID, e-mail, secret answer
 * and delivery options, then hands the request to one UserSettings object and reacts to the events
 * it raises. The constructor wires the UserSettings events and asks for the cipher type, and that
 * answer builds the reset option radio buttons. A submit validates, sets SendMode, and starts
 * cipher validation. The cipher event then either shows the response message or starts the
 * password reset, and the reset event may chain an account unlock or a cipher reset. Each step
 * reads its outcome from the shared ResponseMsg, and only an empty one lets the flow go on.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SLDataContracts;
using IxtaVel.Common;
using C1.Silverlight;
using System.Text.RegularExpressions;


namespace IxtaVel
{
    public partial class ForgotPwd : C1.Silverlight.C1Window
    {
        /// <summary>
        /// This single instance is also the DataContext, so bound values such as SecretAnswer are
        /// read from the same object that every request here goes through.
        /// </summary>
        UserSettings objUserSettings;
        /// <summary>
        /// Holds the ResponseMsg text received with the cipher-type event; FillResetOptions offers
        /// the 2FA reset option only when it equals "3".
        /// </summary>
        String _cipherType;
        public String CipherType
        {
            get { return _cipherType; } set { _cipherType = value; }
        }
        
        public ForgotPwd()
        {
            InitializeComponent();
            objUserSettings = new UserSettings();
            this.DataContext = objUserSettings;
            // Handlers are attached before the GetECipherType call below, so the event that call
            // leads to finds a handler.
            objUserSettings.evtSecretQuestionsLoaded += new UserSettings.SecretQuestionsLoaded(objUserSettings_evtSecretQuestionsLoaded);
            objUserSettings.evtRequestSent += new UserSettings.RequestSent(objUserSettings_evtRequestSent);
            objUserSettings.evtValidateCipher += new UserSettings.ValidateCipher(objUserSettings_evtValidateCipher);
           objUserSettings.evtGetCipherType += new UserSettings.GetCipherType(objUserSettings_evtGetCipherType);
            objUserSettings.evtResetPwd += new UserSettings.ResetPwd(objUserSettings_evtResetPwd);
            objUserSettings.evtUnlockAcc += new UserSettings.UnlockAcc(objUserSettings_evtUnlockAcc);
            objUserSettings.evtRegenCipher += new UserSettings.RegenCipher(objUserSettings_evtRegenCipher);
            // The reset options stay empty until the cipher-type event is handled, because
            // FillResetOptions runs from that handler rather than here.
            objUserSettings.GetECipherType();
        }

       
        
        /// <summary>
        /// Second step of a submit: a non-empty ResponseMsg from cipher validation is shown and
        /// ends the flow, while an empty one moves on to the password reset, whose result comes
        /// back through objUserSettings_evtResetPwd.
        /// </summary>
        void objUserSettings_evtValidateCipher()
        {
            if (objUserSettings.ResponseMsg != string.Empty)
                lblResponseMsg.Content = objUserSettings.ResponseMsg;
            else
            {
                
                objUserSettings.ResetPasswordForUser();
            }

         }
        void objUserSettings_evtResetPwd()
        {
            // The unlock and 2FA buttons are looked up only when second-level authentication is
            // ON; otherwise both stay null and neither follow-up call below can run.
            RadioButton rdbtnUnlockAcc = null;
            RadioButton r2faPwdRdBtn = null;
            if (ConfigManager.CONST_SECONDLEVEL_AUTH_STATUS == "ON")
            {
                rdbtnUnlockAcc = stkResetOpts.Children.GetElementByName("UA") as RadioButton;
                r2faPwdRdBtn = stkResetOpts.Children.GetElementByName("R2FA") as RadioButton;
            }
            if (objUserSettings.ResponseMsg != string.Empty)
            {
                lblResponseMsg.Content = objUserSettings.ResponseMsg;
                // An unlock follows only when Unlock Account is selected and the reply is exactly
                // the message stored under key 11008; any other message is just shown.
                if (rdbtnUnlockAcc != null && rdbtnUnlockAcc.IsChecked == true && objUserSettings.ResponseMsg == ConfigManager.dMsgMaster["11008"])
                {
                    objUserSettings.UnlockAccount();
                }
            }
            else
            {
                // With no message, a selected Reset 2FA Password option goes on to the cipher
                // reset, whose reply is shown by objUserSettings_evtRegenCipher.
                if (r2faPwdRdBtn != null && r2faPwdRdBtn.IsChecked == true)
                {
                    objUserSettings.ResetCipher();
                }
            }
        }

        /// <summary>
        /// Last step after UnlockAccount: the reply is shown and the window stays open.
        /// </summary>
        void objUserSettings_evtUnlockAcc()
        {
            lblResponseMsg.Content = objUserSettings.ResponseMsg;
        }
        void objUserSettings_evtRegenCipher()
        {
            lblResponseMsg.Content = objUserSettings.ResponseMsg;
        }
          
       void objUserSettings_evtGetCipherType()
        {
            // CipherType is stored before FillResetOptions runs, because that method reads it to
            // decide on the 2FA option.
            CipherType = objUserSettings.ResponseMsg;
            FillResetOptions();
        }

        void objUserSettings_evtSecretQuestionsLoaded()
        {
            // Items come from the TBData source and show their sSecretQuestion text; selecting
            // index 0 matches the code "1" that cmbSecretQuestions_SelectedIndexChanged uses for
            // that position.
            cmbSecretQuestions.ItemsSource = objUserSettings.BindableDataSources["TBData"];
            cmbSecretQuestions.DisplayMemberPath = "sSecretQuestion";
            cmbSecretQuestions.SelectedValuePath = "nSecretQuestCode";
            cmbSecretQuestions.SelectedIndex = 0;
        }

        void objUserSettings_evtRequestSent()
        {
            try
            {
                // The success box appears only when the trimmed reply is empty and ResponseStatus
                // is true, and the label then shows the stored success text; otherwise the label
                // shows the reply itself.
                string sMsg = objUserSettings.ResponseMsg.Trim();
                if (sMsg == string.Empty && objUserSettings.ResponseStatus)
                {
                    sMsg = ConfigManager.dMsgMaster["NNSL172"];
                    MELBERENMessageBox.Show(sMsg, ConfigManager.dMsgMaster["NNSL181"], C1MessageBoxButton.OK, HandleForgetPasswordAlert);
                }
                lblResponseMsg.Content = sMsg;
                
            }
            catch(Exception ex)
            {
                LogManager.WriteErrorLog("ForgotPwd.xaml.cs", "objUserSettings_evtRequestSent", ex);

            }
        }


        /// <summary>
        /// Callback for the success box: only OK closes the window, and any other result leaves it
        /// open.
        /// </summary>
        private void HandleForgetPasswordAlert(MessageBoxResult msgResult)
        {
            if (msgResult == MessageBoxResult.OK)
                this.Close();
        }
        private void FillSecretQuestions()
        {
            try
            {
                // Only requests the question list; the items are bound when
                // objUserSettings_evtSecretQuestionsLoaded runs.
                objUserSettings.FillSecretQuestions();
            }
            catch(Exception ex)
            {
                LogManager.WriteErrorLog("ForgotPwd.xaml.cs", "FillSecretQuestions", ex);

            }
        }

        private void btnSubmit_Click(object sender, RoutedEventArgs e)
        {
            
            try
            {
                // ValidateRequest clears and refills vsSummary, so its error count alone decides
                // whether the request is sent. If validation throws part way, its own catch logs
                // the exception, and the errors added up to that point decide.
                ValidateRequest();
                if (vsSummary.Errors.Count == 0)
                {
                    vsSummary.Visibility = Visibility.Collapsed;
                    
                    SendForgotPasswordRequest();

                }
                else
                {

                    vsSummary.Visibility = Visibility.Visible;
                    
                }

            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("ForgotPwd.xaml.cs", "btnSubmit_Click", ex);
            }
        }

        private void ValidateRequest()
        {
            try
            {
                // Clearing first stops errors from an earlier submit from blocking this one. Each
                // check adds its own item, so one submit can report several errors.
                vsSummary.Errors.Clear();
                ValidationSummaryItem vsi;
                // The group ID is required only while XPLAZA_ACTIVE_STATUS is ON, in line with
                // C1Window_Loaded, which hides the field when the status is OFF.
                if (ConfigManager.XPLAZA_ACTIVE_STATUS == "ON")
                {
                    vsi = new ValidationSummaryItem();
                    if (txtGroupID.Text.Trim().Length == 0)
                    {
                        vsi.Message = ConfigManager.dMsgMaster["NNSL18"];
                        vsSummary.Errors.Add(vsi);
                    }
                }
                // Trim is applied before every length check, so a user ID made only of spaces
                // counts as empty.
                if (txtUserId.Text.Trim().Length == 0)
                {
                    vsi = new ValidationSummaryItem();
                    vsi.Message = ConfigManager.dMsgMaster["NNSL3"];
                    vsSummary.Errors.Add(vsi);
                }
                else if (txtUserId.Text.Trim().Length > 0)
                {
                    // More than 10 characters is rejected here. The regex below is anchored, so
                    // only letters and digits pass it.
                    if (txtUserId.Text.Trim().Length > 10)
                    {
                        vsi = new ValidationSummaryItem();
                        vsi.Message = ConfigManager.dMsgMaster["NNSL4"];
                        vsSummary.Errors.Add(vsi);
                    }
                    else
                    {
                        vsi = new ValidationSummaryItem();
                        Regex reUserId = new Regex("^[a-zA-Z0-9]{1,10}$");
                        if (!reUserId.IsMatch(txtUserId.Text.Trim()))
                        {
                            vsi.Message = ConfigManager.dMsgMaster["NNSL5"];
                            vsSummary.Errors.Add(vsi);
                        }
                    }
                }
                if (txtEmail.Text.Trim().Length == 0)
                {
                    vsi = new ValidationSummaryItem();
                    vsi.Message = ConfigManager.dMsgMaster["NNSL174"];
                    vsSummary.Errors.Add(vsi);
                }
                else
                {
                    vsi = new ValidationSummaryItem();
                    Regex reEmail = new Regex("^([0-9a-zA-Z]([-.\\w]*[0-9a-zA-Z])*@([0-9a-zA-Z][-\\w]*[0-9a-zA-Z]\\.)+[a-zA-Z]{2,9})$");
                    if (!reEmail.IsMatch(txtEmail.Text.Trim()))
                    {
                        vsi.Message = ConfigManager.dMsgMaster["WAMF24"];
                        vsSummary.Errors.Add(vsi);
                    }

                }
                if (ConfigManager.SECRET_QUEANS_STATUS == "ON")
                {
                    // SecretAnswer is read from the bound UserSettings, not from a text box, and
                    // it is required only when secret questions are ON.
                    if (objUserSettings.SecretAnswer.Length == 0)
                    {
                        vsi = new ValidationSummaryItem();
                        vsi.Message = ConfigManager.dMsgMaster["NNSL170"];
                        vsSummary.Errors.Add(vsi);
                    }

                }
                if (ConfigManager.CONST_SECONDLEVEL_AUTH_STATUS == "ON")
                {
                    // Children[0] is the Reset Password button, which FillResetOptions always adds
                    // first. While it is selected, at least one of the two delivery boxes must be
                    // ticked.
                    RadioButton rb1 = stkResetOpts.Children[0] as RadioButton;
                    if (rb1 != null && rb1.IsChecked == true)
                    {
                        if (!(bool)chkPwdOptn.IsChecked && !(bool)chkPTNOptn.IsChecked)
                        {
                            vsi = new ValidationSummaryItem();
                            vsi.Message = ConfigManager.dMsgMaster["NNSL171"];
                            vsSummary.Errors.Add(vsi);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                LogManager.WriteErrorLog("ForgotPwd.xaml.cs", "ValidateRequest", ex);
            }
        }



        private void cmbSecretQuestions_SelectedIndexChanged(object sender, C1.Silverlight.PropertyChangedEventArgs<int> e)
        {

            try
            {
                // The code sent is the list position plus one: index 2 gives "3", index 1 gives
                // "2", and index 0 or -1 (no selection) both give "1". It follows list order, not
                // the nSecretQuestCode value.
                if (cmbSecretQuestions.SelectedIndex > 0)
                    objUserSettings.SecretQuestionCode = Convert.ToString((cmbSecretQuestions.SelectedIndex) + 1);
                else
                    objUserSettings.SecretQuestionCode = "1";
            }
            catch(Exception ex)
            {
                LogManager.WriteErrorLog("ForgotPwd.xaml.cs", "cmbSecretQuestions_SelectedIndexChanged", ex);

            }

        }     

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Resets the form without closing it. Checking the first button raises
                // rdbtn_Checked when another option was selected, which restores the
                // delivery-option row, and the later Focus call leaves the cursor in the user ID
                // box.
                RadioButton rdbtnResendreqPwd = stkResetOpts.Children[0] as RadioButton;
                rdbtnResendreqPwd.IsChecked = true;
                lblResponseMsg.Content = string.Empty;
                
                cmbSecretQuestions.SelectedIndex = 0;
                vsSummary.Errors.Clear();
                chkPTNOptn.IsChecked = false;
                chkPwdOptn.IsChecked = false;
                objUserSettings.ClearForgotPwdDetails();
                txtUserId.Focus();
            }
            catch(Exception ex)
            {
                LogManager.WriteErrorLog("ForgotPwd.xaml.cs", "btnCancel_Click", ex);

            }
        }
         
        
         private void C1Window_Loaded(object sender, RoutedEventArgs e)
        {
             

             lblResponseMsg.Content = String.Empty;
            try
            {
                // Only an exact "OFF" hides the group ID field; any other value keeps it visible
                // and puts focus there.
                if (ConfigManager.XPLAZA_ACTIVE_STATUS == "OFF")
                {
                    lblGroupId.Visibility = Visibility.Collapsed;
                    txtGroupID.Visibility = Visibility.Collapsed;
                    txtUserId.Focus();
                }
                else
                {
                    txtGroupID.Focus();
                }

                if (ConfigManager.SECRET_QUEANS_STATUS == "ON")
                {
                    // Auto height shows the secret question and answer rows and zero pixel height
                    // hides them, and the question list is requested only when they are shown.
                    rowSecretQ.Height = new GridLength(1, GridUnitType.Auto);
                    rowSecretA.Height = new GridLength(1, GridUnitType.Auto);
                    FillSecretQuestions();
                }
                else
                {
                    rowSecretQ.Height = new GridLength(0, GridUnitType.Pixel);
                    rowSecretA.Height = new GridLength(0, GridUnitType.Pixel);
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("ForgotPwd.xaml.cs", "C1Window_Loaded", ex);
            }
        }
         private void FillResetOptions()
        {
            // Reset Password is always added, first and checked. The names RP, UA and R2FA are
            // what the other methods look up with GetElementByName, and the shared GroupName keeps
            // only one option selected.
            RadioButton rdbtn = new RadioButton();
            rdbtn.Name = "RP";
            rdbtn.Content = "Reset Password";
            rdbtn.GroupName = "rdbtnOpt";
            rdbtn.Foreground = Application.Current.Resources["Combobox_fore"] as Brush;
            rdbtn.IsChecked = true;
            stkResetOpts.Children.Add(rdbtn);
            // Checked is attached after IsChecked is set, so the initial check does not call
            // rdbtn_Checked; the SetSendModeVisibility call at the end covers that case instead.
            rdbtn.Checked += new RoutedEventHandler(rdbtn_Checked);
            if (ConfigManager.UNLOCK_ACCOUNT == "ON")
            {
                rdbtn = new RadioButton();
                rdbtn.Foreground = Application.Current.Resources["Combobox_fore"] as Brush;
                rdbtn.Name = "UA";
                rdbtn.Content = "Unlock Account";
                rdbtn.GroupName = "rdbtnOpt";
                stkResetOpts.Children.Add(rdbtn);
                rdbtn.Checked += new RoutedEventHandler(rdbtn_Checked);
            }
            // The 2FA reset option needs all three switches ON and also CipherType equal to "3".
            if (ConfigManager.RESET_2FA_PASSWORD == "ON" && ConfigManager.ECIPHER_STATUS == "ON" && ConfigManager.ECIPHER_GRIDSTATUS == "ON")
            {
                if (CipherType == "3")
                {
                    rdbtn = new RadioButton();
                    rdbtn.Foreground = Application.Current.Resources["Combobox_fore"] as Brush;
                    rdbtn.Name = "R2FA";
                    rdbtn.Content = "Reset 2FA Password";
                    rdbtn.GroupName = "rdbtnOpt";
                    stkResetOpts.Children.Add(rdbtn);
                    rdbtn.Checked += new RoutedEventHandler(rdbtn_Checked);
                }
            }

            SetSendModeVisibility();
        }

        private void rdbtn_Checked(object sender, RoutedEventArgs e)
        {
            
            // Each option change recomputes the delivery-option row and returns focus to the first
            // visible ID box.
            SetSendModeVisibility();
            if (ConfigManager.XPLAZA_ACTIVE_STATUS == "OFF")
            {
                txtUserId.Focus();
            }
            else
            {
                txtGroupID.Focus();
            }
            
        }

        private void SendForgotPasswordRequest()
        {
                // SendMode is set first so that it is already in place when cipher validation and
                // the steps chained from it run.
                SetSendMode();
                objUserSettings.ValidateCipherForUser();
        }
        private void SetSendMode()
        {
            //Password ==ON and PTN=ON Mode - 2
            //Password ==ON and PTN=OFF Mode - 0
            //Password ==OFF and PTN=ON Mode 1
           //Unlock Acc Mode 9
           //Reset 2FAPassword Mode 99
            if ((bool)chkPwdOptn.IsChecked && (bool)chkPTNOptn.IsChecked)
                objUserSettings.SendMode = 2;
            else if ((bool)chkPTNOptn.IsChecked)
                objUserSettings.SendMode = 1;
            else if ((bool)chkPwdOptn.IsChecked)
                objUserSettings.SendMode = 0;
            // A selected Unlock Account or Reset 2FA option overrides the box result, so both
            // boxes ticked with Unlock Account selected ends as 9, not 2. With neither box ticked
            // and Reset Password selected, SendMode keeps its previous value.
            RadioButton rdbtnCheckStatus = stkResetOpts.Children.GetElementByName("UA") as RadioButton;
            RadioButton r2faPwdRdBtn = stkResetOpts.Children.GetElementByName("R2FA") as RadioButton;
            if (rdbtnCheckStatus != null && rdbtnCheckStatus.IsChecked == true)
            {
                objUserSettings.SendMode = 9;
            }
            else if (r2faPwdRdBtn != null && r2faPwdRdBtn.IsChecked == true)
            {
                objUserSettings.SendMode = 99;
            }
        }

        private void SetSendModeVisibility()
        {
            if (ConfigManager.CONST_SECONDLEVEL_AUTH_STATUS == "ON")
            {
                // The delivery-option row shows only while second-level authentication is ON and
                // Reset Password is selected. Before FillResetOptions has run, the lookup returns
                // null and the row stays at zero height.
                RadioButton rdbtnCheckStatus = stkResetOpts.Children.GetElementByName("RP") as RadioButton;
                if (rdbtnCheckStatus != null && rdbtnCheckStatus.IsChecked == true)
                {
                    rowPwdOpts.Height = new GridLength(1, GridUnitType.Auto);
                }
                else
                {
                    rowPwdOpts.Height = new GridLength(0, GridUnitType.Pixel);
                }
            }
            else
            {
                rowPwdOpts.Height = new GridLength(0, GridUnitType.Pixel);
            }
        }
        
    }
}
