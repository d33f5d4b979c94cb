// Stand-in of the trading application's main page (IxtaVel.MainPage in IxtaVel.xap), shown after a login.
using System.Windows;
using System.Windows.Controls;
using C1.Silverlight;
using IxtaVel.Common;

namespace IxtaVel
{
    /// <summary>
    /// Shows who signed in and how (User.LoginMode 2 = Streaming, 1 = Refresh), and holds one of
    /// each control made for the application: ProductBrand, ClientLogoInner, Space and a
    /// ConfirmPassword opened for the typed new password, with its
    /// keypad when the site's VK_ACTIVE_STATUS is "Y".
    /// </summary>
    public partial class MainPage : UserControl
    {
        public MainPage()
        {
            InitializeComponent();
            txtUser.Text = string.IsNullOrEmpty(User.GroupId)
                ? "User: " + User.UserId
                : "User: " + User.UserId + " (group " + User.GroupId + ")";
            txtMode.Text = "Mode: " + ModeName(User.LoginMode);
        }

        private static string ModeName(int loginMode)
        {
            switch (loginMode)
            {
                case 2: return "Streaming";
                case 1: return "Refresh";
                default: return "unknown (" + loginMode + ")";
            }
        }

        private void btnChangePassword_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtNewPassword.Password))
            {
                txtConfirmResult.Text = "Type the new password first.";
                return;
            }
            txtConfirmResult.Text = string.Empty;
            ConfirmPassword confirm = new ConfirmPassword(txtNewPassword.Password, ConfigManager.VK_ACTIVE_STATUS == "Y");
            confirm.evCnfPwdClose += confirm_evCnfPwdClose;
            confirm.Position(Anchor.Center, LayoutRoot, Anchor.Center);
            confirm.ShowModal();
        }

        private void confirm_evCnfPwdClose(string strConfPwd, bool bResult)
        {
            txtConfirmResult.Text = bResult
                ? "New password confirmed (" + (strConfPwd ?? string.Empty).Length + " characters)."
                : "Password change cancelled.";
        }
    }
}
