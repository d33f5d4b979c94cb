namespace IxtaVel.Common.LanteTorWCF
{
    /// <summary>
    /// ProcessRequest's module and operation codes, shared by client and server. Request fields go in
    /// RequestSLDataSet.Tables["0"].Rows[0]; "T0"/"T1" below are the answer's Tables["0"]/["1"]. Flags are "1"/"0".
    /// </summary>
    public static class ServiceOperations
    {
        public const string Module = "1";

        /// <summary>No fields. T0 rows Key/Value (application parameters), T1 rows Code/Text (message master).</summary>
        public const string GetAppParams = "100";

        /// <summary>GroupId, UserId, Password, NewPassword ("" unless changing it), ProductCode, ForceLogin, IsSSO,
        /// SSOToken. ResponseCode = AuthCode, ResponseMsg = AuthMsg, ResponseStatus = accepted; T0 row UserId, GroupId,
        /// UserCode, GroupCode, ManagerIP, OCToken, SSOEnabled, AuthVendorId; T1 rows Key/Value (preferences).</summary>
        public const string Login = "110";

        /// <summary>GroupId, UserId.</summary>
        public const string Logout = "120";

        /// <summary>GroupId, UserId; the login's preferences in Tables["1"] rows Key/Value.</summary>
        public const string SavePreferences = "130";

        /// <summary>GroupId, UserId. T0 row AuthVendorId, SSOEnabled.</summary>
        public const string GetAuthSettings = "140";

        /// <summary>GroupId, UserId, OTP, IsChangePwdMandatory. ResponseStatus, ResponseMsg ("" when right), T0 row
        /// HideRegenerate.</summary>
        public const string AuthenticateUser = "141";

        /// <summary>No fields. ResponseMsg = the cipher type.</summary>
        public const string GetCipherType = "150";

        /// <summary>No fields. T0 rows sSecretQuestion, nSecretQuestCode.</summary>
        public const string GetSecretQuestions = "151";

        /// <summary>Forgot-password fields: GroupId, UserId, EmailId, SecretQuestionCode, SecretAnswer, SendMode.
        /// ResponseMsg, "" when the details match.</summary>
        public const string ValidateUser = "152";

        /// <summary>Forgot-password fields. SendMode 0/1/2 resets the password and/or PTN (mailed); 9 answers 11008
        /// for a locked user; 99 answers "". ResponseMsg, ResponseStatus.</summary>
        public const string ResetPassword = "153";

        /// <summary>Forgot-password fields. Unlocks the user. ResponseMsg.</summary>
        public const string UnlockAccount = "154";

        /// <summary>Forgot-password fields, or GroupId and UserId of a user past the password (the
        /// second-factor window). Issues a new second-factor code. ResponseMsg.</summary>
        public const string ResetCipher = "155";
    }
}
