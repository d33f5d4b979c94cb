using System;
using IxtaVel.Common.LanteTorWCF;
using SLDataContracts;

namespace IxtaVel.Common
{
    /// <summary>
    /// Second-level authentication: the user's second-factor settings and the check of a
    /// one-time code, both asked of the service.
    /// </summary>
    public class Authentication
    {
        public delegate void SetAuthenticationEvent(bool IsLoginLevel);
        public delegate void AuthenticationCompleteEvent(string strAuthMsg, bool bHideRegenerate);

        /// <summary>Raised when the settings are in User, with the flag SetAuthenticationStatus got.</summary>
        public event SetAuthenticationEvent evtSetAuthentication;

        /// <summary>Raised when a code was checked: the message is empty when it was right;
        /// bHideRegenerate says no new code may be asked for.</summary>
        public event AuthenticationCompleteEvent evtAuthenticationCompleteEvent;

        /// <summary>
        /// Reads User.UserId/GroupId's second-factor settings into User.AuthVendorId and
        /// User.SSOEnabled, then raises evtSetAuthentication(bIsLoginLevel). If the settings
        /// cannot be had, the second factor is asked for: SSOEnabled is cleared and the event
        /// says true.
        /// </summary>
        public void SetAuthenticationStatus(bool bIsLoginLevel)
        {
            SLDataSet request = ServiceManager.CreateRequestData("GroupId", User.GroupId, "UserId", User.UserId);
            ServiceManager.Send(ServiceOperations.GetAuthSettings, request, delegate(SLResponse response, Exception error)
            {
                bool flag = bIsLoginLevel;
                try
                {
                    if (error != null)
                        throw error;
                    if (!response.ResponseStatus)
                        throw new InvalidOperationException("The second-factor settings were refused: " + response.ResponseMsg);

                    SLDataRow row = ServiceManager.GetFirstRow(response.ResponseSLDataSet, "0");
                    User.AuthVendorId = ServiceManager.GetField(row, "AuthVendorId") ?? "0";
                    User.SSOEnabled = ServiceManager.IsFlagSet(ServiceManager.GetField(row, "SSOEnabled"));
                }
                catch (Exception ex)
                {
                    LogManager.WriteErrorLog("Authentication.cs", "SetAuthenticationStatus", ex);
                    User.SSOEnabled = false;
                    flag = true;
                }

                if (evtSetAuthentication != null)
                    evtSetAuthentication(flag);
            });
        }

        /// <summary>
        /// Has the service check the one-time code of the user (isLogin: asked during a login;
        /// the service does not need it) and raises evtAuthenticationCompleteEvent with its
        /// message ("" when right). A refusal without a message, or a failed call, gives a
        /// message of its own.
        /// </summary>
        public void AuthenticateUser(string strOTP, bool isLogin, string strUserId, string strGroupId, bool isChangePwdMandatory)
        {
            SLDataSet request = ServiceManager.CreateRequestData(
                "GroupId", strGroupId,
                "UserId", strUserId,
                "OTP", strOTP,
                "IsChangePwdMandatory", ServiceManager.ToFlag(isChangePwdMandatory));
            ServiceManager.Send(ServiceOperations.AuthenticateUser, request, delegate(SLResponse response, Exception error)
            {
                string message;
                bool hideRegenerate = false;
                if (error != null)
                {
                    LogManager.WriteErrorLog("Authentication.cs", "AuthenticateUser", error);
                    message = "The code could not be checked: the service did not answer. Please try again.";
                }
                else
                {
                    message = response.ResponseMsg ?? string.Empty;
                    if (!response.ResponseStatus && message.Length == 0)
                        message = "The code was not accepted.";
                    hideRegenerate = ServiceManager.IsFlagSet(ServiceManager.GetField(ServiceManager.GetFirstRow(response.ResponseSLDataSet, "0"), "HideRegenerate"));
                }

                if (evtAuthenticationCompleteEvent != null)
                    evtAuthenticationCompleteEvent(message, hideRegenerate);
            });
        }
    }
}
