using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using IxtaVel.Common.LanteTorWCF;
using SLDataContracts;

namespace IxtaVel.Common
{
    /// <summary>
    /// The login form's view model: the fields it binds, their checks and the login request.
    /// Errors are kept per property (the form's own under ""), as INotifyDataErrorInfo reports
    /// them; ValidateLogin clears them, checks, asks the service and ends by raising
    /// evSendLoginRequest (or evSendChangePwd2FARequestFirst).
    /// </summary>
    public class ClientLogin : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        public delegate void SendLoginRequest();
        public delegate void SendChangePwd2FARequestFirst();

        /// <summary>Raised when a ValidateLogin round ends: its answer is in User and its errors here.</summary>
        public event SendLoginRequest evSendLoginRequest;

        /// <summary>
        /// Raised instead, without asking the service, on the first request of a password change
        /// or of an SSO login while second-level authentication is ON: the second factor must be
        /// passed before the request is sent.
        /// </summary>
        public event SendChangePwd2FARequestFirst evSendChangePwd2FARequestFirst;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        const string FormErrors = "";
        static readonly Regex UserIdPattern = new Regex("^[a-zA-Z0-9]{1,10}$");

        /// <summary>Caption property, and the English text it shows before translation.</summary>
        static readonly string[,] CaptionTexts =
        {
            { "CaptionProxyIP", "Proxy IP" },
            { "CaptionProxyPort", "Proxy Port" },
            { "CaptionProxyUserId", "Proxy User Id" },
            { "CaptionActiveX", "ActiveX" },
            { "CaptionRememberProxy", "Remember Proxy" },
            { "CaptionClear", "Clear" },
            { "CaptionLogin", "Login" },
            { "CaptionVirtualKeypad", "Virtual Keypad" },
            { "CaptionGroupID", "Group ID" },
            { "CaptionUserID", "User ID" },
            { "CaptionPassword", "Password" },
            { "CaptionNewPassword", "New Password" },
            { "CaptionConfirmPassword", "Confirm Password" },
            { "CaptionForgotPassword", "Forgot Password" },
            { "CaptionRememberMe", "Remember Me" },
            { "CaptionProxy", "Proxy" },
            { "CaptionStreaming", "Streaming" },
            { "CaptionRefresh", "Refresh" },
        };

        readonly Dictionary<string, List<string>> errors = new Dictionary<string, List<string>>();
        readonly Dictionary<string, string> captions = new Dictionary<string, string>();

        string groupId = string.Empty;
        string userId = string.Empty;
        string password = string.Empty;
        string newPassword = string.Empty;
        string confirmPassword = string.Empty;
        string proxyIP = string.Empty;
        string proxyPort = string.Empty;
        string proxyUserId = string.Empty;
        string proxyPassword = string.Empty;
        string ssoToken = string.Empty;
        bool? proxyEnabled = false;
        bool? activeXFlag = false;
        bool isChangePwdMandatory;

        public ClientLogin()
        {
            AssignCaptions();
        }

        #region Bound fields

        // The fields come first: the validation window lists errors in property order.
        public string GroupId
        {
            get { return groupId; }
            set { SetField(ref groupId, value); }
        }

        public string UserId
        {
            get { return userId; }
            set { SetField(ref userId, value); }
        }

        public string Password
        {
            get { return password; }
            set { SetField(ref password, value); }
        }

        public string NewPassword
        {
            get { return newPassword; }
            set
            {
                if (SetField(ref newPassword, value))
                    RaisePropertyChanged("PasswordStrength");
            }
        }

        public string ConfirmPassword
        {
            get { return confirmPassword; }
            set { SetField(ref confirmPassword, value); }
        }

        public string ProxyIP
        {
            get { return proxyIP; }
            set { SetField(ref proxyIP, value); }
        }

        public string ProxyPort
        {
            get { return proxyPort; }
            set { SetField(ref proxyPort, value); }
        }

        public string ProxyUserId
        {
            get { return proxyUserId; }
            set { SetField(ref proxyUserId, value); }
        }

        public string ProxyPassword
        {
            get { return proxyPassword; }
            set { SetField(ref proxyPassword, value); }
        }

        public bool? ProxyEnabled
        {
            get { return proxyEnabled; }
            set { SetField(ref proxyEnabled, value); }
        }

        public bool? ActiveXFlag
        {
            get { return activeXFlag; }
            set { SetField(ref activeXFlag, value); }
        }

