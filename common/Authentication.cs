using System;
using IxtaVel.Common.LanteTorWCF;
using SLDataContracts;

namespace IxtaVel.Common
{
    /// <summary>Second-level authentication: the user's second-factor settings and the check of a one-time code.</summary>
    public class Authentication
    {
        public delegate void SetAuthenticationEvent(bool IsLoginLevel);
        public delegate void AuthenticationCompleteEvent(string strAuthMsg, bool bHideRegenerate);

        public event SetAuthenticationEvent evtSetAuthentication;

        /// <summary>Raised when a code was checked: the message is "" when it was right; bHideRegenerate: no new code may be asked for.</summary>
        public event AuthenticationCompleteEvent evtAuthenticationCompleteEvent;

        /// <summary>Reads the user's second-factor settings into User; without them the event says true (ask for it).</summary>
        public void SetAuthenticationStatus(bool bIsLoginLevel)
        {
            SLDataSet request = ServiceManager.CreateRequestData("GroupId", User.GroupId, "UserId", User.UserId);
            ServiceManager.Send(ServiceOperations.GetAuthSettings, request, "Authentication.cs", "SetAuthenticationStatus", delegate(SLResponse response)
            {
                if (!response.ResponseStatus)
                    throw new InvalidOperationException("The second-factor settings were refused: " + response.ResponseMsg);
                SLDataRow row = ServiceManager.GetFirstRow(response.ResponseSLDataSet, "0");
                User.AuthVendorId = ServiceManager.GetField(row, "AuthVendorId") ?? "0";
                User.SSOEnabled = ServiceManager.IsFlagSet(ServiceManager.GetField(row, "SSOEnabled"));
            }, delegate(Exception error)
            {
                if (error != null)
                    User.SSOEnabled = false;
                evtSetAuthentication?.Invoke(bIsLoginLevel || error != null);
            });
        }

        /// <summary>Has the service check the user's one-time code (isLogin is not needed).</summary>
        public void AuthenticateUser(string strOTP, bool isLogin, string strUserId, string strGroupId, bool isChangePwdMandatory)
        {
            SLDataSet request = ServiceManager.CreateRequestData("GroupId", strGroupId, "UserId", strUserId, "OTP", strOTP,
                "IsChangePwdMandatory", isChangePwdMandatory ? "1" : "0");
            string message = "The code could not be checked: the service did not answer. Please try again.";
            bool hideRegenerate = false;
            ServiceManager.Send(ServiceOperations.AuthenticateUser, request, "Authentication.cs", "AuthenticateUser", delegate(SLResponse response)
            {
                message = response.ResponseMsg ?? string.Empty;
                if (!response.ResponseStatus && message.Length == 0)
                    message = "The code was not accepted.";
                hideRegenerate = ServiceManager.IsFlagSet(ServiceManager.GetField(ServiceManager.GetFirstRow(response.ResponseSLDataSet, "0"), "HideRegenerate"));
            }, error => evtAuthenticationCompleteEvent?.Invoke(message, hideRegenerate));
        }
    }
}
