/*
 * Asks the user for a 100 MB isolated-storage quota in a C1Window and records the answer in
 * ConfigManager.ISOLATEDSTORAGEFLAG. The constructor fills the labels and text, and DisplayWindow
 * positions and shows the window. Each button sets the flag and closes the window, then raises
 * evtLandingpagehandler from a finally block, so the listener is notified even when a step failed.
 * IsEnoughSize can be called on its own to check whether the store already holds 100 MB and to set
 * the flag ON. Every method logs exceptions through LogManager instead of throwing.
 */
using System;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using C1.Silverlight;
using System.IO.IsolatedStorage;
using IxtaVel.Common;
using System.Text;

namespace IxtaVel
{
    public partial class StorageWindow : C1Window
    {
        public delegate void LandingPageEventHandler();
        /// <summary>
        /// Raised after either button's click has been handled, including when that handling threw.
        /// </summary>
        public event LandingPageEventHandler evtLandingpagehandler;

        public StorageWindow(UIElement targetValidation, double winWidth, double winHeight, string winHeader)
        {
            try
            {
                InitializeComponent();
                IsolatedStorageFile isoStorageFile = IsolatedStorageFile.GetUserStoreForApplication();
                
                // Long division truncates: a 5,767,168-byte quota / 1024 = 5632, then / 1024 = 5,
                // shown as "5 MB".
                lblCurrentQuotaVal.Content = (isoStorageFile.Quota / 1024) / 1024 + " MB";
                // The 100 MB shown matches the 104,857,600 bytes that IncreaseQuota targets (100 ×
                // 1,048,576).
                lblRequestedQuotaVal.Content = 100 + " MB";
                this.Width = winWidth;
                this.Height = winHeight;
                this.Header = "Can we use a bit more disk space?";

                txtMessage.Text = GetGeneralMessageForIsolatedStorage();
                txtBottomMessage.Text = "When you click on 'Increase Quota', you will see a silverlight dialog to increase quota.";

            }
            catch (Exception ex)
            {
                // A failure here is only logged, so the caller still gets a window whose labels
                // may be unset.
                LogManager.WriteErrorLog("StorageWindow.cs", "StorageWindow", ex);
            }
        }

        public void DisplayWindow(C1.Silverlight.Anchor windowAnchor, FrameworkElement referenceElement, C1.Silverlight.Anchor referenceAnchor, bool isModal, int timerMilliseconds)
        {
            try
            {
                // Position runs before Show or ShowModal so the window opens at its anchor.
                this.Position(windowAnchor, referenceElement, referenceAnchor);
                if (isModal)
                    ShowModal();
                else
                    Show();
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("StorageWindow.cs", "DisplayWindow", ex);
            }
        }

        private static string GetGeneralMessageForIsolatedStorage()
        {
            StringBuilder messageBuilder = new StringBuilder();
            try
            {
                messageBuilder.Append("To Improve the performance of the application, we would like your permission to store extra information on your hard drive.");
                messageBuilder.Append("This space will be used to improve the speed of the application, but also store diagnostic information");
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("StorageWindow.cs", "DisplayWindow", ex);
            }
            return messageBuilder.ToString();
        }

        private void btnProceed_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Silverlight only shows the quota prompt when IncreaseQuotaTo runs inside a
                // user-initiated handler like this click, so this request cannot move to the
                // constructor or to DisplayWindow.
                IncreaseQuota();
                this.Close();
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("StorageWindow.cs", "DisplayWindow", ex);
            }
            finally
            {
                if (evtLandingpagehandler != null)
                    evtLandingpagehandler();
            }
        }

        private void vwScripMaster_evtMainpagehandler()
        {

            if (evtLandingpagehandler != null)
                evtLandingpagehandler();
        }

        public bool IsEnoughSize()
        {
            bool hasEnoughSpace = false;
            try
            {
                IsolatedStorageFile isoStorageFile = IsolatedStorageFile.GetUserStoreForApplication();
                int sizeNeeded = 100;
                // Counts total capacity, free plus used, in whole megabytes by integer division:
                // 104,857,599 bytes gives 99 and fails the 100 MB check. A false result leaves the
                // flag unchanged.
                hasEnoughSpace = ((isoStorageFile.AvailableFreeSpace + isoStorageFile.UsedSize) / 1048576) >= sizeNeeded;

                if (hasEnoughSpace)
                    ConfigManager.ISOLATEDSTORAGEFLAG = "ON";

            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("StorageWindow.cs", "IsEnoughSize", ex);
            }

            return hasEnoughSpace;
        }
        private bool IncreaseQuota()
        {
            bool res = false;
            try
            {
                IsolatedStorageFile isoStorageFile = IsolatedStorageFile.GetUserStoreForApplication();

                int newQuota = 104857600;

                // increment is the shortfall between 100 MB and the current free space, and it is
                // added to Quota. With a 5,242,880-byte quota and 5,000,000 bytes free, increment
                // is 99,857,600 and the request is for 105,100,480 bytes.
                long increment = newQuota - isoStorageFile.AvailableFreeSpace;
                // The user may refuse the plug-in's question; then the flag goes OFF as with Not Now.
                res = isoStorageFile.IncreaseQuotaTo(isoStorageFile.Quota + increment);
                ConfigManager.ISOLATEDSTORAGEFLAG = res ? "ON" : "OFF";

            }
            catch (Exception ex)
            {
                // If IncreaseQuotaTo throws, res stays false and the flag keeps its previous
                // value.
                LogManager.WriteErrorLog("StorageWindow.cs", "IncreaseQuota", ex);
            }
            return res;
        }

        private void btnDontProceed_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // OFF is set before Close, so the flag is recorded even if closing throws.
                ConfigManager.ISOLATEDSTORAGEFLAG = "OFF";
                this.Close();
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("StorageWindow.cs", "btnDontProceed_Click", ex);
            }
            finally
            {
                if (evtLandingpagehandler != null)
                    evtLandingpagehandler();
            }
        }

    }
}