        /// <summary>The single sign-on token the page passed (tkn).</summary>
        public string SSOToken
        {
            get { return ssoToken; }
            set { SetField(ref ssoToken, value); }
        }

        /// <summary>True while the change-password fields are open: the login also changes the password.</summary>
        public bool IsChangePwdMandatory
        {
            get { return isChangePwdMandatory; }
            set { SetField(ref isChangePwdMandatory, value); }
        }

        /// <summary>
        /// The new password's strength, 0 (very weak) to 4 (very strong): one point per kind of
        /// character beyond the first (lower case, upper case, digit, other), one more from 10
        /// characters; under 6 characters it is at most 1, under 8 at most 2.
        /// </summary>
        public int PasswordStrength
        {
            get { return GetPasswordStrength(newPassword); }
        }

        /// <summary>The user's preferences as the last accepted login returned them, ready to save.</summary>
        public SLDataSet objDtPreferences { get; set; }

        #endregion

        #region Captions

        public string CaptionProxyIP { get { return GetCaption(); } }
        public string CaptionProxyPort { get { return GetCaption(); } }
        public string CaptionProxyUserId { get { return GetCaption(); } }
        public string CaptionActiveX { get { return GetCaption(); } }
        public string CaptionRememberProxy { get { return GetCaption(); } }
        public string CaptionClear { get { return GetCaption(); } }
        public string CaptionLogin { get { return GetCaption(); } }
        public string CaptionVirtualKeypad { get { return GetCaption(); } }
        public string CaptionGroupID { get { return GetCaption(); } }
        public string CaptionUserID { get { return GetCaption(); } }
        public string CaptionPassword { get { return GetCaption(); } }
        public string CaptionNewPassword { get { return GetCaption(); } }
        public string CaptionConfirmPassword { get { return GetCaption(); } }
        public string CaptionForgotPassword { get { return GetCaption(); } }
        public string CaptionRememberMe { get { return GetCaption(); } }
        public string CaptionProxy { get { return GetCaption(); } }
        public string CaptionStreaming { get { return GetCaption(); } }
        public string CaptionRefresh { get { return GetCaption(); } }

        /// <summary>
        /// Sets every caption to the loaded culture's text and tells the form.
        /// </summary>
        public void AssignCaptions()
        {
            for (int i = 0; i < CaptionTexts.GetLength(0); i++)
            {
                captions[CaptionTexts[i, 0]] = ResourceManager.GetCultureSpecificValues(CaptionTexts[i, 1]);
                RaisePropertyChanged(CaptionTexts[i, 0]);
            }
        }

        string GetCaption([CallerMemberName] string name = null)
        {
            string caption;
            return captions.TryGetValue(name, out caption) ? caption : string.Empty;
        }

        #endregion

        #region Login

        /// <summary>
        /// One login round. Clears the errors and User's last answer; with validateFields checks
        /// the fields; with errors raises evSendLoginRequest at once. On the first request of a
        /// password change or of an SSO login (firstRequest) while second-level authentication
        /// is ON, raises evSendChangePwd2FARequestFirst instead of asking the service. Otherwise
        /// sends the login (forceLogin ends a session open elsewhere; isSSO sends the SSO token
        /// in place of the password; in change-password mode the new password goes too), stores
        /// the answer in User and objDtPreferences, turns a refusal into an error and raises
        /// evSendLoginRequest.
        /// </summary>
        public void ValidateLogin(bool forceLogin, bool validateFields, int productCode, bool firstRequest, bool isSSO)
        {
            ClearAllValidations();
            User.AuthCode = string.Empty;
            User.AuthMsg = string.Empty;

            if (validateFields)
                ValidateFields();

            if (HasErrors)
            {
                RaiseSendLoginRequest();
                return;
            }

            if (firstRequest && (IsChangePwdMandatory || isSSO) && ConfigManager.CONST_SECONDLEVEL_AUTH_STATUS == "ON")
            {
                if (evSendChangePwd2FARequestFirst != null)
                    evSendChangePwd2FARequestFirst();
                return;
            }

            string strNewPassword = IsChangePwdMandatory && !isSSO ? NewPassword : string.Empty;
            SLDataSet request = ServiceManager.CreateRequestData(
                "GroupId", GroupId.Trim(),
                "UserId", UserId.Trim(),
                "Password", isSSO ? string.Empty : Password,
                "NewPassword", strNewPassword,
                "ProductCode", productCode.ToString(CultureInfo.InvariantCulture),
                "ForceLogin", ServiceManager.ToFlag(forceLogin),
                "IsSSO", ServiceManager.ToFlag(isSSO),
                "SSOToken", isSSO ? SSOToken : string.Empty);

            ServiceManager.Send(ServiceOperations.Login, request, delegate(SLResponse response, Exception error)
            {
                try
                {
                    if (error != null)
                        throw error;
                    StoreLoginAnswer(response, isSSO);
                }
                catch (Exception ex)
                {
                    LogManager.WriteErrorLog("ClientLogin.cs", "ValidateLogin", ex);
                    AddError(FormErrors, "The login could not be completed: the service did not answer (" + ex.Message + ").");
                }
                RaiseSendLoginRequest();
            });
        }

