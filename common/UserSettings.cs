/*
 * Runs the forgot-password form's service calls. Each public operation builds its request, from
 * the form's fields where needed, and hands it to the private Send. When the answer arrives, Send
 * copies its message and status into ResponseMsg and ResponseStatus, or writes a fallback message
 * on failure. It then passes the answer, or null on failure, to the operation's callback, which
 * raises the matching event. ViewModelBase's SetField gives each property its change notice and
 * keeps string values from being null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using IxtaVel.Common.LanteTorWCF;
using SLDataContracts;

namespace IxtaVel.Common
{
    /// <summary>The forgot-password form's view model: each operation sets ResponseMsg/ResponseStatus and raises its event.</summary>
    public class UserSettings : ViewModelBase
    {
        /// <summary>
        /// Every event is raised from a completion callback after ResponseMsg and ResponseStatus
        /// hold the outcome, so handlers read the result from those properties rather than from
        /// arguments.
        /// </summary>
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

        /// <summary>
        /// These start as the empty string and are set through SetField, so they never hold null
        /// and CreateDetails can call Trim on them.
        /// </summary>
        public string GroupId { get; set { SetField(ref field, value); } } = string.Empty;
        public string UserId { get; set { SetField(ref field, value); } } = string.Empty;
        public string EmailId { get; set { SetField(ref field, value); } } = string.Empty;
        public string SecretAnswer { get; set { SetField(ref field, value); } } = string.Empty;
        public string SecretQuestionCode { get; set { SetField(ref field, value); } } = string.Empty;

        /// <summary>0 password, 1 PTN, 2 both, 9 unlock the account, 99 reset the second factor.</summary>
        public int SendMode { get; set { SetField(ref field, value); } }

        /// <summary>The last answer's message (the cipher type for GetECipherType).</summary>
        public string ResponseMsg { get; set { SetField(ref field, value); } } = string.Empty;
        public bool ResponseStatus { get; set { SetField(ref field, value); } }

        /// <summary>Lists for the form's combo boxes: "TBData" the secret questions.</summary>
        public Dictionary<string, IEnumerable> BindableDataSources { get; set; } = new Dictionary<string, IEnumerable>();

        /// <summary>The site's second-factor cipher type into ResponseMsg ("" if unknown).</summary>
        public void GetECipherType()
        {
            Send(ServiceOperations.GetCipherType, new SLDataSet(), delegate(SLResponse response)
            {
                // A failed call arrives here as null after Send wrote its fallback message. This
                // empties the message again, so the form sees an unknown type, and the event is
                // raised either way.
                if (response == null)
                    ResponseMsg = string.Empty;
                evtGetCipherType?.Invoke();
            });
        }

        /// <summary>The secret questions into BindableDataSources["TBData"]; raises nothing when the call failed.</summary>
        public void FillSecretQuestions()
        {
            Send(ServiceOperations.GetSecretQuestions, new SLDataSet(), delegate(SLResponse response)
            {
                if (response == null)
                    return;
                // Rows of table "0" come in row-key order; a missing field becomes "", and a
                // missing table gives an empty list.
                BindableDataSources["TBData"] = ServiceManager.GetRows(response.ResponseSLDataSet, "0").Select(row => new SecretQuestion
                {
                    sSecretQuestion = (string)row["sSecretQuestion"] ?? string.Empty,
                    nSecretQuestCode = (string)row["nSecretQuestCode"] ?? string.Empty
                }).ToList();
                evtSecretQuestionsLoaded?.Invoke();
            });
        }

        /// <summary>Checks the user's details (ResponseMsg "" when they match).</summary>
        public void ValidateCipherForUser()
        {
            // The event is raised even when the call failed, with ResponseStatus then false.
            Send(ServiceOperations.ValidateUser, CreateDetails(), response => evtValidateCipher?.Invoke());
        }

        /// <summary>Asks for the reset SendMode names; raises evtRequestSent, then evtResetPwd.</summary>
        public void ResetPasswordForUser()
        {
            Send(ServiceOperations.ResetPassword, CreateDetails(), delegate(SLResponse response)
            {
                // Both events fire from the same answer, evtRequestSent first, so handlers of
                // either see the same ResponseMsg.
                evtRequestSent?.Invoke();
                evtResetPwd?.Invoke();
            });
        }

        public void UnlockAccount()
        {
            Send(ServiceOperations.UnlockAccount, CreateDetails(), response => evtUnlockAcc?.Invoke());
        }

        /// <summary>Has a new second-factor code issued.</summary>
        public void ResetCipher()
        {
            Send(ServiceOperations.ResetCipher, CreateDetails(), response => evtRegenCipher?.Invoke());
        }

        public void ClearForgotPwdDetails()
        {
            // SecretQuestionCode and SendMode keep their values. Each assignment raises
            // PropertyChanged only if the value actually changes.
            GroupId = string.Empty;
            UserId = string.Empty;
            EmailId = string.Empty;
            SecretAnswer = string.Empty;
            ResponseMsg = string.Empty;
            ResponseStatus = false;
        }

        SLDataSet CreateDetails()
        {
            // The request is one row of table "0". SendMode goes as invariant text, so 9 is sent
            // as "9"; the question code and secret answer are not trimmed.
            return ServiceManager.CreateRequestData(
                "GroupId", GroupId.Trim(),
                "UserId", UserId.Trim(),
                "EmailId", EmailId.Trim(),
                "SecretQuestionCode", SecretQuestionCode,
                "SecretAnswer", SecretAnswer,
                "SendMode", SendMode.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Sends an operation; completed gets the answer, null when the call failed.</summary>
        void Send(string operationCode, SLDataSet data, Action<SLResponse> completed)
        {
            // This stays null unless the read callback runs to its end, which is how completed
            // learns that the call failed.
            SLResponse answer = null;
            ServiceManager.Send(operationCode, data, "UserSettings.cs", "operation " + operationCode, delegate(SLResponse response)
            {
                // If the call failed, ServiceManager skips this callback, and the error branch
                // below sets the message instead.
                ResponseMsg = response.ResponseMsg;
                ResponseStatus = response.ResponseStatus;
                answer = response;
            }, delegate(Exception error)
            {
                if (error != null)
                {
                    // This replaces anything the read step set, because an exception thrown inside
                    // read also arrives here as the error.
                    ResponseMsg = "The request could not be sent: the service did not answer. Please try again.";
                    ResponseStatus = false;
                }
                // This runs on both paths, after ResponseMsg and ResponseStatus are final.
                completed(answer);
            });
        }
    }

    /// <summary>The forms' view models' property changes.</summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Sets a field and tells the form when it changed; a string field never holds null.</summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // A null string is stored as "", so setting null on a field that already holds ""
            // counts as no change and raises nothing.
            if (typeof(T) == typeof(string) && value == null)
                value = (T)(object)string.Empty;
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            // CallerMemberName supplies the setting property's name, so each setter passes only
            // the field and the value.
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>A secret question as the forgot-password combo box shows it.</summary>
    public class SecretQuestion
    {
        public string sSecretQuestion { get; set; }
        public string nSecretQuestCode { get; set; }

        public override string ToString()
        {
            // A combo box with no display path shows this, the question text.
            return sSecretQuestion;
        }
    }
}
