namespace IxtaVel.Common.LanteTorWCF
{
    /// <summary>
    /// The module and operation codes of ProcessRequest, shared by the client and the server.
    /// Every request carries its values in RequestSLDataSet.Tables["0"].Rows[0] (field names
    /// below); answers come in ResponseCode, ResponseMsg, ResponseStatus and ResponseSLDataSet.
    /// Flags travel as "1"/"0".
    /// </summary>
    public static class ServiceOperations
    {
        public const string Module = "1";

        /// <summary>No fields. Answer: Tables["0"] rows Key/Value (application parameters),
        /// Tables["1"] rows Code/Text (message master).</summary>
        public const string GetAppParams = "100";

        /// <summary>GroupId, UserId, Password, NewPassword (empty unless the password is being
        /// changed), ProductCode, ForceLogin, IsSSO, SSOToken. Answer: ResponseCode = AuthCode,
        /// ResponseMsg = AuthMsg, ResponseStatus = accepted; Tables["0"] row UserId, GroupId,
        /// UserCode, GroupCode, ManagerIP, OCToken, SSOEnabled, AuthVendorId; Tables["1"] rows
        /// Key/Value, the user's preferences.</summary>
        public const string Login = "110";

        /// <summary>GroupId, UserId.</summary>
        public const string Logout = "120";

        /// <summary>The preferences data set as the login answered it (Tables["1"] rows Key/Value),
        /// with GroupId and UserId in Tables["0"].Rows[0].</summary>
        public const string SavePreferences = "130";

        /// <summary>GroupId, UserId. Answer: Tables["0"] row AuthVendorId, SSOEnabled.</summary>
        public const string GetAuthSettings = "140";

        /// <summary>GroupId, UserId, OTP, IsChangePwdMandatory. Answer: ResponseStatus, ResponseMsg
        /// (empty when the code is right), Tables["0"] row HideRegenerate.</summary>
        public const string AuthenticateUser = "141";

        /// <summary>No fields. Answer: ResponseMsg = the cipher type.</summary>
        public const string GetCipherType = "150";

        /// <summary>No fields. Answer: Tables["0"] rows sSecretQuestion, nSecretQuestCode.</summary>
        public const string GetSecretQuestions = "151";

        /// <summary>The forgot-password fields: GroupId, UserId, EmailId, SecretQuestionCode,
        /// SecretAnswer, SendMode. Answer: ResponseMsg, empty when the details match.</summary>
        public const string ValidateUser = "152";

        /// <summary>The forgot-password fields. SendMode 0/1/2 resets the password (sent to the
        /// user's e-mail); 9 answers message 11008 for a locked user; 99 answers empty.
        /// Answer: ResponseMsg, ResponseStatus.</summary>
        public const string ResetPassword = "153";

        /// <summary>The forgot-password fields. Unlocks the user. Answer: ResponseMsg.</summary>
        public const string UnlockAccount = "154";

        /// <summary>The forgot-password fields. Issues a new second-factor code. Answer: ResponseMsg.</summary>
        public const string ResetCipher = "155";
    }
}