        /// <summary>
        /// User takes the answer's code, message and the user's details; an accepted answer also
        /// gives objDtPreferences. A refusal becomes an error: 10007 (password expired) on
        /// NewPassword with the message master's 10007 text, an unknown user or a refused SSO
        /// token on UserId, anything else on Password. 10008 (logged in elsewhere) is not an
        /// error: the form decides.
        /// </summary>
        void StoreLoginAnswer(SLResponse response, bool isSSO)
        {
            User.AuthCode = response.ResponseCode ?? string.Empty;
            User.AuthMsg = response.ResponseMsg ?? string.Empty;

            SLDataRow row = ServiceManager.GetFirstRow(response.ResponseSLDataSet, "0");
            if (row != null)
            {
                User.UserId = ServiceManager.GetField(row, "UserId") ?? UserId.Trim();
                User.GroupId = ServiceManager.GetField(row, "GroupId") ?? GroupId.Trim();
                User.UserCode = ServiceManager.GetField(row, "UserCode");
                User.GroupCode = ServiceManager.GetField(row, "GroupCode");
                User.ManagerIP = ServiceManager.GetField(row, "ManagerIP");
                User.OCToken = ServiceManager.GetField(row, "OCToken");
                User.SSOEnabled = ServiceManager.IsFlagSet(ServiceManager.GetField(row, "SSOEnabled"));
                User.AuthVendorId = ServiceManager.GetField(row, "AuthVendorId") ?? "0";
            }

            if (response.ResponseStatus)
            {
                SLDataSet preferences = ServiceManager.CreateRequestData(
                    "GroupId", User.GroupId ?? GroupId.Trim(),
                    "UserId", User.UserId ?? UserId.Trim());
                SLDataTable table;
                if (response.ResponseSLDataSet == null || !response.ResponseSLDataSet.Tables.TryGetValue("1", out table) || table == null)
                    table = new SLDataTable();
                preferences.Tables["1"] = table;
                objDtPreferences = preferences;
            }

            if (User.AuthCode == "10007")
                AddError("NewPassword", ConfigManager.GetMessage("10007", User.AuthMsg));
            else if (!response.ResponseStatus && User.AuthCode != "10008")
            {
                string message = string.IsNullOrEmpty(User.AuthMsg) ? "The login was refused." : User.AuthMsg;
                AddError(isSSO || User.AuthCode == "10002" ? "UserId" : "Password", message);
            }
        }

        /// <summary>
        /// The field rules, with the message master's texts: group ID required when XPLAZA is ON
        /// (NNSL18); user ID required (NNSL3), at most 10 characters (NNSL4), letters and digits
        /// (NNSL5); password required (NNSL1). Changing the password: new password required
        /// (NNSL2), at most PASSWORD_LENGTH characters (NNSL6), not the old one (NNSL7); confirm
        /// password required (NNSL254) and equal to the new one (NNSL16).
        /// </summary>
        void ValidateFields()
        {
            if (ConfigManager.XPLAZA_ACTIVE_STATUS == "ON" && GroupId.Trim().Length == 0)
                AddError("GroupId", ConfigManager.GetMessage("NNSL18", "Please enter the Group ID."));

            string strUserId = UserId.Trim();
            if (strUserId.Length == 0)
                AddError("UserId", ConfigManager.GetMessage("NNSL3", "Please enter the User ID."));
            else if (strUserId.Length > 10)
                AddError("UserId", ConfigManager.GetMessage("NNSL4", "User ID cannot be longer than 10 characters."));
            else if (!UserIdPattern.IsMatch(strUserId))
                AddError("UserId", ConfigManager.GetMessage("NNSL5", "Invalid User ID."));

            if (Password.Length == 0)
                AddError("Password", ConfigManager.GetMessage("NNSL1", "Please enter the Password."));

            if (!IsChangePwdMandatory)
                return;

            int maxLength = ConfigManager.PASSWORD_LENGTH;
            if (NewPassword.Length == 0)
                AddError("NewPassword", ConfigManager.GetMessage("NNSL2", "Please enter the New Password."));
            else if (maxLength > 0 && NewPassword.Length > maxLength)
                AddError("NewPassword", ConfigManager.GetMessage("NNSL6", "Password cannot be longer than {0} characters.", maxLength));
            else if (NewPassword == Password)
                AddError("NewPassword", ConfigManager.GetMessage("NNSL7", "New Password must differ from the old password."));

            if (ConfirmPassword.Length == 0)
                AddError("ConfirmPassword", ConfigManager.GetMessage("NNSL254", "Please confirm the new password."));
            else if (ConfirmPassword != NewPassword)
                AddError("ConfirmPassword", ConfigManager.GetMessage("NNSL16", "New Password and Confirm Password do not match."));
        }

