/*
 * Fetches footer link rows from a WCF service and turns them into hyperlink buttons in a stack
 * panel. The constructor starts the asynchronous request and subscribes Links_evtLinksLoaded to a
 * private event. The completion handler stores the returned data set in dsSLLinks and raises that
 * event. The event handler filters the rows by display mode, depending on whether a user id is
 * set, and passes them to CreateLinks, which styles each button and stores its navigation data in
 * the Tag. Clicking a button opens a modal dialog when running out of browser, or otherwise calls
 * a script function on the host page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using IxtaVel.Common;
using System.Text.RegularExpressions;
using System.Windows.Browser;
using System.IO.IsolatedStorage;
using C1.Silverlight;

namespace IxtaVel
{
    /// <summary>
    /// This class is used to display the links config in LanteTorLink.
    /// </summary>
    public partial class FooterLinks : UserControl
    {
        /// <summary>
        /// A private one-shot event raised once the link data set arrives; its only subscriber
        /// removes itself after running.
        /// </summary>
        delegate void LinksLoaded();
        event LinksLoaded evtLinksLoaded;
        /// <summary>
        /// Holds the service response. It stays null until the request completes, and
        /// Links_evtLinksLoaded does nothing while it is null.
        /// </summary>
        SLDataSet dsSLLinks = null;

        /// <summary>
        /// Constructor
        /// Used to get the Links.
        /// </summary>
        public FooterLinks()
        {
            InitializeComponent();

            // The request is asynchronous, so the rows are handled later in
            // objClient_GetLinksDetailCompleted rather than here.
            GetLinks();
            evtLinksLoaded += new LinksLoaded(Links_evtLinksLoaded);
        }

        /// <summary>
        ///  This function is used to create the Links based on DataSet. 
        /// </summary>
        private void Links_evtLinksLoaded()
        {

            try
            {
                // The rows live in table "0"; an empty table creates no buttons.
                if (dsSLLinks != null && dsSLLinks.Tables["0"].Rows.Count > 0)
                {
                    // Rows with mode "0" show for every visitor, "1" only when no user id is set,
                    // and "2" only when one is. For example, with a signed-in user, rows with
                    // modes 0, 1 and 2 yield buttons only for modes 0 and 2.
                    if (User.UserId == null)
                    {
                        var result = from x in dsSLLinks.Tables["0"].Rows.Values
                                     where (x["nDisplayMode"].ToString() == "1" || x["nDisplayMode"].ToString() == "0")
                                     select x;

                        if (result.Count() > 0)
                        {
                            CreateLinks(result);
                        }
                    }
                    else if (User.UserId != null)
                    {
                        var result = from x in dsSLLinks.Tables["0"].Rows.Values
                                     where (x["nDisplayMode"].ToString() == "2" || x["nDisplayMode"].ToString() == "0")
                                     select x;

                        if (result.Count() > 0)
                        {
                            CreateLinks(result);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("Links.xaml.cs", "Links_evtLinksLoaded", ex);
            }
            finally
            {
                // Removing a new delegate with the same target and method removes the one added in
                // the constructor. Because this runs in finally, it happens even after an error,
                // and any later raise finds evtLinksLoaded null.
                evtLinksLoaded -= new LinksLoaded(Links_evtLinksLoaded);
            }

        }

        /// <summary>
        /// To call IxtaVel service method which is used to get all the links.
        /// </summary>
        private void GetLinks()
        {
            try
            {
                WCFClient objClient = new WCFClient();
                objClient.GetLinksDetailCompleted += new EventHandler<IxtaVel.Common.LanteTorWCF.GetLinksDetailCompletedEventArgs>(objClient_GetLinksDetailCompleted);
                objClient.GetLinksDetailAsync();
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("Links.xaml.cs", "GetLinks", ex);
            }
        }

        /// <summary>
        /// This is used to get the info about Links
        /// </summary>
        void objClient_GetLinksDetailCompleted(object sender, IxtaVel.Common.LanteTorWCF.GetLinksDetailCompletedEventArgs e)
        {
            try
            {
                // Reading e.Result throws if the call failed; the catch below logs it and the
                // event is not raised.
                dsSLLinks = e.Result.ResponseSLDataSet;
                if (evtLinksLoaded != null)
                {
                    evtLinksLoaded();
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("Links.xaml.cs", "objClient_GetLinksMenuDetailCompleted", ex);
            }
        }

        /// <summary>
        /// To replace the special characters.
        /// </summary>
        private string RemoveSpecialCharacters(string str)
        {
            // Drops every run of characters other than ASCII letters, digits, underscore and dot,
            // so "Help & FAQ" becomes "HelpFAQ".
            return System.Text.RegularExpressions.Regex.Replace(str, "[^a-zA-Z0-9_.]+", "",RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// This function is used to create the links based on passed DataRow 
        /// </summary>
        private void CreateLinks(IEnumerable<SLDataRow> lstDataRow)
        {
            try
            {
               
                foreach (SLDataRow dr in lstDataRow)
                {
                    HyperlinkButton hyl=new HyperlinkButton();
                  
                    hyl.HorizontalAlignment= System.Windows.HorizontalAlignment.Left;
                    hyl.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                    hyl.Style = Application.Current.Resources["HyperlinkButtonFooter"] as Style;
                    hyl.Foreground = Application.Current.Resources["ForeWhite"] as Brush;
                    hyl.Margin = new Thickness(0, 3, 3, -2);

                    // Convert.ToString turns a null column value into an empty string, so the Tag
                    // entries are never null.
                    string sTarget = Convert.ToString(dr["sTarget"]);
                    string sNavigateURL = Convert.ToString(dr["sNavigateURL"]);
                    string sPopupParams = Convert.ToString(dr["sPopupParams"]);
                    string sDisplayName = Convert.ToString(dr["sDisplayName"]);
                    string sChildLinks = sDisplayName;
                    // The button text is the culture-specific lookup of the display name, while
                    // the Tag keeps the raw name.
                    hyl.Content = ResourceManager.GetCultureSpecificValues(sDisplayName);
                    hyl.Click += new RoutedEventHandler(hylLink_Click);

                    // hylLink_Click reads this Tag layout: [0] navigate URL, [1] cleaned display
                    // name, [2] popup parameters, [3] raw display name used as the dialog header.
                    string[] sTagItems = { sNavigateURL, RemoveSpecialCharacters(sDisplayName), sPopupParams, sChildLinks };
                    hyl.Tag = sTagItems;

                    // "RSS Reader" and "Chat" are special rows. The RSS one saves its URL into
                    // isolated storage under "RSSUrl", the Chat one builds a URL from the host
                    // source, and neither gets a footer button.
                    if (Convert.ToString(dr["sDisplayName"]) == "RSS Reader")
                    {
                        IsolatedStorageSettings iss = IsolatedStorageSettings.ApplicationSettings;
                        iss["RSSUrl"] = sNavigateURL;
                    }
                    else if (Convert.ToString(dr["sDisplayName"]) == "Chat")
                    {
                        string chatUrl = Application.Current.Host.Source.AbsoluteUri;
                        // Replaces the xap path in the host source with the aspx page and appends
                        // the current user's values as query parameters.
                        chatUrl = chatUrl.Replace("ClientBin/IxtaVel.xap", "IxtaVelAllied.aspx?MenuId=2000&UserID=" + User.UserId + "&GroupId=" + User.GroupId +
                                                "&OCToken=" + User.OCToken + "&ManagerId=" + User.ManagerIP + "&UserCode=" + User.UserCode + "&GroupCode=" + User.GroupCode + "&Product=LanteTor");
                    }
                    if (Convert.ToString(dr["sDisplayName"]) != "RSS Reader" && Convert.ToString(dr["sDisplayName"]) != "Chat")
                    {
                        this.stkpnlFooterLinks.Children.Add(hyl);
                    }

                }

            }
            catch (Exception ex)
            {
                // An exception stops the loop, so rows after a failing one get no button, while
                // buttons already added remain.
                LogManager.WriteErrorLog("Links.xaml.cs", "CreateLinks", ex);
            }

        }

        /// <summary>
        /// This function used to navigate to specified links 
        /// </summary>
        private void hylLink_Click(object sender, RoutedEventArgs e)
        {
            HyperlinkButton hyl = sender as HyperlinkButton;
            string[] sTagItems = hyl.Tag as string[];
            // Out of browser, the link is shown inside a modal window rather than handed to page
            // script.
            if (Application.Current.IsRunningOutOfBrowser)
            {
                    LanteTorAllied objAllied = new LanteTorAllied(sTagItems[0]);
                    objAllied.Header=sTagItems[3];
                    Grid rootPage = Application.Current.RootVisual as Grid;
                    // The window is sized 200 pixels smaller than the root grid in each dimension
                    // and centred on it; a 1000×700 root gives an 800×500 window.
                    objAllied.Height = rootPage.ActualHeight-200;
                    objAllied.Width = rootPage.ActualWidth-200;
                    objAllied.Position(Anchor.Center, rootPage, Anchor.Center);
                    objAllied.ShowModal();
            }
            else
            {
                HtmlWindow winmain = System.Windows.Browser.HtmlPage.Window;
                // Passes the URL, cleaned name and popup parameters to the page function
                // InvokeFooterMenusWithParams, with the last two arguments null.
                winmain.Invoke("InvokeFooterMenusWithParams", sTagItems[0], sTagItems[1], sTagItems[2], null, null);
            }
        }      
    }
}
