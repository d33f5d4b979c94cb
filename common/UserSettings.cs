using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using IxtaVel.Common.LanteTorWCF;
using SLDataContracts;

namespace IxtaVel.Common
{
    /// <summary>
    /// The forgot-password form's view model: the user's details and the service's forgot-password
    /// operations. Each operation puts the answer in ResponseMsg/ResponseStatus and raises its
    /// event; a failed call gives a message of its own and a false status.
    /// </summary>
    public class UserSettings : INotifyPropertyChanged
    {
        public delegate void SecretQuestionsLoaded();
        public delegate void RequestSent();
        public delegate void ValidateCipher();
        public delegate void GetCipherType();
        public delegate void ResetPwd();
        public delegate void UnlockAcc();
        public delegate void RegenCipher();

        public event SecretQuestionsLoaded evtSecretQuestionsLoaded;
        public event RequestSent evtRequestSent;
        public event ValidateCipher evtValidateCipher;
        public event GetCipherType evtGetCipherType;
        public event ResetPwd evtResetPwd;
        public event UnlockAcc evtUnlockAcc;
        public event RegenCipher evtRegenCipher;
        public event PropertyChangedEventHandler PropertyChanged;

        const string ServiceFailed = "The request could not be sent: the service did not answer. Please try again.";

        string groupId = string.Empty;
        string userId = string.Empty;
        string emailId = string.Empty;
        string secretAnswer = string.Empty;
        string secretQuestionCode = string.Empty;
        int sendMode;
        string responseMsg = string.Empty;
        bool responseStatus;

        public UserSettings()
        {
            BindableDataSources = new Dictionary<string, IEnumerable>();
        }

        public string GroupId
        {
            get { return groupId; }
            set { SetField(ref groupId, value ?? string.Empty, "GroupId"); }
        }

        public string UserId
        {
            get { return userId; }
            set { SetField(ref userId, value ?? string.Empty, "UserId"); }
        }

        public string EmailId
        {
            get { return emailId; }
            set { SetField(ref emailId, value ?? string.Empty, "EmailId"); }
        }

        public string SecretAnswer
        {
            get { return secretAnswer; }
            set { SetField(ref secretAnswer, value ?? string.Empty, "SecretAnswer"); }
        }

        public string SecretQuestionCode
        {
            get { return secretQuestionCode; }
            set { SetField(ref secretQuestionCode, value ?? string.Empty, "SecretQuestionCode"); }
        }

        /// <summary>0 password, 1 PTN, 2 both, 9 unlock the account, 99 reset the second factor.</summary>
        public int SendMode
        {
            get { return sendMode; }
            set { SetField(ref sendMode, value, "SendMode"); }
        }

        /// <summary>The last answer's message (the cipher type for GetECipherType).</summary>
        public string ResponseMsg
        {
            get { return responseMsg; }
            set { SetField(ref responseMsg, value ?? string.Empty, "ResponseMsg"); }
        }

        public bool ResponseStatus
        {
            get { return responseStatus; }
            set { SetField(ref responseStatus, value, "ResponseStatus"); }
        }

        /// <summary>Lists for the form's combo boxes: "TBData" the secret questions.</summary>
        public Dictionary<string, IEnumerable> BindableDataSources { get; set; }

        /// <summary>
        /// The site's second-factor cipher type, into ResponseMsg ("" if unknown); raises evtGetCipherType.
        /// </summary>
        public void GetECipherType()
        {
            Send(ServiceOperations.GetCipherType, new SLDataSet(), delegate(SLResponse response)
            {
                if (response == null)
                    ResponseMsg = string.Empty;
                evtGetCipherType?.Invoke();
            });
        }

        /// <summary>
        /// The secret questions into BindableDataSources["TBData"]; raises evtSecretQuestionsLoaded
        /// once they are there (not when the call failed).
        /// </summary>
        public void FillSecretQuestions()
        {
            Send(ServiceOperations.GetSecretQuestions, new SLDataSet(), delegate(SLResponse response)
            {
                if (response == null)
                    return;
                List<SecretQuestion> questions = new List<SecretQuestion>();
                foreach (SLDataRow row in ServiceManager.GetRows(response.ResponseSLDataSet, "0"))
                {
                    questions.Add(new SecretQuestion
                    {
                        sSecretQuestion = ServiceManager.GetField(row, "sSecretQuestion") ?? string.Empty,
                        nSecretQuestCode = ServiceManager.GetField(row, "nSecretQuestCode") ?? string.Empty
                    });
                }
                BindableDataSources["TBData"] = questions;
                evtSecretQuestionsLoaded?.Invoke();
            });
        }

        /// <summary>
        /// Checks the user's details; raises evtValidateCipher (ResponseMsg empty when they match).
        /// </summary>
        public void ValidateCipherForUser()
        {
            Send(ServiceOperations.ValidateUser, CreateDetails(), delegate(SLResponse response) { evtValidateCipher?.Invoke(); });
        }

        /// <summary>
        /// Asks for the reset that SendMode names; raises evtRequestSent, then evtResetPwd.
        /// </summary>
        public void ResetPasswordForUser()
        {
            Send(ServiceOperations.ResetPassword, CreateDetails(), delegate(SLResponse response)
            {
                evtRequestSent?.Invoke();
                evtResetPwd?.Invoke();
            });
        }

        /// <summary>Unlocks the user's account; raises evtUnlockAcc.</summary>
        public void UnlockAccount()
        {
            Send(ServiceOperations.UnlockAccount, CreateDetails(), delegate(SLResponse response) { evtUnlockAcc?.Invoke(); });
        }

        /// <summary>Has a new second-factor code issued; raises evtRegenCipher.</summary>
        public void ResetCipher()
        {
            Send(ServiceOperations.ResetCipher, CreateDetails(), delegate(SLResponse response) { evtRegenCipher?.Invoke(); });
        }

        /// <summary>
        /// Empties what the user typed and the last answer.
        /// </summary>
        public void ClearForgotPwdDetails()
        {
            GroupId = string.Empty;
            UserId = string.Empty;
            EmailId = string.Empty;
            SecretAnswer = string.Empty;
            ResponseMsg = string.Empty;
            ResponseStatus = false;
        }

        SLDataSet CreateDetails()
        {
            return ServiceManager.CreateRequestData(
                "GroupId", GroupId.Trim(),
                "UserId", UserId.Trim(),
                "EmailId", EmailId.Trim(),
                "SecretQuestionCode", SecretQuestionCode,
                "SecretAnswer", SecretAnswer,
                "SendMode", SendMode.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Sends an operation; the answer's message and status (or a failure message and false)
        /// are set before completed runs with the answer (null when the call failed).
        /// </summary>
        void Send(string operationCode, SLDataSet data, Action<SLResponse> completed)
        {
            ServiceManager.Send(operationCode, data, delegate(SLResponse response, Exception error)
            {
                if (error != null)
                {
                    LogManager.WriteErrorLog("UserSettings.cs", "operation " + operationCode, error);
                    ResponseMsg = ServiceFailed;
                    ResponseStatus = false;
                    response = null;
                }
                else
                {
                    ResponseMsg = response.ResponseMsg ?? string.Empty;
                    ResponseStatus = response.ResponseStatus;
                }
                completed(response);
            });
        }

        void SetField<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// A secret question as the forgot-password combo box shows it.
    /// </summary>
    public class SecretQuestion
    {
        public string sSecretQuestion { get; set; }
        public string nSecretQuestCode { get; set; }

        public override string ToString()
        {
            return sSecretQuestion;
        }
    }
}