        void RaiseSendLoginRequest()
        {
            if (evSendLoginRequest != null)
                evSendLoginRequest();
        }

        /// <summary>
        /// Ends the user's session on the service (the answer is not awaited).
        /// </summary>
        public void SendLogoutReq()
        {
            string strUserId = string.IsNullOrEmpty(UserId) ? User.UserId : UserId.Trim();
            string strGroupId = string.IsNullOrEmpty(GroupId) ? User.GroupId : GroupId.Trim();
            ServiceManager.InvokeOperation(ServiceOperations.Module, ServiceOperations.Logout,
                ServiceManager.CreateRequestData("GroupId", strGroupId, "UserId", strUserId));
        }

        /// <summary>
        /// 0 to 4, see PasswordStrength.
        /// </summary>
        internal static int GetPasswordStrength(string strPassword)
        {
            if (string.IsNullOrEmpty(strPassword))
                return 0;

            int kinds = 0;
            if (strPassword.Any(char.IsLower)) kinds++;
            if (strPassword.Any(char.IsUpper)) kinds++;
            if (strPassword.Any(char.IsDigit)) kinds++;
            if (strPassword.Any(c => !char.IsLetterOrDigit(c))) kinds++;

            int score = kinds - 1;
            if (strPassword.Length >= 10)
                score++;
            if (strPassword.Length < 6)
                score = Math.Min(score, 1);
            else if (strPassword.Length < 8)
                score = Math.Min(score, 2);
            return Math.Max(0, Math.Min(4, score));
        }

        #endregion

        #region Errors

        public bool HasErrors
        {
            get { return errors.Count > 0; }
        }

        /// <summary>
        /// The messages of a property; null or "" gives the form's own.
        /// </summary>
        public IEnumerable GetErrors(string propertyName)
        {
            List<string> list;
            if (errors.TryGetValue(propertyName ?? FormErrors, out list))
                return list.ToList();
            return new List<string>();
        }

        /// <summary>
        /// Adds a message to the form's own errors.
        /// </summary>
        public void ShowErrorMsg(string strMsg)
        {
            AddError(FormErrors, strMsg);
        }

        public void ClearAllValidations()
        {
            List<string> names = errors.Keys.ToList();
            errors.Clear();
            foreach (string name in names)
                RaiseErrorsChanged(name);
        }

        void AddError(string propertyName, string message)
        {
            if (string.IsNullOrEmpty(message))
                return;
            List<string> list;
            if (!errors.TryGetValue(propertyName, out list))
                errors[propertyName] = list = new List<string>();
            if (!list.Contains(message))
            {
                list.Add(message);
                RaiseErrorsChanged(propertyName);
            }
        }

        void RaiseErrorsChanged(string propertyName)
        {
            if (ErrorsChanged != null)
                ErrorsChanged(this, new DataErrorsChangedEventArgs(propertyName));
        }

        #endregion

        #region Property changes

        /// <summary>
        /// Tells the form a property changed ("ThemeManager", "ResourceManager" ask bindings
        /// to read again).
        /// </summary>
        public void InvokeRaisePropertyChanged(string strPropertyName)
        {
            RaisePropertyChanged(strPropertyName);
        }

        /// <summary>
        /// Sets a field and tells the form when it changed; a string field never holds null.
        /// </summary>
        bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (typeof(T) == typeof(string) && value == null)
                value = (T)(object)string.Empty;
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
