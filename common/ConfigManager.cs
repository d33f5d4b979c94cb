using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Windows.Media.Imaging;
using IxtaVel.Common.LanteTorWCF;
using SLDataContracts;

namespace IxtaVel.Common
{
    /// <summary>The application parameters (each field takes the key of its name) and the message master.</summary>
    public static class ConfigManager
    {
        public delegate void LoadAppParamsHandler(bool bLoaded);

        /// <summary>Raised when LoadAppParams ends: true when the parameters were loaded.</summary>
        public static event LoadAppParamsHandler evLoadAppParams;

        public static string ACTIVEX_FLAG = string.Empty;
        public static int COLOUR_SCHEME;
        public static string CONST_SECONDLEVEL_AUTH_STATUS = string.Empty;
        public static string ECIPHER_GRIDSTATUS = string.Empty;
        public static string ECIPHER_STATUS = string.Empty;
        public static string ENABLE_FRAME_RATE_COUNTER = string.Empty;
        public static string FORCE_LOGOUT = string.Empty;
        public static string FORGOT_PWD_URL = string.Empty;
        public static string ISOLATEDSTORAGEFLAG = string.Empty;
        public static string LANTETOR_LOGINTYPE_INFO = string.Empty;
        public static string MAIN_PAGE_TITLE_SILVERLIGHT = string.Empty;
        public static int MAX_FRAME_RATE;
        /// <summary>The longest password; 0 means no limit.</summary>
        public static int PASSWORD_LENGTH;
        /// <summary>One or two header lines separated by '|'.</summary>
        public static string PRODUCT_NAME = string.Empty;
        public static string PWD_STRENGTH = string.Empty;
        public static string RESET_2FA_PASSWORD = string.Empty;
        public static string SECRET_QUEANS_STATUS = string.Empty;
        public static string SL_MULTIPLE_Cultures_ALLOWED = string.Empty;
        public static string SL_MULTIPLE_THEMES_ALLOWED = string.Empty;
        public static string UNLOCK_ACCOUNT = string.Empty;
        public static string VK_ACTIVE_STATUS = string.Empty;
        public static string XPLAZA_ACTIVE_STATUS = string.Empty;

        /// <summary>The product name as an image (ProductNameImage.txt), when the site has one.</summary>
        public static BitmapImage PRODUCT_NAME_IMAGE;

        /// <summary>Message texts by code.</summary>
        public static Dictionary<string, string> dMsgMaster = new Dictionary<string, string>();

        /// <summary>Loads both from the service; a failed call, a refusal or a value that does not fit gives false.</summary>
        public static void LoadAppParams()
        {
            ServiceManager.Send(ServiceOperations.GetAppParams, new SLDataSet(), "ConfigManager.cs", "LoadAppParams", delegate(SLResponse response)
            {
                if (!response.ResponseStatus)
                    throw new InvalidOperationException("The application parameters were refused: " + response.ResponseMsg);
                foreach (SLDataRow row in ServiceManager.GetRows(response.ResponseSLDataSet, "0"))
                    SetParameter(ServiceManager.GetField(row, "Key"), ServiceManager.GetField(row, "Value"));

                Dictionary<string, string> messages = new Dictionary<string, string>();
                foreach (SLDataRow row in ServiceManager.GetRows(response.ResponseSLDataSet, "1"))
                    messages[ServiceManager.GetField(row, "Code")] = ServiceManager.GetField(row, "Text") ?? string.Empty;
                dMsgMaster = messages;
            }, error => evLoadAppParams?.Invoke(error == null));
        }

        /// <summary>The message of a code, or the fallback, formatted with args.</summary>
        internal static string GetMessage(string code, string fallback, params object[] args)
        {
            string text;
            if (!dMsgMaster.TryGetValue(code, out text) || string.IsNullOrEmpty(text))
                text = fallback;
            try
            {
                return args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
            }
            catch (FormatException)
            {
                return text;
            }
        }

        /// <summary>Sets the string or int field named by the key (case ignored); other keys are the service's own.</summary>
        static void SetParameter(string key, string value)
        {
            FieldInfo field = typeof(ConfigManager).GetField(key.Trim(), BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            value = (value ?? string.Empty).Trim();
            if (field != null && field.FieldType == typeof(string))
                field.SetValue(null, value);
            else if (field != null && field.FieldType == typeof(int))
                field.SetValue(null, value.Length == 0 ? 0 : int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture));
        }
    }
}
