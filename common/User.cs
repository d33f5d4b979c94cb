using System;
using System.Collections.Generic;

namespace IxtaVel.Common
{
    /// <summary>The signed-in user and the session's shared details (the login answer's, the introduction file's).</summary>
    public static class User
    {
        /// <summary>The login answer's code (10000 accepted, 10006 password changed, 10007 expired, 10008 logged in elsewhere...).</summary>
        public static string AuthCode { get; set; }
        public static string AuthMsg { get; set; }

        /// <summary>Null until a login answer names the user.</summary>
        public static string UserId { get; set; }
        public static string GroupId { get; set; }
        public static string UserCode { get; set; }
        public static string GroupCode { get; set; }
        public static string ManagerIP { get; set; }
        public static string OCToken { get; set; }

        /// <summary>Second factor: enabled for the user, and its vendor ("0" none).</summary>
        public static bool SSOEnabled { get; set; }
        public static string AuthVendorId { get; set; }
        public static string CipherRespMsg { get; set; }
        public static bool IsLoginBySSOToken { get; set; }

        /// <summary>2 streaming, 1 refresh.</summary>
        public static int LoginMode { get; set; }
        public static PlatformID Platform { get; set; }
        public static string BrowserName { get; set; }

        public static HeaderData HeaderData { get; set; }
        public static string BrokerUrl { get; set; }
        public static string ClientBanner { get; set; }
        public static double MWFontSize { get; set; }
        public static List<MktTimingsNormal> MktTimingsNormal { get; set; }
        public static List<MktTimingsAMO> MktTimingsAMO { get; set; }
        public static List<ClientLinksDetails> ClientLinks { get; set; }
        public static List<ClientLinksDetails> ClientHelpInfo { get; set; }
        public static List<ClientLinksDetails> ClientHelpDesk { get; set; }
        public static List<ClientLinksDetails> ClientSSLCertificate { get; set; }
    }

    /// <summary>The client logo's header texts and their widest width.</summary>
    public class HeaderData
    {
        public List<IntroductionTextBoxObject> HeaderText { get; set; } = new List<IntroductionTextBoxObject>();
        public double Width { get; set; }
    }

    /// <summary>A text of the introduction, header or contact area, with its format as written in the file.</summary>
    public class IntroductionTextBoxObject
    {
        public string Text { get; set; }
        public string FontColor { get; set; }
        public string FontFamily { get; set; }
        public string FontSize { get; set; }
        public string FontWeight { get; set; }
        public string FontStyle { get; set; }
        public string Margin { get; set; }
        public string TextAlignment { get; set; }
        public string TextDecorations { get; set; }
        public string LineHeight { get; set; }
    }

    /// <summary>The broker's membership of one exchange.</summary>
    public class MembershipDetails
    {
        public string ExchangeName { get; set; }
        public string MemberId { get; set; }
        public string SId { get; set; }
        public string SName { get; set; }

        /// <summary>One line for a plain {Binding}: "NSE Member ID: 12345  SEBI Reg: INB123".</summary>
        public override string ToString()
        {
            string text = (ExchangeName + " Member ID: " + MemberId).Trim();
            if (!string.IsNullOrEmpty(SId))
                text += "  " + SName + SId;
            return text;
        }
    }

    /// <summary>The logout screen's labels and contact details, read from the introduction file.</summary>
    public static class LogoutTextBoxObject
    {
        public static string LogOutLabel1 { get; set; }
        public static string LogOutLabel2 { get; set; }
        public static string LogOutLabel3 { get; set; }
        public static string LogOutLabel4 { get; set; }
        public static List<IntroductionTextBoxObject> ContactNumber { get; set; } = new List<IntroductionTextBoxObject>();
        public static List<ContactHyperlinkObject> FeedbackEmail { get; set; } = new List<ContactHyperlinkObject>();
        public static List<ContactHyperlinkObject> Website { get; set; } = new List<ContactHyperlinkObject>();
    }

    /// <summary>A contact link (e-mail or web site) with its layout values as text.</summary>
    public class ContactHyperlinkObject
    {
        public string Tag { get; set; }
        public string Content { get; set; }
        public string FontSize { get; set; }
        public string Height { get; set; }
        public string Width { get; set; }
        public string Margin { get; set; }
        public string HorizontalAlignment { get; set; }
    }

    /// <summary>An exchange's normal session times (a market-timings grid row).</summary>
    public class MktTimingsNormal
    {
        public string Exchange { get; set; }
        public string NormalOpen { get; set; }
        public string NormalClose { get; set; }
    }

    /// <summary>An exchange's after-market-order times (a market-timings grid row).</summary>
    public class MktTimingsAMO
    {
        public string Exchange { get; set; }
        public string AMOOpen { get; set; }
        public string AMOClose { get; set; }
    }

    /// <summary>A client link, help entry or certificate: its text, target and optional image.</summary>
    public class ClientLinksDetails
    {
        public string DisplayText { get; set; }
        public string UriTag { get; set; }
        public string ImageSource { get; set; }
    }
}
