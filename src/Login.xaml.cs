/*
 * Runs the login screen. On construction it reads remembered user, group, proxy, theme and culture
 * values from storage into a ClientLogin object bound as DataContext. If the page query string
 * carries both "uId" and "tkn", it starts a token login straight away. Every path that calls
 * ValidateLogin first subscribes objLogin_evSendLoginRequest, and that handler unsubscribes itself
 * when it runs. A successful response stores or clears the remembered values, then either starts
 * second-level authentication through objAuth or calls LoginUser. LoginUser checks storage size,
 * makes sure the InfoLog template is in storage, and then loads the product XAP and navigates to
 * MainPage. Theme and culture choices reload resources and restyle child controls, and the virtual
 * keypad types into whichever password box last had focus.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using IxtaVel.Common;
using IxtaVel.Common.LanteTorWCF;
using C1.Silverlight;
using SLDataContracts;
using System.Windows.Browser;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.IO;
using System.Xml.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Reflection;

namespace IxtaVel
{
    public partial class Login : UserControl
    {
        /// <summary>
        /// Popup for login errors, anchored to LayoutRoot and shown over btnLogin when the response
        /// has errors; it is closed after a successful response and cleaned up in Login_Unloaded.
        /// </summary>
        ValidationWindow vwLogin;
        /// <summary>
        /// Created only when ISOLATEDSTORAGEFLAG is "ON", so it stays null otherwise; LoginUser
        /// reads it only under that same condition.
        /// </summary>
        StorageWindow vwStorageWindow;
        /// <summary>
        /// Checks whether the InfoLog XML is already in storage and saves a downloaded copy; used
        /// before every navigation to MainPage.
        /// </summary>
        InfoLogManager objInfoLog;

        /// <summary>
        /// NavigateInXAP sets these, and the download-complete handlers read them, because those
        /// handlers get no application or form name from their event.
        /// </summary>
        string _applicationName = string.Empty;
        string _FormName = string.Empty;

        //To type password even when keypad is on
        PasswordBox focussedPasswordBox;
        /// <summary>
        /// Backing list for the introduction panel; it stays null until the setter runs, which
        /// ManageReadingPane uses to wait for both lists.
        /// </summary>
        List<IntroductionTextBoxObject> _IntroductionScreenItemsSource;

        /// <summary>
        /// Setting the list also binds it to introductionControl and rechecks whether the reading
        /// area should be collapsed.
        /// </summary>
        public List<IntroductionTextBoxObject> IntroductionScreenItemsSource
        {
            get
            {
                return _IntroductionScreenItemsSource;
            }
            set
            {
                _IntroductionScreenItemsSource = value;
                introductionControl.ItemsSource = value;
                ManageReadingPane();
            }
        }

        /// <summary>
        /// Backing list for the member id panel; like the introduction list, it is null until first
        /// set.
        /// </summary>
        List<MembershipDetails> _MemberDetailsItemsSource;

        /// <summary>
        /// Setting the list binds it to itemsControlMemberIds and rechecks the reading area, so
        /// either list may be set first.
        /// </summary>
        public List<MembershipDetails> MemberDetailsItemsSource
        {
            get
            {
                return _MemberDetailsItemsSource;
            }
            set
            {
                _MemberDetailsItemsSource = value;
                itemsControlMemberIds.ItemsSource = value;
                ManageReadingPane();
            }
        }

        /// <summary>
        /// Write-only pass-through to the market timings label; there is no getter.
        /// </summary>
        public string MarketTimingsLabel
        {
            set { labelMarketTimings.Text = value; }
        }

        /// <summary>
        /// Key/value pairs shown by the theme combo box; the selected value is the theme name that
        /// LoadTheme receives.
        /// </summary>
        public Dictionary<string, string> ThemeDetails
        {
            set { cbTheme.ItemsSource = value; }
        }

        /// <summary>
        /// Key/value pairs for the culture combo box; the selected value is passed to
        /// LoadCultureResource.
        /// </summary>
        public Dictionary<string, string> CultureDetails
        {
            set { cbCulture.ItemsSource = value; }
        }

        /// <summary>
        /// Applies the default only when nothing is selected, so a theme already restored by
        /// GetDetailsFrmStorage is kept.
        /// </summary>
        public string DefaultThemeName
        {
            set { if (cbTheme.SelectedValue == null) cbTheme.SelectedValue = value; }
        }

        /// <summary>
        /// Same rule as DefaultThemeName: a culture restored from storage wins over the default.
        /// </summary>
        public string DefaultCultureValue
        {
            set { if (cbCulture.SelectedValue == null) cbCulture.SelectedValue = value; }
        }


        /// <summary>
        /// View model for the form: it is the DataContext, holds the field values and validation
        /// errors, sends the login request and raises the events this control handles.
        /// </summary>
        ClientLogin objLogin = null;
        bool IsShiftOn = false;
        /// <summary>
        /// Storage keys: the credentials file holds "UserId" or "UserId,GroupId", the proxy file
        /// holds the list [IP, port, user id], and the theme and resource files hold the last
        /// chosen values.
        /// </summary>
        string strFileName = "Credentials.txt";
        string strProxyFileName = "ProxyCredentials.txt";
        string strThemeFileName = "Themes.txt";
        string strResourceFileName = "Resource.txt";

        /// <summary>
        /// Created only when CONST_SECONDLEVEL_AUTH_STATUS is "ON"; its two events lead into the
        /// second-level (OTP) dialog or back into ValidateLogin or LoginUser.
        /// </summary>
        Authentication objAuth = null;

        //Construtor
        public Login()
        {
            try
            {

                // Must run first, because every later line touches named controls from the XAML.
                InitializeComponent();
                // All three password boxes share the PASSWORD_LENGTH limit; KeyPad_Click applies
                // the same limit to keypad input, which bypasses MaxLength.
                txtPassword.MaxLength = Convert.ToInt32(ConfigManager.PASSWORD_LENGTH);
                txtNewPassword.MaxLength = Convert.ToInt32(ConfigManager.PASSWORD_LENGTH);
                txtConfirmPwd.MaxLength = Convert.ToInt32(ConfigManager.PASSWORD_LENGTH);

                // The keypad types into the main password box until another password box gets
                // focus.
                focussedPasswordBox = txtPassword;
                objInfoLog = new InfoLogManager();

                if (!string.IsNullOrEmpty(ConfigManager.MAIN_PAGE_TITLE_SILVERLIGHT))
                    prdBrandNameWithVers.Text = ConfigManager.MAIN_PAGE_TITLE_SILVERLIGHT;
                // The caption comes from the message table under key "NNSL15".
                vwLogin = new ValidationWindow(LayoutRoot, 450, 200, ConfigManager.dMsgMaster["NNSL15"]);

                //Set the storage size only if the flag is set to ON in web.config
                if (ConfigManager.ISOLATEDSTORAGEFLAG == "ON")
                    vwStorageWindow = new StorageWindow(LayoutRoot, 400, 300, string.Empty);

                // objLogin has to exist and be bound before GetDetailsFrmStorage writes remembered
                // values into it, so that the bound fields show them.
                objLogin = new ClientLogin();
                this.DataContext = objLogin;
                GetDetailsFrmStorage();

                //Active host flag N - do not display virtual keypad
                if (ConfigManager.VK_ACTIVE_STATUS == "N")
                    chkVKBoard.Visibility = Visibility.Collapsed;

                // With both options off the whole theme grid is hidden; otherwise only the panel
                // for the option that is off is collapsed.
                if (ConfigManager.SL_MULTIPLE_THEMES_ALLOWED == "OFF" && ConfigManager.SL_MULTIPLE_Cultures_ALLOWED == "OFF")
                    themeGrid.Visibility = Visibility.Collapsed;
                else
                {
                    if (ConfigManager.SL_MULTIPLE_THEMES_ALLOWED == "OFF")
                        stkThemes.Visibility = Visibility.Collapsed;

                    if (ConfigManager.SL_MULTIPLE_Cultures_ALLOWED == "OFF")
                        stkCultures.Visibility = Visibility.Collapsed;
                }

                //Hide the progress bar control on Login
                progressBarLogin.IsIndeterminate = false;
                progressBarLogin.Visibility = Visibility.Collapsed;

                // The two authentication events are wired once here; the second-level path is then
                // driven by objAuth raising them.
                if (ConfigManager.CONST_SECONDLEVEL_AUTH_STATUS == "ON")
                {
                    objAuth = new Authentication();
                    objAuth.evtSetAuthentication += new Authentication.SetAuthenticationEvent(objAuth_evtSetAuthentication);
                    objAuth.evtAuthenticationCompleteEvent += new Authentication.AuthenticationCompleteEvent(objAuth_evtAuthenticationCompleteEvent);
                }

                if (ConfigManager.VK_ACTIVE_STATUS == "N")
                {
                    chkVKBoard.Visibility = Visibility.Collapsed;
                }
                // Shows the secure or open indicator for the current host address.
                SetHostSiteDetails();
                User.Platform = Environment.OSVersion.Platform;


                // A token login needs both "uId" and "tkn" in the query string; with only one of
                // them, the normal form stays in use.
                if (HtmlPage.Document.QueryString.ContainsKey("uId") && HtmlPage.Document.QueryString.ContainsKey("tkn"))
                {
                    LoginUserBySSOToken();
                }
            }
            catch (Exception ex)
            {
                // Any setup failure is only logged, and the control is still shown.
                LogManager.WriteErrorLog("Login.cs", "Login", ex);
            }
        }

        /// <summary>
        /// Token login: both query values are Base64-decoded and copied into User and objLogin. The
        /// User.IsLoginBySSOToken flag then steers the response handler and the second-level
        /// handlers into their token branches.
        /// </summary>
        private void LoginUserBySSOToken()
        {
            User.IsLoginBySSOToken = true;
            string strUserId = CommonMethods.DecodeToBase64(HtmlPage.Document.QueryString["uId"]);
            string strToken = CommonMethods.DecodeToBase64(HtmlPage.Document.QueryString["tkn"]);

            User.UserId = strUserId;
            objLogin.SSOToken = strToken;
            objLogin.UserId = strUserId;
            // Inputs are disabled and the progress bar is shown until a response handler
            // re-enables them.
            EnableDisableControls(false);

            objLogin.evSendLoginRequest += new ClientLogin.SendLoginRequest(objLogin_evSendLoginRequest);

            // With second-level auth on, the request may come back through
            // evSendChangePwd2FARequestFirst instead of the normal response event.
            if (ConfigManager.CONST_SECONDLEVEL_AUTH_STATUS == "ON")
                objLogin.evSendChangePwd2FARequestFirst += new ClientLogin.SendChangePwd2FARequestFirst(objLogin_evSendChangePwd2FARequestFirst);

            // Differs from btnLogin_Click in the second and last arguments: (false, false, code,
            // true, true) here against (false, true, code, true, false) there.
            objLogin.ValidateLogin(false, false, SetProductCode(), true, true);


        }

        /// <summary>
        /// Collapses the reading area only when both lists have been set and both are empty. While
        /// either list is still null it does nothing, and it never makes the area visible again.
        /// </summary>
        void ManageReadingPane()
        {
            if (IntroductionScreenItemsSource != null && MemberDetailsItemsSource != null)
            {
                if (!IntroductionScreenItemsSource.Any() && !MemberDetailsItemsSource.Any())
                    ReadingArea.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// When NewPassword is showing the message stored under key "10007", the first keystroke
        /// clears all validations so that message goes away as the user types.
        /// </summary>
        private void txtNewPassword_TextInputStart(object sender, TextCompositionEventArgs e)
        {
            if (objLogin.GetErrors("NewPassword").Cast<string>().Contains(ConfigManager.dMsgMaster["10007"]))
            {
                objLogin.ClearAllValidations();
            }
        }

        //This function gets the credentials from the Custom Storage, if they were previously entered when the user chose Remember Me option
        public void GetDetailsFrmStorage()
        {
            string strCacheUserId = string.Empty;
            string strCacheGroupId = string.Empty;

            // A stored value with a comma is split into user and group: "u1,g1" gives user "u1"
            // and group "g1". Without a comma the whole value is the user id and the group stays
            // empty.
            if (ISManager<string>.Retrieve(strFileName) != null && ISManager<string>.Retrieve(strFileName).IndexOf(',') != -1)
            {
                strCacheUserId = ISManager<string>.Retrieve(strFileName).Split(',')[0];
                strCacheGroupId = ISManager<string>.Retrieve(strFileName).Split(',')[1];
            }
            else
            {
                strCacheUserId = ISManager<string>.Retrieve(strFileName);
            }

            // A remembered user id also ticks Remember Me, so the next successful login stores it
            // again instead of removing it.
            if (strCacheUserId != null && strCacheUserId.Length > 0)
            {
                objLogin.UserId = strCacheUserId;
                chkRememberMe.IsChecked = true;
            }

            // The group id is applied only when the stored value had a part after the comma.
            if (strCacheGroupId != null && strCacheGroupId.Length > 0)
            {
                objLogin.GroupId = strCacheGroupId;
            }

            // The list is written as [IP, port, user id] in objLogin_evSendLoginRequest; the proxy
            // password is never stored.
            List<string> ProxyIPList = ISManager<List<string>>.RetrieveScripList(strProxyFileName);

            if (ProxyIPList != null && ProxyIPList.Count > 0)
            {
                chkRememberProxy.IsChecked = true;
                objLogin.ProxyIP = ProxyIPList[0];
                objLogin.ProxyPort = ProxyIPList[1];
                objLogin.ProxyUserId = ProxyIPList[2];
            }

            // Restores the last theme and culture. If a combo box had no selection yet, its change
            // handler sees a null OldValue and does not reload anything.
            if (ISManager<string>.Retrieve(strThemeFileName) != null)
                cbTheme.SelectedValue = ISManager<string>.Retrieve(strThemeFileName);

            if (ISManager<string>.Retrieve(strResourceFileName) != null)
                cbCulture.SelectedValue = ISManager<string>.Retrieve(strResourceFileName);
        }

        /// <summary>
        /// The names are saved before the download starts, because ProductXAPLoader_DownloadCompled
        /// reads them back from the fields.
        /// </summary>
        void NavigateInXAP(string applicationname, string formname)
        {
            _applicationName = applicationname;
            _FormName = formname;

            ProductXAPLoader.LoadProductXAP();
            ProductXAPLoader.evtCompleteHandler += new ProductXAPLoader.DownloadCompled(ProductXAPLoader_DownloadCompled);
        }

        /// <summary>
        /// Runs after the product XAP is loaded: re-enables inputs, saves objDtPreferences through
        /// the service, then navigates to the control that the loader builds from the saved
        /// application and form names.
        /// </summary>
        void ProductXAPLoader_DownloadCompled()
        {
            EnableDisableControls(true);

            ServiceManager.InvokeOperation(ServiceOperations.Module, ServiceOperations.SavePreferences, objLogin.objDtPreferences);

            UINavigator.Navigate(ProductXAPLoader.LoadControl("0",
                _applicationName, _FormName));
        }

        /// <summary>
        /// Builds the type name "{application}.{form}" from the saved field and the form name in
        /// UserState, for example "IxtaVel.MainPage", and creates it from the first loaded
        /// assembly.
        /// </summary>
        void loadxap_LoadXapCompleted(object sender, LoadXapCompletedEventArgs e)
        {
            string formname = (string)e.UserState;

            EnableDisableControls(true);
            UINavigator.Navigate(e.Assemblies[0].CreateInstance(
                    String.Format("{0}.{1}", _applicationName, formname)) as UserControl);
        }

        /// <summary>
        /// A manual login clears the token flag, so the response handler and the auth handlers take
        /// their non-token branches.
        /// </summary>
        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                User.IsLoginBySSOToken = false;
                EnableDisableControls(false);
                objLogin.evSendLoginRequest += new ClientLogin.SendLoginRequest(objLogin_evSendLoginRequest);

                // The change-password-first event is wired only when a password change is pending
                // and second-level auth is on, which matches when
                // objLogin_evSendChangePwd2FARequestFirst can use objAuth.
                if (objLogin.IsChangePwdMandatory && ConfigManager.CONST_SECONDLEVEL_AUTH_STATUS == "ON")
                    objLogin.evSendChangePwd2FARequestFirst += new ClientLogin.SendChangePwd2FARequestFirst(objLogin_evSendChangePwd2FARequestFirst);

                objLogin.ValidateLogin(false, true, SetProductCode(), true,false);
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("Login.cs", "btnLogin_Click", ex);
            }

        }

        /// <summary>
        /// Opens the OTP dialog centred on LayoutRoot; closing it, by OK or by X, goes to
        /// obj2FA_Closed.
        /// </summary>
        void fnOpen2FAWindow(bool isUserCreated)
        {
            SecondLevelAuth child2FA = new SecondLevelAuth();
            child2FA.Position(Anchor.Center, LayoutRoot, Anchor.Center);
            child2FA.Closed += new EventHandler(obj2FA_Closed);
            child2FA.isUserCreated = isUserCreated;
            child2FA.ShowModal();
        }

        /// <summary>
        /// With LANTETOR_LOGINTYPE_INFO "Y", streaming/refresh map to 9/10 out of browser and 7/8 in
        /// browser. Otherwise refresh gives 3 and streaming stays 0.
        /// </summary>
        private int SetProductCode()
        {
            int intProductCode = 0;
            // If a radio button's IsChecked is null, reading .Value throws; the exception is
            // logged and the code built so far (0) is returned.
            try
            {
                if (ConfigManager.LANTETOR_LOGINTYPE_INFO == "Y")
                {
                    if (Application.Current.IsRunningOutOfBrowser)
                    {
                        if (rdStreaming.IsChecked.Value == true)
                            intProductCode = 9;
                        else
                            intProductCode = 10;
                    }
                    else
                    {
                        if (rdStreaming.IsChecked.Value == true)
                            intProductCode = 7;
                        else
                            intProductCode = 8;
                    }
                }
                else
                {
                    if (rdRefresh.IsChecked.Value == true)
                        intProductCode = 3;
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("Login.cs", "SetProductCode", ex);
            }

            return intProductCode;
        }

        /// <summary>
        /// The handler removes itself first so it runs once per ValidateLogin; every path below
        /// that sends another request subscribes again before calling ValidateLogin.
        /// </summary>
        void objLogin_evSendLoginRequest()
        {
            objLogin.evSendLoginRequest -= new ClientLogin.SendLoginRequest(objLogin_evSendLoginRequest);
            try
            {
                // On an error the change-password-first handler is also detached, so a later
                // attempt starts with no leftover subscriptions.
                if (objLogin.HasErrors)
                {
                    objLogin.evSendChangePwd2FARequestFirst -= new ClientLogin.SendChangePwd2FARequestFirst(objLogin_evSendChangePwd2FARequestFirst);
                    if (User.AuthCode == "10007")
                    {
                    }
                    else
                    {
                        vwLogin.DisplayValidation(Anchor.Center, btnLogin, Anchor.Center, true, 0);
                        vwLogin.UpdateLayout();
                        vwLogin.Focus();
                    }

                    // For auth code "10007" the grid is collapsed first, which makes
                    // ToggleChangePassword take its show branch: the change-password fields appear
                    // and IsChangePwdMandatory becomes true.
                    if (User.AuthCode == "10007")
                    {
                        MELBERENMessageBox.Show(User.AuthMsg, "Password Expired");
                        grdChangePwd.Visibility = Visibility.Collapsed;
                        ToggleChangePassword();

                    }
                    else
                    {
                        vwLogin.DisplayValidation(Anchor.Center, btnLogin, Anchor.Center, true, 0);
                        vwLogin.UpdateLayout();
                        vwLogin.Focus();

                        // For other errors the password fields are emptied so the user has to
                        // retype them; user and group ids are kept.
                        objLogin.Password = string.Empty;
                        objLogin.NewPassword = string.Empty;
                        if (objLogin.ConfirmPassword.Length > 0)
                            objLogin.ConfirmPassword = string.Empty;
                    }
                    // Both error branches end here, re-enabling inputs and hiding the progress
                    // bar.
                    EnableDisableControls(true);
                }
                else
                {
                    #region Store/Remove UserId & GroupId in Storage
                    // With XPLAZA on, user and group are stored as "UserId,GroupId", the same
                    // format GetDetailsFrmStorage splits; otherwise only the user id is stored. An
                    // unticked box deletes the file.
                    if (chkRememberMe.IsChecked.Value)
                    {
                        if (ConfigManager.XPLAZA_ACTIVE_STATUS == "ON")

                            ISManager<string>.Store(strFileName, objLogin.UserId + "," + objLogin.GroupId);
                        else
                            ISManager<string>.Store(strFileName, objLogin.UserId);

                    }
                    else
                        ISManager<string>.Remove(strFileName);
                    #endregion

                    #region Store/Remove Proxy details in Storage
                    // The proxy details are saved or removed together, following the Remember
                    // Proxy box.
                    if (chkRememberProxy.IsChecked.Value)
                        ISManager<string>.Store(strProxyFileName, new List<string> { objLogin.ProxyIP, objLogin.ProxyPort, objLogin.ProxyUserId });
                    else
                        ISManager<string>.Remove(strProxyFileName);
                    #endregion

                    #region Invoke service on login response if procedure is ran
                    // When a new password was entered, only auth code "10006" goes on to
                    // LoginUser; any other code leaves the screen disabled here.
                    if (objLogin.NewPassword.Length > 0)
                    {
                        if (User.AuthCode == "10006")
                        {
                            SetUserLoginMode();
                            LoginUser();
                        }
                    }
                    else
                    {
                        // Code "10008" with FORCE_LOGOUT on sends the request again with true as
                        // the first argument and keeps the token flag in the last one. With it
                        // off, message "NNSL251" is shown and the method returns before
                        // vwLogin.Close, so the popup stays open.
                        if (User.AuthCode == "10008")
                        {
                            if (ConfigManager.FORCE_LOGOUT == "ON")
                            {
                                EnableDisableControls(false);
                                objLogin.evSendLoginRequest += new ClientLogin.SendLoginRequest(objLogin_evSendLoginRequest);
                                if (User.IsLoginBySSOToken)
                                    objLogin.ValidateLogin(true, false, SetProductCode(), false, true);
                                else
                                    objLogin.ValidateLogin(true, false, SetProductCode(), false, false);
                            }
                            else
                            {
                                objLogin.ShowErrorMsg(ConfigManager.dMsgMaster["NNSL251"]);
                                if (objLogin.HasErrors)
                                {
                                    vwLogin.DisplayValidation(Anchor.Center, btnLogin, Anchor.Center, true, 0);
                                    EnableDisableControls(true);
                                }

                                return;
                            }
                        }
                        else if (User.AuthCode == "10000" || User.AuthCode == "10004" || 
                            User.AuthCode == "10006" || User.AuthCode == "10019" || User.AuthCode == "10020")
                        {
                            SetUserLoginMode();
                            if (ConfigManager.CONST_SECONDLEVEL_AUTH_STATUS == "ON" && !User.IsLoginBySSOToken)
                            {
                                objAuth.SetAuthenticationStatus(false);
                            }
                            else
                            {
                                LoginUser();
                            }
                        }
                    }
                    #endregion

                    // Reached by every successful branch except the early return above.
                    vwLogin.Close();
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("Login.cs", "objLogin_evSendLoginRequest", ex);
            }
        }

        void vwStorageWindow_evtLandingpagehandler()
        {
            StoreLogInfoInStorage();
        }
        /// <summary>
        /// If the InfoLog file is missing from storage, the template is downloaded asynchronously
        /// and the flow continues in c_DownloadStringCompleted. Otherwise logging is initialised if
        /// needed and the product XAP is loaded.
        /// </summary>
        void StoreLogInfoInStorage()
        {
            try
            {
                objInfoLog.CheckFileExists();
                if (!objInfoLog.bfileExists)
                {
                    //Updated to pick from App.xaml by default as issue with Install configurations in .Net4
                    string strUri;                    
                    strUri = App.Current.Host.Source.AbsoluteUri;
                    // Cuts the host URI at "/ClientBin"; for example
                    // ".../app/ClientBin/IxtaVel.xap" becomes
                    // ".../app/ClientBin/Files/InfoLog.xml". The log template is downloaded only
                    // when it is not already in storage.
                    strUri = strUri.Substring(0, strUri.IndexOf("/ClientBin")) + "/ClientBin/Files/InfoLog.xml";

                    // The download result is handled only by c_DownloadStringCompleted, which also
                    // navigates.
                    Uri uri = new Uri(strUri, UriKind.Absolute);
                    WebClient c = new WebClient();
                    c.DownloadStringCompleted += new DownloadStringCompletedEventHandler(c_DownloadStringCompleted);
                    c.DownloadStringAsync(uri);
                }
                else
                {
                    if (!LogManager.bSuccess)
                        LogManager.InitiateLogParams();

                    NavigateInXAP("IxtaVel", "MainPage");
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("Login.cs", "StoreLogInfoInStorage", ex);
            }
        }

        /// <summary>
        /// Existence is checked again because the file may have been written since the download
        /// started. After a failed download nothing is saved, but navigation still goes ahead.
        /// </summary>
        void c_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            try
            {
                objInfoLog.CheckFileExists();
                if (!objInfoLog.bfileExists)
                {
                    if (e.Error == null)
                    {
                        StringReader sr = new StringReader(e.Result);
                        XDocument xDoc = XDocument.Load(sr);

                        if (!objInfoLog.bfileExists)
                        {
                            objInfoLog.SaveFileInIsoStorage(xDoc);
                        }
                    }
                }

                // Logging parameters are initialised once, when bSuccess is still false, before
                // navigating in either case.
                if (!LogManager.bSuccess)
                    LogManager.InitiateLogParams();

                NavigateInXAP("IxtaVel", "MainPage");
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("Login.cs", "c_DownloadStringCompleted", ex);
            }
        }

        /// <summary>
        /// Yes sends the request again with true as the first argument, like the non-token
        /// FORCE_LOGOUT path; any other answer only re-enables the form.
        /// </summary>
        void HandleForceLogin(MessageBoxResult result)
        {
            try
            {
                if (result == MessageBoxResult.Yes)
                {

                    EnableDisableControls(false);
                    objLogin.evSendLoginRequest += new ClientLogin.SendLoginRequest(objLogin_evSendLoginRequest);
                    objLogin.ValidateLogin(true, false, SetProductCode(), false,false);


                }
                else
                {
                    EnableDisableControls(true);
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("Login.cs", "HandleForceLogin", ex);
            }

        }

        /// <summary>
        /// Resets the form: clears validations and bound fields, moves focus to the first visible
        /// field, selects streaming and unticks Remember Me. The stored credentials are removed
        /// only on the next successful login.
        /// </summary>
        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                objLogin.ClearAllValidations();
                objLogin.GroupId = string.Empty;
                objLogin.UserId = string.Empty;
                objLogin.Password = string.Empty;
                objLogin.NewPassword = string.Empty;
                objLogin.ConfirmPassword = string.Empty;

                //To type password even when keypad is on
                focussedPasswordBox = txtPassword;

                // The group id field is shown only when XPLAZA is active, so focus goes to the
                // first field that is visible.
                if (ConfigManager.XPLAZA_ACTIVE_STATUS == "OFF")
                    txtUserID.Focus();
                else
                    txtGroupID.Focus();

                rdStreaming.IsChecked = true;

                #region remove remember me
                chkRememberMe.IsChecked = false;

                #endregion
                EnableDisableControls(true);

                #region remove proxy settings
                // Proxy reset: ProxyOff is applied, then KeypadOn again when the keypad is shown,
                // as chkProxy_Click does; then tab stops and proxy values are cleared.
                objLogin.ProxyEnabled = false;
                VisualStateManager.GoToState(this, "ProxyOff", true);
                if (chkVKBoard.IsChecked.Value)
                    VisualStateManager.GoToState(this, "KeypadOn", true);
                SetProxyTabIndices(false);
                objLogin.ActiveXFlag = false;
                objLogin.ProxyIP = string.Empty;
                objLogin.ProxyPort = string.Empty;
                objLogin.ProxyUserId = string.Empty;
                objLogin.ProxyPassword = string.Empty;
                #endregion
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("Login.cs", "btnClear_Click", ex);
            }
        }

        /// <summary>
        /// Streaming sets LoginMode 2 and anything else sets 1; it is called just before LoginUser
        /// or the second-level step.
        /// </summary>
        void SetUserLoginMode()
        {
            try
            {
                if (rdStreaming.IsChecked.Value == true)
                    User.LoginMode = 2;
                else
                    User.LoginMode = 1;
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("Login.cs", "SetUserLoginMode", ex);
            }
        }

        /// <summary>
        /// false shows an indeterminate progress bar and disables every input; true reverses both.
        /// Each wait (login request, XAP load, theme or culture load) is bracketed by this pair.
        /// </summary>
        void EnableDisableControls(bool bFlag)
        {
            try
            {
                if (bFlag)
                {
                    progressBarLogin.IsIndeterminate = false;
                    progressBarLogin.Visibility = Visibility.Collapsed;
                }
                else
                {
                    progressBarLogin.IsIndeterminate = true;
                    progressBarLogin.Visibility = Visibility.Visible;
                }

                btnLogin.IsEnabled = bFlag;
                btnClear.IsEnabled = bFlag;
                txtGroupID.IsEnabled = bFlag;
                txtUserID.IsEnabled = bFlag;
                txtPassword.IsEnabled = bFlag;
                txtNewPassword.IsEnabled = bFlag;
                txtConfirmPwd.IsEnabled = bFlag;
                txtProxyIP.IsEnabled = bFlag;
                txtProxyPort.IsEnabled = bFlag;
                txtProxyuserId.IsEnabled = bFlag;
                txtProxyPassword.IsEnabled = bFlag;
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("Login.cs", "EnableDisableControls", ex);
            }
        }

        /// <summary>
        /// Without a group id field, the field is hidden and focus goes to the user id. In the
        /// browser, the HTML body and the plugin are focused first so keyboard focus reaches the
        /// control.
        /// </summary>
        private void Login_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ConfigManager.XPLAZA_ACTIVE_STATUS == "OFF")
                {
                    grdGroupID.Visibility = Visibility.Collapsed;

                    //To set first focus at login screen on click of ESC from KeypadEvents
                    if (!Application.Current.IsRunningOutOfBrowser)
                    {
                        HtmlPage.Document.Body.Focus();
                        HtmlPage.Plugin.Focus();
                    }
                    txtUserID.Focus();
                }
                else
                    txtGroupID.Focus();

                // The ActiveX option is shown only when ACTIVEX_FLAG is not "OFF".
                if (ConfigManager.ACTIVEX_FLAG == "OFF")
                    chkActiveX.Visibility = Visibility.Collapsed;


            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("Login.cs", "Login_Loaded", ex);
            }
        }

        /// <summary>
        /// A configured URL is resolved against the site root found by cutting at "/ClientBin". For
        /// example ".../app/ClientBin/IxtaVel.xap" with "Forgot.aspx" gives
        /// ".../app/Forgot.aspx?Product=IXTAVELEXE" out of browser. With no URL configured, the
        /// built-in ForgotPwd dialog is used.
        /// </summary>
        private void hylForgotPwd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(ConfigManager.FORGOT_PWD_URL))
                {

                    string baseUri = App.Current.Host.Source.AbsoluteUri;
                    baseUri = baseUri.Substring(0, baseUri.IndexOf("/ClientBin"));

                    //Since it is enough to pass this flag to left link
                    string strProductFlag = Application.Current.IsRunningOutOfBrowser ? "IXTAVELEXE" : "IXTAVEL";

                    string uri = baseUri + "/" + ConfigManager.FORGOT_PWD_URL + "?Product=" + strProductFlag;

                    // Out of browser the page is opened in a modal dialog 200 pixels smaller than
                    // the root grid in both directions; in the browser the page script function
                    // InvokeAlliedMenus receives the URL.
                    if (Application.Current.IsRunningOutOfBrowser)
                    {
                        LanteTorAllied alliedForm = new LanteTorAllied(uri);
                        var grid = Application.Current.RootVisual as Grid;
                        alliedForm.Height = grid.ActualHeight - 200;
                        alliedForm.Width = grid.ActualWidth - 200;

                        alliedForm.Position(Anchor.Center, grid, Anchor.Center);
                        alliedForm.ShowModal();
                    }
                    else
                    {
                        HtmlPage.Window.Invoke("InvokeAlliedMenus", uri);
                    }
                }
                else
                {
                    ForgotPwd frmForgotPwd = new ForgotPwd();
                    frmForgotPwd.Position(Anchor.Center, LayoutRoot, Anchor.Center);
                    frmForgotPwd.ShowModal();
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("Login.cs", "hylForgotPwd_Click", ex);
            }

        }

        /// <summary>
        /// A single character in UserState is appended while the password is under PASSWORD_LENGTH.
        /// Any other length removes the last character, and does nothing on an empty password. For
        /// example "7" appends, while a longer key value deletes.
        /// </summary>
        private void KeyPad_Click(object sender, LoadXapCompletedEventArgs e)
        {
            string strValue = e.UserState as string;
            if (strValue.Length == 1)
            {
                //To type password even when keypad is on
                if (focussedPasswordBox.Password.Length < Convert.ToInt32(ConfigManager.PASSWORD_LENGTH))
                    focussedPasswordBox.Password += strValue.ToString();
            }
            else
            {
                //To type password even when keypad is on
                if (!string.IsNullOrEmpty(focussedPasswordBox.Password))
                    focussedPasswordBox.Password = focussedPasswordBox.Password.Remove(focussedPasswordBox.Password.Length - 1);
            }
        }

        /// <summary>
        /// Records the focused box as the keypad target. For the new password box with strength
        /// checking on, it shows the meter and pushes the current text to the binding so the meter
        /// reflects it.
        /// </summary>
        private void txtNewPassword_GotFocus(object sender, RoutedEventArgs e)
        {
            //To type password even when keypad is on
            focussedPasswordBox = sender as PasswordBox;

            if ((sender as PasswordBox).Name.Equals("txtNewPassword") && ConfigManager.PWD_STRENGTH.Equals("ON"))
            {
                passwordMeter.Visibility = Visibility.Visible;
                PasswordBox txtBox = sender as PasswordBox;
                txtBox.GetBindingExpression(PasswordBox.PasswordProperty).UpdateSource();
            }

        }

        /// <summary>
        /// Storage size is checked only when the storage flag is on. If space is short, the storage
        /// window is shown and its evtLandingpagehandler event continues into
        /// StoreLogInfoInStorage; otherwise that runs directly.
        /// </summary>
        void LoginUser()
        {
            if (ConfigManager.ISOLATEDSTORAGEFLAG == "ON" && !vwStorageWindow.IsEnoughSize())
            {
                vwStorageWindow.DisplayWindow(Anchor.Center, btnLogin, Anchor.Center, true, 0);
                vwStorageWindow.evtLandingpagehandler += new StorageWindow.LandingPageEventHandler(vwStorageWindow_evtLandingpagehandler);
            }
            else
            {
                StoreLogInfoInStorage();
            }
        }

        /// <summary>
        /// Proxy and keypad share one layout: with both on the state is "KeypadProxyOn". Turning
        /// the proxy off applies ProxyOff and then KeypadOn again if the keypad is shown. Tab stops
        /// follow the proxy state.
        /// </summary>
        private void chkProxy_Click(object sender, RoutedEventArgs e)
        {
            if (chkProxy.IsChecked.Value)
            {
                if (chkVKBoard.IsChecked.Value)
                    VisualStateManager.GoToState(this, "KeypadProxyOn", true);
                else
                    VisualStateManager.GoToState(this, "ProxyOn", true);

                SetProxyTabIndices(true);

            }
            else
            {

                VisualStateManager.GoToState(this, "ProxyOff", true);
                if (chkVKBoard.IsChecked.Value)
                    VisualStateManager.GoToState(this, "KeypadOn", true);

                SetProxyTabIndices(false);
            }
        }

        /// <summary>
        /// Mirror of chkProxy_Click: the keypad state is combined with the current proxy state, and
        /// ProxyOn is reapplied after KeypadOff.
        /// </summary>
        private void chkVKBoard_Click(object sender, RoutedEventArgs e)
        {
            if (chkVKBoard.IsChecked.Value)
            {
                if (chkProxy.IsChecked.Value)
                    VisualStateManager.GoToState(this, "KeypadProxyOn", true);
                else
                    VisualStateManager.GoToState(this, "KeypadOn", true);
            }
            else
            {

                VisualStateManager.GoToState(this, "KeypadOff", true);

                if (chkProxy.IsChecked.Value)
                    VisualStateManager.GoToState(this, "ProxyOn", true);

            }
        }

        /// <summary>
        /// With no password change pending and SSO enabled, the vendor id overrides the flag: any
        /// AuthVendorId other than "0" asks for an OTP. Without an OTP, a pending password change
        /// or a token login sends the request again; otherwise LoginUser runs.
        /// </summary>
        void objAuth_evtSetAuthentication(bool IsLoginLevel)
        {
            if (!objLogin.IsChangePwdMandatory && User.SSOEnabled)
                IsLoginLevel = User.AuthVendorId != "0";

            if (!IsLoginLevel)
            {
                if (objLogin.IsChangePwdMandatory || User.IsLoginBySSOToken)
                {
                    objLogin.evSendLoginRequest += new ClientLogin.SendLoginRequest(objLogin_evSendLoginRequest);
                    if (objLogin.IsChangePwdMandatory)
                        objLogin.ValidateLogin(false, true, SetProductCode(), false, false);
                    else if (User.IsLoginBySSOToken)
                        objLogin.ValidateLogin(false, false, SetProductCode(), false, User.IsLoginBySSOToken);

                }
                else
                {
                    LoginUser();
                }
            }
            else
            {
                // Unlike fnOpen2FAWindow, isUserCreated is left at its default here.
                SecondLevelAuth child2FA = new SecondLevelAuth();
                child2FA.Position(Anchor.Center, LayoutRoot, Anchor.Center);
                child2FA.Closed += new EventHandler(obj2FA_Closed);
                child2FA.ShowModal();
            }
        }

        /// <summary>
        /// A non-empty message reopens the OTP dialog with that message, and regenerate is disabled
        /// when bHideRegenerate is true. An empty message continues like the no-OTP branch of
        /// objAuth_evtSetAuthentication.
        /// </summary>
        void objAuth_evtAuthenticationCompleteEvent(string strAuthMsg, bool bHideRegenerate)
        {
            User.CipherRespMsg = string.Empty;
            if (strAuthMsg != string.Empty)
            {
                SecondLevelAuth child2FA = new SecondLevelAuth();
                child2FA.Position(Anchor.Center, LayoutRoot, Anchor.Center);

                if (bHideRegenerate)
                    child2FA.IsGenerateCipherEnabled = false;
                else
                    child2FA.IsGenerateCipherEnabled = true;

                child2FA.DisplayValidation(strAuthMsg);
                child2FA.Closed += new EventHandler(obj2FA_Closed);
                child2FA.ShowModal();
            }
            else
            {
                if (objLogin.IsChangePwdMandatory || User.IsLoginBySSOToken)
                {
                    objLogin.evSendLoginRequest += new ClientLogin.SendLoginRequest(objLogin_evSendLoginRequest);
                    if (objLogin.IsChangePwdMandatory)
                        objLogin.ValidateLogin(false, true, SetProductCode(), false, false);
                    else if (User.IsLoginBySSOToken)
                        objLogin.ValidateLogin(false, false, SetProductCode(), false, User.IsLoginBySSOToken);
                }
                else
                {
                    LoginUser();
                }
            }
        }

        /// <summary>
        /// OK sends the entered OTP with the user and group ids and the pending-change flag. Any
        /// other close, including the X button, logs out and re-enables the form.
        /// </summary>
        void obj2FA_Closed(object sender, EventArgs e)
        {
            SecondLevelAuth objChildWindow = (sender as SecondLevelAuth);

            if (objChildWindow != null && objChildWindow.DialogResult == MessageBoxResult.OK)
            {
                objAuth.AuthenticateUser(objChildWindow.OTPToken, true, objLogin.UserId, objLogin.GroupId, objLogin.IsChangePwdMandatory);
            }

                //Send logout request when the custom childwindow is closed using 'X' button
            else
            {
                objLogin.SendLogoutReq();
                EnableDisableControls(true);
            }
        }

        /// <summary>
        /// Fires in place of the normal response. Both handlers are detached so neither also reacts
        /// to this request. The ids are copied into User for objAuth, and the inputs stay disabled
        /// while second-level authentication goes on.
        /// </summary>
        void objLogin_evSendChangePwd2FARequestFirst()
        {
            objLogin.evSendLoginRequest -= new ClientLogin.SendLoginRequest(objLogin_evSendLoginRequest);
            objLogin.evSendChangePwd2FARequestFirst -= new ClientLogin.SendChangePwd2FARequestFirst(objLogin_evSendChangePwd2FARequestFirst);
            try
            {
                User.UserId = objLogin.UserId;
                User.GroupId = objLogin.GroupId;
                // Both calls pass true, since each runs only when its flag is set; with neither
                // flag set no status is sent.
                if (objLogin.IsChangePwdMandatory)
                    objAuth.SetAuthenticationStatus(objLogin.IsChangePwdMandatory);
                else if (User.IsLoginBySSOToken)
                    objAuth.SetAuthenticationStatus(User.IsLoginBySSOToken);

            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("Login.cs", "objLogin_evSendChangePwd2FARequestFirst", ex);
            }
        }
        private void SetHostSiteDetails()
        {
            string baseUri = App.Current.Host.Source.AbsoluteUri;
            // For example, an address ending in "/app/ClientBin/IxtaVel.xap" becomes one ending in
            // "/app/" before the https check.
            baseUri = baseUri.Replace("ClientBin/IxtaVel.xap", "");

            // The https indicator is chosen by whether the host address contains "https". The
            // tooltip shows the address without the "ClientBin/IxtaVel.xap" part.
            if (baseUri.Contains("https"))
            {
                Secure.Visibility = Visibility.Visible;
                Open.Visibility = Visibility.Collapsed;

                ToolTipService.SetToolTip(Secure, baseUri);
            }
            else
            {
                Secure.Visibility = Visibility.Collapsed;
                Open.Visibility = Visibility.Visible;

                ToolTipService.SetToolTip(Open, baseUri);

            }
        }

        /// <summary>
        /// Detaches the login click, clears styles and the item template, and removes three panels
        /// from their parent grids. The casts assume each parent is a Grid, and any exception is
        /// logged.
        /// </summary>
        private void Login_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                vwLogin.CleanUp();

                btnLogin.Click -= btnLogin_Click;

                btnClear.ClearValue(StyleProperty);
                btnLogin.ClearValue(StyleProperty);
                btnGeneric.ClearValue(StyleProperty);
                itemsControlMemberIds.ClearValue(ItemsControl.ItemTemplateProperty);

                (scrollviewerintroduction.Parent as Grid).Children.Remove(scrollviewerintroduction);
                (scrollmemberids.Parent as Grid).Children.Remove(scrollmemberids);
                (marketTimings.Parent as Grid).Children.Remove(marketTimings);
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("Login.cs", "Login_Unloaded", ex);
            }
        }

        /// <summary>
        /// While the keypad is on, physical key presses in the password box are marked handled, so
        /// input comes only through KeyPad_Click.
        /// </summary>
        private void txtPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (chkVKBoard.IsChecked.Value)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// With the proxy shown, its fields and boxes take tab order 10–15 and the buttons 16–17.
        /// Otherwise the proxy controls leave the tab order and the buttons move to 10 and 11.
        /// </summary>
        private void SetProxyTabIndices(bool isProxyFlag)
        {
            if (isProxyFlag)
            {
                txtProxyIP.IsTabStop =
                txtProxyPort.IsTabStop =
                txtProxyuserId.IsTabStop =
                txtProxyPassword.IsTabStop =
                chkActiveX.IsTabStop =
                chkRememberProxy.IsTabStop = true;

                txtProxyIP.TabIndex = 10;
                txtProxyPort.TabIndex = 11;
                txtProxyuserId.TabIndex = 12;
                txtProxyPassword.TabIndex = 13;
                chkActiveX.TabIndex = 14;
                chkRememberProxy.TabIndex = 15;
                btnLogin.TabIndex = 16;
                btnClear.TabIndex = 17;
            }
            else
            {
                txtProxyIP.IsTabStop =
                txtProxyPort.IsTabStop =
                txtProxyuserId.IsTabStop =
                txtProxyPassword.IsTabStop =
                chkActiveX.IsTabStop =
                chkRememberProxy.IsTabStop = false;

                btnLogin.TabIndex = 10;
                btnClear.TabIndex = 11;
            }
        }

        private void btnChangePwd_Click(object sender, RoutedEventArgs e)
        {
            ToggleChangePassword();
        }

        /// <summary>
        /// The show branch sets IsChangePwdMandatory, which btnLogin_Click and the auth handlers
        /// read to take the change-password path. The hide branch clears that flag together with
        /// the user id and all password fields.
        /// </summary>
        void ToggleChangePassword()
        {
            if (grdChangePwd.Visibility == Visibility.Collapsed)
            {
                grdChangePwd.Visibility = Visibility.Visible;
                txtConfirmPwd.IsTabStop = true;
                btnChangePwd.Content = ResourceManager.GetCultureSpecificValues("Back");
                objLogin.IsChangePwdMandatory = true;
            }
            else
            {
                grdChangePwd.Visibility = Visibility.Collapsed;
                passwordMeter.Visibility = Visibility.Collapsed;

                txtConfirmPwd.IsTabStop = false;
                txtUserID.Text = string.Empty;
                txtPassword.Password = string.Empty;
                txtNewPassword.Password = string.Empty;
                txtConfirmPwd.Password = string.Empty;
                btnChangePwd.Content = ResourceManager.GetCultureSpecificValues("Change Password");

                objLogin.IsChangePwdMandatory = false;
            }
        }

        /// <summary>
        /// Pushes each keystroke to the binding so the strength meter updates while typing, not
        /// only when focus arrives.
        /// </summary>
        private void txtNewPassword_KeyUp(object sender, KeyEventArgs e)
        {
            if ((sender as PasswordBox).Name.Equals("txtNewPassword") && ConfigManager.PWD_STRENGTH.Equals("ON"))
            {
                passwordMeter.Visibility = Visibility.Visible;
                PasswordBox txtBox = sender as PasswordBox;
                txtBox.GetBindingExpression(PasswordBox.PasswordProperty).UpdateSource();
            }
        }

        /// <summary>
        /// The meter is hidden whenever focus leaves, and the next focus or key-up shows it again.
        /// </summary>
        private void txtNewPassword_LostFocus(object sender, RoutedEventArgs e)
        {
            if (ConfigManager.PWD_STRENGTH.Equals("ON"))
                passwordMeter.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The form is disabled first, and the load is queued with BeginInvoke so the progress bar
        /// can appear before the theme work runs.
        /// </summary>
        void ChangeTheme(string themeName)
        {
            //Show the ProgressBar tillll the theme is loaded
            EnableDisableControls(false);

            //Load Theme Dynamically
            this.Dispatcher.BeginInvoke(delegate()
            {
                LoadTheme(themeName);
            });
        }

        void LoadTheme(string themeName)
        {
            try
            {
                ISManager<string>.Store(strThemeFileName, themeName);

                Assembly assembly = Assembly.Load(string.Format("{0}, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null", themeName.Replace(".xap", "")));
                if (assembly != null)
                    ApplyTheme(assembly);
            }
            catch (FileNotFoundException)
            {
                // If the assembly is not loaded yet, its XAP is downloaded and applied in
                // loadxap_LoadThemeXapCompleted.
                LoadXap loadxap = new LoadXap();
                loadxap.LoadXapCompleted += new EventHandler<LoadXapCompletedEventArgs>(loadxap_LoadThemeXapCompleted);
                loadxap.LoadXapAsync(new List<string> { themeName }, true, null);
            }
        }

        /// <summary>
        /// Like ChangeTheme, the form is disabled and the actual load is queued on the dispatcher;
        /// exceptions from the queuing itself are swallowed.
        /// </summary>
        void LoadCultureResource(string selectedCulture)
        {
            try
            {
                //Show the ProgressBar tillll the theme is loaded
                EnableDisableControls(false);

                //Load Theme Dynamically
                Dispatcher.BeginInvoke(() => { LoadResourceDict(selectedCulture); });
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Stores the culture, then subscribes before starting the load so the completion is not
        /// missed; the handler unsubscribes itself.
        /// </summary>
        void LoadResourceDict(string selectedCulture)
        {
            ISManager<string>.Store(strResourceFileName, selectedCulture);
            IxtaVel.Common.ResourceManager.evtResourceDictionaryLoaded += new IxtaVel.Common.ResourceManager.LoadResourceDictionaryHandler(ResourceManager_evtResourceDictionaryLoaded);
            IxtaVel.Common.ResourceManager.LoadResourceDictionary(selectedCulture);
        }

        /// <summary>
        /// The theme XAP is expected to yield its theme assembly first in Assemblies.
        /// </summary>
        void loadxap_LoadThemeXapCompleted(object sender, LoadXapCompletedEventArgs e)
        {
            ApplyTheme(e.Assemblies[0]);
        }

        /// <summary>
        /// The old merged dictionaries are cleared before the theme collection is created, so
        /// resources from the previous theme do not remain. The property change and the restyling
        /// then read the new resources, and the form is re-enabled last.
        /// </summary>
        void ApplyTheme(Assembly asm)
        {
            /***********************************************************
             * Clear the MergedDictionaries in view
             ***********************************************************/
            Application.Current.Resources.MergedDictionaries.Clear();

            /***********************************************************
             * Reload the Theme Dict into memory
             ***********************************************************/
           asm.CreateInstance("Themes.ThemesCollection");

           objLogin.InvokeRaisePropertyChanged("ThemeManager");

            //Apply Styles to contained User Controls since they don't automatically refresh themeselves
           RefreshChildWindowStyles();

            EnableDisableControls(true);
        }

        /// <summary>
        /// Detaches itself, so each culture change gets exactly one callback. It then raises the
        /// ResourceManager change and reassigns captions before re-enabling the form.
        /// </summary>
        void ResourceManager_evtResourceDictionaryLoaded(bool evtLoaded)
        {
            IxtaVel.Common.ResourceManager.evtResourceDictionaryLoaded -= new IxtaVel.Common.ResourceManager.LoadResourceDictionaryHandler(ResourceManager_evtResourceDictionaryLoaded);
            objLogin.InvokeRaisePropertyChanged("ResourceManager");

            objLogin.AssignCaptions();

            EnableDisableControls(true);
        }

        /// <summary>
        /// Every lookup uses a resource key from the current theme. The "as" casts give null for a
        /// missing key, while the (double) cast for fontSize03 throws if that key is missing.
        /// </summary>
        void RefreshChildWindowStyles()
        {
            #region MarketTimingsWindow

            marketTimings.dgMktTimings.Style = Application.Current.Resources["C1DataGridStyle1"] as Style;
            marketTimings.dgMktTimings.Foreground = Application.Current.Resources["LoginForeWhite"] as Brush;
            marketTimings.dgMktTimings.RowForeground = Application.Current.Resources["LoginForeBlack"] as Brush;
            marketTimings.dgMktTimings.AlternatingRowForeground = Application.Current.Resources["LoginForeBlack"] as Brush;
            marketTimings.dgMktTimings.HeaderForeground = Application.Current.Resources["LoginForeWhite"] as Brush;
            marketTimings.lnkMktTimings.Style = Application.Current.Resources["HyperlinkButtonOnWhiteBG"] as Style;
            marketTimings.lnkMktTimings.FontSize = (double)Application.Current.Resources["fontSize03"];

            #endregion

            #region BubbleDataField
            bubbleDataField.toggleButton.Style = Application.Current.Resources["IconButtonInfoText"] as Style;
            bubbleDataField.scrollViewer.Style = Application.Current.Resources["ScrollViewerList3"] as Style;
            bubbleDataField.btnCloseX.Style = Application.Current.Resources["HyperlinkButtonOnWhiteBG"] as Style;

            #endregion

            #region Footer Links

            // Only HyperlinkButton children of the footer panel are restyled; any other elements
            // keep their look.
            foreach (HyperlinkButton link in footerLinks.stkpnlFooterLinks.Children.OfType<HyperlinkButton>())
            {
                link.Style = Application.Current.Resources["HyperlinkButtonFooter"] as Style;
                link.Foreground = Application.Current.Resources["ForeWhite"] as Brush;
            }
            #endregion

            RefreshClientLogoStyle();
        }

        /// <summary>
        /// Besides the brushes, this re-applies the header text from PRODUCT_NAME split at "|":
        /// "Alpha|Beta" sets header 1 to "Alpha" and header 2 to "Beta". Without "|" only header 1
        /// is set and header 2 keeps its text.
        /// </summary>
        private void RefreshClientLogoStyle()
        {
            clientLogo.path1.Fill = Application.Current.Resources["PathFill10"] as Brush;
            clientLogo.rectangle3.Fill = Application.Current.Resources["Login_MainNav_Pressed"] as Brush;
            clientLogo.rectangle3.Stroke = Application.Current.Resources["RectFill05"] as SolidColorBrush;
            
            (clientLogo.HoverTextboxes.ItemTemplate.LoadContent() as TextBlock).Foreground = Application.Current.Resources["TextBlockForeground01"] as Brush;
            clientLogo.rectangle2.Fill = Application.Current.Resources["RectangleFill01"] as Brush;
            clientLogo.rectangle.Fill = Application.Current.Resources["RectangleFill02"] as Brush;
            clientLogo.HeaderLeftText.Style = Application.Current.Resources["LoginHeaderStyle"] as Style;

            var vals = ConfigManager.PRODUCT_NAME.Split('|');
            clientLogo.LoginHeader1.Text = vals[0];
            if (vals.Length > 1)
                clientLogo.LoginHeader2.Text = vals[1];
            clientLogo.ImageClientLogo.Style = Application.Current.Resources["ClientLogoStyle"] as Style;
            clientLogo.path2.Fill = Application.Current.Resources["PathFill11"] as Brush;
            clientLogo.path3.Fill = Application.Current.Resources["PathFill12"] as Brush;
            clientLogo.path4.Fill = Application.Current.Resources["PathFillRadGrad01"] as Brush;
            clientLogo.path5.Fill = Application.Current.Resources["PathFillRadGrad01"] as Brush;
            clientLogo.path6.Fill = Application.Current.Resources["PathFill11"] as Brush;
            clientLogo.path7.Fill = Application.Current.Resources["PathFill12"] as Brush;
            clientLogo.button.Style = Application.Current.Resources["BlankButton"] as Style;
        }

        /// <summary>
        /// The first selection (null OldValue) is ignored; later changes reload the theme. On a
        /// synchronous failure the form is re-enabled so it does not stay locked.
        /// </summary>
        private void cbTheme_SelectedItemChanged(object sender, PropertyChangedEventArgs<object> e)
        {
            try
            {
                if (e.OldValue != null)
                    ChangeTheme((cbTheme.SelectedValue).ToString());
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("Login.xaml.cs", "cbTheme_SelectedItemChanged", ex);
                EnableDisableControls(true);
            }
        }

        /// <summary>
        /// Same pattern as the theme box: only real changes reload resources, and a synchronous
        /// failure re-enables the form.
        /// </summary>
        private void cbCulture_SelectedItemChanged(object sender, PropertyChangedEventArgs<object> e)
        {
            try
            {
                if (e.OldValue != null) // skip the initial property change
                    LoadCultureResource(cbCulture.SelectedValue.ToString());
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("Login.xaml.cs", "cbCulture_SelectedItemChanged", ex);
                EnableDisableControls(true);
            }
        }


    }

}
