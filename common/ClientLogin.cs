/*
 * A login form's view model: it holds the typed fields, checks them, sends one login request per
 * round and keeps the errors the form shows. Each field setter goes through SetField, which tells
 * the bindings about the change. ValidateLogin first clears old errors and the previous AuthCode
 * and AuthMsg, then checks the fields. It then does one of three things: it stops, it hands off to
 * the second-factor step, or it passes a Login request to ServiceManager.Send with
 * StoreLoginAnswer as the answer's handler. StoreLoginAnswer fills User, keeps the preferences and
 * turns refusals into field errors. Errors live in one dictionary keyed by property name, and
 * every change to it raises ErrorsChanged so the INotifyDataErrorInfo bindings read them again.
 */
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
    /// <summary>The login form's view model: its fields, their checks and the login request.</summary>
    public class ClientLogin : ViewModelBase, INotifyDataErrorInfo
    {
        public delegate void SendLoginRequest();
        public delegate void SendChangePwd2FARequestFirst();

        /// <summary>Raised when a ValidateLogin round ends: its answer is in User and its errors here.</summary>
        public event SendLoginRequest evSendLoginRequest;

        /// <summary>Raised instead when the second factor must be passed before the request is sent.</summary>
        public event SendChangePwd2FARequestFirst evSendChangePwd2FARequestFirst;

        /// <summary>
        /// Raised once for each property whose message list gained a message or was emptied by
        /// ClearAllValidations.
        /// </summary>
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        const string FormErrors = "";
        /// <summary>
        /// Accepts 1 to 10 ASCII letters or digits. ValidateFields checks emptiness and length
        /// first, so a failure here means a character outside that set, such as "_" or "é".
        /// </summary>
        static readonly Regex UserIdPattern = new Regex("^[a-zA-Z0-9]{1,10}$");

        /// <summary>The captions' English texts; each one's property is "Caption" + the text without spaces.</summary>
        static readonly string[] CaptionTexts =
        {
            "Proxy IP", "Proxy Port", "Proxy User Id", "ActiveX", "Remember Proxy", "Clear", "Login", "Virtual Keypad", "Group ID",
            "User ID", "Password", "New Password", "Confirm Password", "Forgot Password", "Remember Me", "Proxy", "Streaming", "Refresh"
        };

        /// <summary>
        /// Maps a property name to its messages. A key exists only while it holds at least one
        /// message, because AddError adds a message right after creating a list and
        /// ClearAllValidations removes every key at once; HasErrors relies on this.
        /// </summary>
        readonly Dictionary<string, List<string>> errors = new Dictionary<string, List<string>>();

        // The fields come first: the validation window lists errors in property order.
        public string GroupId { get; set { SetField(ref field, value); } } = string.Empty;
        public string UserId { get; set { SetField(ref field, value); } } = string.Empty;
        public string Password { get; set { SetField(ref field, value); } } = string.Empty;

        public string NewPassword
        {
            get;
            set
            {
                // PasswordStrength is computed from NewPassword, so the form is told to read it
                // again whenever SetField reports that the value changed.
                if (SetField(ref field, value))
                    RaisePropertyChanged("PasswordStrength");
            }
        } = string.Empty;

        public string ConfirmPassword { get; set { SetField(ref field, value); } } = string.Empty;
        public string ProxyIP { get; set { SetField(ref field, value); } } = string.Empty;
        public string ProxyPort { get; set { SetField(ref field, value); } } = string.Empty;
        public string ProxyUserId { get; set { SetField(ref field, value); } } = string.Empty;
        public string ProxyPassword { get; set { SetField(ref field, value); } } = string.Empty;
        public bool? ProxyEnabled { get; set { SetField(ref field, value); } } = false;
        public bool? ActiveXFlag { get; set { SetField(ref field, value); } } = false;
        public string SSOToken { get; set { SetField(ref field, value); } } = string.Empty;

        /// <summary>True while the change-password fields are open: the login also changes the password.</summary>
        public bool IsChangePwdMandatory { get; set { SetField(ref field, value); } }

        /// <summary>0 to 4: a point per kind of character beyond the first, one from 10 characters; capped for short ones.</summary>
        public int PasswordStrength
        {
            get
            {
                string password = NewPassword;
                if (password.Length == 0)
                    return 0;
                // Counts one point for each kind of character present (lower, upper, digit,
                // other), subtracts 1, and adds 1 at 10 or more characters. For "Abc12345" that is
                // 3 - 1 = 2. A password made only of letters without case, such as Chinese ones,
                // counts no kind and gives -1.
                int score = (password.Any(char.IsLower) ? 1 : 0) + (password.Any(char.IsUpper) ? 1 : 0) + (password.Any(char.IsDigit) ? 1 : 0)
                    + (password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0) - 1 + (password.Length >= 10 ? 1 : 0);
                // The cap is 1 below 6 characters, 2 for 6 or 7, and 4 from 8, so it is never 3.
                // "abc!" scores 1 and is capped at 1. "Abc12345" keeps its 2. "Password#2024"
                // scores 4 - 1 + 1 = 4. Math.Max lifts a negative score to 0.
                return Math.Max(0, Math.Min(password.Length < 6 ? 1 : password.Length < 8 ? 2 : 4, score));
            }
        }

        /// <summary>The user's preferences as the last accepted login returned them, ready to save.</summary>
        public SLDataSet objDtPreferences { get; set; }

        /// <summary>
        /// Each caption passes its own property name through CallerMemberName. GetCaption then
        /// finds the text whose spaces-removed form matches, for example CaptionProxyIP and "Proxy
        /// IP".
        /// </summary>
        public string CaptionProxyIP => GetCaption();
        public string CaptionProxyPort => GetCaption();
        public string CaptionProxyUserId => GetCaption();
        public string CaptionActiveX => GetCaption();
        public string CaptionRememberProxy => GetCaption();
        public string CaptionClear => GetCaption();
        public string CaptionLogin => GetCaption();
        public string CaptionVirtualKeypad => GetCaption();
        public string CaptionGroupID => GetCaption();
        public string CaptionUserID => GetCaption();
        public string CaptionPassword => GetCaption();
        public string CaptionNewPassword => GetCaption();
        public string CaptionConfirmPassword => GetCaption();
        public string CaptionForgotPassword => GetCaption();
        public string CaptionRememberMe => GetCaption();
        public string CaptionProxy => GetCaption();
        public string CaptionStreaming => GetCaption();
        public string CaptionRefresh => GetCaption();

        /// <summary>Tells the form to read every caption again, in the loaded culture.</summary>
        public void AssignCaptions()
        {
            foreach (string text in CaptionTexts)
                RaisePropertyChanged("Caption" + text.Replace(" ", string.Empty));
        }

        string GetCaption([CallerMemberName] string name = null)
        {
            // First throws InvalidOperationException when no text matches. A new caption property
            // therefore needs its text in CaptionTexts, with the same spelling once the spaces are
            // taken out.
            return ResourceManager.GetCultureSpecificValues(CaptionTexts.First(text => "Caption" + text.Replace(" ", string.Empty) == name));
        }

        /// <summary>
        /// One login round: checks the fields, then, unless there are errors or the second factor must come first, sends the
        /// login (forceLogin ends a session elsewhere; isSSO sends the token, not the password) and stores the answer.
        /// </summary>
        public void ValidateLogin(bool forceLogin, bool validateFields, int productCode, bool firstRequest, bool isSSO)
        {
            // Every round starts with no errors and no AuthCode or AuthMsg, so a round that stops
            // before sending never leaves the form reading the previous round's code.
            ClearAllValidations();
            User.AuthCode = string.Empty;
            User.AuthMsg = string.Empty;

            // When validateFields is false, the errors were just cleared, so HasErrors is false
            // and the round always goes on to the second-factor check or the request.
            if (validateFields)
                ValidateFields();

            if (HasErrors)
            {
                // The form is told at once, so it can show the field errors; no request is sent
                // and User.AuthCode stays empty.
                evSendLoginRequest?.Invoke();
                return;
            }

            // The hand-off happens only on a first request, only when the password is being
            // changed or SSO is used, and only while the setting is "ON". A later call with
            // firstRequest false passes this check and sends the request.
            if (firstRequest && (IsChangePwdMandatory || isSSO) && ConfigManager.CONST_SECONDLEVEL_AUTH_STATUS == "ON")
            {
                evSendChangePwd2FARequestFirst?.Invoke();
                return;
            }

            // The ids are trimmed, but the passwords are sent exactly as typed, spaces included.
            // An SSO login sends the token and leaves both passwords empty. ProductCode uses the
            // invariant culture, so 12 always becomes "12".
            SLDataSet request = ServiceManager.CreateRequestData(
                "GroupId", GroupId.Trim(),
                "UserId", UserId.Trim(),
                "Password", isSSO ? string.Empty : Password,
                "NewPassword", IsChangePwdMandatory && !isSSO ? NewPassword : string.Empty,
                "ProductCode", productCode.ToString(CultureInfo.InvariantCulture),
                "ForceLogin", forceLogin ? "1" : "0",
                "IsSSO", isSSO ? "1" : "0",
                "SSOToken", isSSO ? SSOToken : string.Empty);
            // isSSO is captured for the answer handler. The second delegate raises
            // evSendLoginRequest every time it is called, and adds a form error first only when it
            // is given an exception.
            ServiceManager.Send(ServiceOperations.Login, request, "ClientLogin.cs", "ValidateLogin", response => StoreLoginAnswer(response, isSSO), delegate(Exception error)
            {
                if (error != null)
                    AddError(FormErrors, "The login could not be completed: the service did not answer (" + error.Message + ").");
                evSendLoginRequest?.Invoke();
            });
        }

        /// <summary>User takes the answer; a refusal becomes an error, except 10008 (logged in elsewhere): the form decides.</summary>
        void StoreLoginAnswer(SLResponse response, bool isSSO)
        {
            // Null codes become empty strings, so the comparisons with "10007" and "10008" below
            // always see a string.
            User.AuthCode = response.ResponseCode ?? string.Empty;
            User.AuthMsg = response.ResponseMsg ?? string.Empty;

            // When the answer has no first row, User keeps its earlier values except for the
            // codes. The ids fall back to the trimmed typed ones and AuthVendorId falls back to
            // "0".
            SLDataRow row = ServiceManager.GetFirstRow(response.ResponseSLDataSet, "0");
            if (row != null)
            {
                User.UserId = (string)row["UserId"] ?? UserId.Trim();
                User.GroupId = (string)row["GroupId"] ?? GroupId.Trim();
                User.UserCode = (string)row["UserCode"];
                User.GroupCode = (string)row["GroupCode"];
                User.ManagerIP = (string)row["ManagerIP"];
                User.OCToken = (string)row["OCToken"];
                User.SSOEnabled = ServiceManager.IsFlagSet((string)row["SSOEnabled"]);
                User.AuthVendorId = (string)row["AuthVendorId"] ?? "0";
            }

            // Preferences are stored only for an accepted answer. Table "1" is copied into a new
            // set that carries the ids, and an answer without that table still gives an empty
            // table "1".
            if (response.ResponseStatus)
            {
                SLDataSet preferences = ServiceManager.CreateRequestData(
                    "GroupId", User.GroupId ?? GroupId.Trim(),
                    "UserId", User.UserId ?? UserId.Trim());
                SLDataTable table;
                response.ResponseSLDataSet.Tables.TryGetValue("1", out table);
                preferences.Tables["1"] = table ?? new SLDataTable();
                objDtPreferences = preferences;
            }

            // 10007 is checked before ResponseStatus, so its message goes on NewPassword even in
            // an accepted answer. For other refusals, SSO and code 10002 mark UserId and anything
            // else marks Password. For example, "10001" without SSO marks Password, and an empty
            // AuthMsg gives the default text.
            if (User.AuthCode == "10007")
                AddError("NewPassword", ConfigManager.GetMessage("10007", User.AuthMsg));
            else if (!response.ResponseStatus && User.AuthCode != "10008")
            {
                string message = string.IsNullOrEmpty(User.AuthMsg) ? "The login was refused." : User.AuthMsg;
                AddError(isSSO || User.AuthCode == "10002" ? "UserId" : "Password", message);
            }
        }

        /// <summary>The field rules, with the message master's texts.</summary>
        void ValidateFields()
        {
            // Group ID is required only while XPLAZA_ACTIVE_STATUS is "ON".
            if (ConfigManager.XPLAZA_ACTIVE_STATUS == "ON" && GroupId.Trim().Length == 0)
                AddError("GroupId", ConfigManager.GetMessage("NNSL18", "Please enter the Group ID."));

            string strUserId = UserId.Trim();
            // At most one message per field: the first rule that fails, in this order.
            if (strUserId.Length == 0)
                AddError("UserId", ConfigManager.GetMessage("NNSL3", "Please enter the User ID."));
            else if (strUserId.Length > 10)
                AddError("UserId", ConfigManager.GetMessage("NNSL4", "User ID cannot be longer than 10 characters."));
            else if (!UserIdPattern.IsMatch(strUserId))
                AddError("UserId", ConfigManager.GetMessage("NNSL5", "Invalid User ID."));

            // The password is not trimmed, so a password of spaces passes this check.
            if (Password.Length == 0)
                AddError("Password", ConfigManager.GetMessage("NNSL1", "Please enter the Password."));

            // The new-password and confirm rules apply only while the change-password fields are
            // open.
            if (!IsChangePwdMandatory)
                return;

            // A PASSWORD_LENGTH of 0 or less turns the length check off. With 12, a 13-character
            // new password gets NNSL6.
            int maxLength = ConfigManager.PASSWORD_LENGTH;
            if (NewPassword.Length == 0)
                AddError("NewPassword", ConfigManager.GetMessage("NNSL2", "Please enter the New Password."));
            else if (maxLength > 0 && NewPassword.Length > maxLength)
                AddError("NewPassword", ConfigManager.GetMessage("NNSL6", "Password cannot be longer than {0} characters.", maxLength));
            else if (NewPassword == Password)
                AddError("NewPassword", ConfigManager.GetMessage("NNSL7", "New Password must differ from the old password."));

            // These checks run whatever NewPassword's result was, so both fields can show an error
            // at the same time.
            if (ConfirmPassword.Length == 0)
                AddError("ConfirmPassword", ConfigManager.GetMessage("NNSL254", "Please confirm the new password."));
            else if (ConfirmPassword != NewPassword)
                AddError("ConfirmPassword", ConfigManager.GetMessage("NNSL16", "New Password and Confirm Password do not match."));
        }

        /// <summary>Ends the user's session on the service (the answer is not awaited).</summary>
        public void SendLogoutReq()
        {
            // IsNullOrEmpty does not treat spaces as empty, so a field holding only spaces sends
            // "" rather than falling back to User's id.
            string strUserId = string.IsNullOrEmpty(UserId) ? User.UserId : UserId.Trim();
            string strGroupId = string.IsNullOrEmpty(GroupId) ? User.GroupId : GroupId.Trim();
            ServiceManager.InvokeOperation(ServiceOperations.Module, ServiceOperations.Logout,
                ServiceManager.CreateRequestData("GroupId", strGroupId, "UserId", strUserId));
        }

        public bool HasErrors
        {
            get { return errors.Count > 0; }
        }

        /// <summary>The messages of a property; null or "" gives the form's own.</summary>
        public IEnumerable GetErrors(string propertyName)
        {
            List<string> list;
            // A copy is returned, so later AddError calls never change a list that a binding
            // already holds. An unknown name gives an empty list, and null maps to the form's own
            // key.
            return errors.TryGetValue(propertyName ?? FormErrors, out list) ? list.ToList() : new List<string>();
        }

        public void ShowErrorMsg(string strMsg)
        {
            AddError(FormErrors, strMsg);
        }

        public void ClearAllValidations()
        {
            // The keys are copied before Clear so that each property that had errors gets one
            // notice once the dictionary is empty; the bindings then drop its messages. Properties
            // that had no errors get no notice.
            List<string> names = errors.Keys.ToList();
            errors.Clear();
            foreach (string name in names)
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(name));
        }

        void AddError(string propertyName, string message)
        {
            // Null or empty messages are dropped, which keeps every key non-empty.
            if (string.IsNullOrEmpty(message))
                return;
            List<string> list;
            if (!errors.TryGetValue(propertyName, out list))
                errors[propertyName] = list = new List<string>();
            // The same message added twice is stored once and raises no second notice.
            if (!list.Contains(message))
            {
                list.Add(message);
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            }
        }

        /// <summary>Tells the form a property changed ("ThemeManager", "ResourceManager": read the bindings again).</summary>
        public void InvokeRaisePropertyChanged(string strPropertyName)
        {
            RaisePropertyChanged(strPropertyName);
        }
    }
}
