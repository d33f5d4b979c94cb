/*
 * Boots the Silverlight client by showing a busy screen, starting several independent asynchronous
 * loads, and navigating to the login screen only after all of them have reported completion.
 * Introduction.xml is fetched and parsed into intro text, theme and culture lists, header, market
 * timings, membership, logout and client link data, much of it stored on the static User and
 * LogoutTextBoxObject holders. Finishing the XML starts the theme xap download, and together with
 * the application parameters it gates loading of the culture resource dictionary. Four completion
 * flags record progress, and the handlers call CheckAndNavigate directly or through
 * CheckAndLoadResourceDictionary, which navigates only on the first call after all four are set. A
 * product-name image is fetched alongside but is not waited for.
 */
using C1.Silverlight;
using GalaSoft.MvvmLight.Threading;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using IxtaVel.Common;
using System.Xml;
using System.Xml.Linq;
using System.Globalization;

namespace IxtaVel
{
    /// <summary>
    /// Start-up state lives in instance fields written by asynchronous callbacks; the completion
    /// flags below only ever change from false to true.
    /// </summary>
    public class App : Application
    {
        #region Properties ...
        /// <summary>
        /// Set by InitializeComponent so a repeated call does not load App.xaml a second time.
        /// </summary>
        private bool _contentLoaded;
        /// <summary>
        /// Set once Introduction.xml has been handled, whether parsing succeeded or fell back to
        /// the error text in the catch.
        /// </summary>
        private bool _loadxmlCompleted = false;
        /// <summary>
        /// Set when the theme xap has loaded; together with the parameters flag it also gates
        /// ResetColourScheme.
        /// </summary>
        private bool _loadThemesCompleted = false;
        /// <summary>
        /// Set only when ConfigManager reports a successful parameter load; a failure leaves it
        /// false and shows ApplicationError instead, so login is never reached.
        /// </summary>
        private bool _loadAppParamsCompleted = false;
        /// <summary>
        /// Set directly when multiple cultures are off, or by the resource dictionary loaded event
        /// on success.
        /// </summary>
        private bool _loadResourceDictionaryCompleted = false;
        /// <summary>
        /// Text of the MTimingsLabel element; stays empty when no such element is read.
        /// </summary>
        private string _marketTimingsLabel = string.Empty;
        private List<IntroductionTextBoxObject> _introductionscreenobjects;
        /// <summary>
        /// Header details read from the Introduction xml file.
        /// </summary>
        private HeaderData _headerDataobject;
        /// <summary>
        /// Isolated-storage key whose stored value, if present, names the theme to load instead of
        /// the XML default; strResourceFileName plays the same role for the culture resource.
        /// </summary>
        private string strThemeFileName = "Themes.txt";
        string strResourceFileName = "Resource.txt";

        /// <summary>
        /// Filled from the DefaultTheme and DefaultCulture elements of Introduction.xml and used as
        /// fallbacks when isolated storage holds no choice, so LoadThemes and LoadCultureResource
        /// must run after parsing.
        /// </summary>
        private string strDefaultThemeName = string.Empty;
        private string strDefaultCultureName = string.Empty;

        /// <summary>
        /// Dictionary to store Theme Display Names and Theme dll names
        /// Read from the Introduction xml file.
        /// </summary>
        Dictionary<string, string> _ThemeDetailsCollection;
        /// <summary>
        /// Dictionary to store Culture Display Names and Numeric Display Culture Values
        /// Read from the Introduction xml file.
        /// </summary>
        Dictionary<string, string> _CultureDetailsCollection;

        /// <summary>
        /// Membership rows built from MInfo elements and handed to the login screen.
        /// </summary>
        List<MembershipDetails> _memebrDetails;
        /// <summary>
        /// Latches the navigation to login so that later completion callbacks, such as a repeated
        /// parameter event, cannot navigate a second time.
        /// </summary>
        bool bCheckAndNavigateDone = false;

        #endregion

        #region COMMON FUNCTIONS ....

        [DebuggerNonUserCode()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            Application.LoadComponent(this, new Uri("/LoginScreen;component/App.xaml", UriKind.Relative));
        }
        /// <summary>
        /// Wires the lifetime events; all real start-up work begins in Application_Startup.
        /// </summary>
        public App()
        {
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException;

            this.InitializeComponent();
        }

        /// <summary>
        /// Load the app's starting page here
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            this.RootVisual = new Grid();
            // The User link lists are created here because LoadXml only adds to them and never
            // creates them.
            User.ClientHelpInfo = new List<ClientLinksDetails>();
            User.ClientLinks = new List<ClientLinksDetails>();
            User.ClientHelpDesk = new List<ClientLinksDetails>();
            User.ClientSSLCertificate = new List<ClientLinksDetails>();

            // Browser information from HtmlPage is read only when running in the browser; out of
            // browser the name is left empty.
            if (Application.Current.IsRunningOutOfBrowser)
                User.BrowserName = "";
            else
                User.BrowserName = HtmlPage.BrowserInformation.ProductName;
            if (Application.Current.IsRunningOutOfBrowser)
            {
                // Out of browser the window is maximized and kept on top, and an update check
                // starts whose result arrives in Current_CheckAndDownloadUpdateCompleted.
                Application.Current.MainWindow.WindowState = WindowState.Maximized;
                Application.Current.MainWindow.TopMost = true;
                Application.Current.CheckAndDownloadUpdateCompleted += new CheckAndDownloadUpdateCompletedEventHandler(Current_CheckAndDownloadUpdateCompleted);
                Application.Current.CheckAndDownloadUpdateAsync();
            }
            // The busy screen is shown first, then the asynchronous loads start; their callbacks
            // drive the rest of start-up.
            LoadBusyScreen();
            LoadXml();
            LoadProductNameImage();
            LoadConfigParams();
            // Navigates only if every stage has already finished; normally the flags are still
            // false here, and a later completion handler performs the navigation.
            CheckAndNavigate();
        }

        private void Current_CheckAndDownloadUpdateCompleted(object sender, CheckAndDownloadUpdateCompletedEventArgs e)
        {
            // When an update has been downloaded, the user is told to restart, and
            // ApplicationClose receives the button result.
            if (e.UpdateAvailable)
            {
                MELBERENMessageBox.Show("An application update has been downloaded. Restart the application to run the newer version.", "Application Update", C1MessageBoxButton.OK, C1MessageBoxIcon.Warning, ApplicationClose);
            }
        }
        private void ApplicationClose(MessageBoxResult result)
        {
            // Only an OK result closes the main window; any other result leaves the app running
            // the current version.
            if (result == MessageBoxResult.OK)
            {
                Application.Current.MainWindow.Close();
            }
        }
        /// <summary>
        /// Check if Params,Themes,XMl is loaded and goto login screen
        /// </summary>
        private void CheckAndNavigate()
        {
            // All four stage flags must be set and navigation not yet done. For example, if XML,
            // themes and parameters are done but the culture dictionary is still loading, this
            // call does nothing and the dictionary event calls again.
            if (_loadAppParamsCompleted == true && _loadThemesCompleted == true && _loadxmlCompleted == true && _loadResourceDictionaryCompleted == true && bCheckAndNavigateDone == false)
            {
                // Set before navigating so that a callback arriving during navigation cannot
                // repeat it; the resource event handler is detached because no later dictionary
                // load should re-enter here.
                bCheckAndNavigateDone = true;
                ResourceManager.evtResourceDictionaryLoaded -= ResourceManager_evtResourceDictionaryLoaded;
                this.RootVisual = new Grid();

                // The frame-rate settings read ConfigManager values, which are known to be loaded
                // only once the parameters flag is set.
                EnableFrameRateCounter();
                SetFrameRate();
                // The login screen receives everything gathered from the XML: intro text,
                // membership rows, market timings label, theme and culture lists and their
                // defaults.
                UINavigator.Navigate(new Login() { IntroductionScreenItemsSource = _introductionscreenobjects, MemberDetailsItemsSource = _memebrDetails, MarketTimingsLabel = _marketTimingsLabel, ThemeDetails = _ThemeDetailsCollection, DefaultThemeName = strDefaultThemeName, CultureDetails = _CultureDetailsCollection, DefaultCultureValue = strDefaultCultureName });
            }
        }

        public void CheckAndLoadResourceDictionary()
        {
            // Needs both the parameters, for SL_MULTIPLE_Cultures_ALLOWED, and the parsed XML, for
            // the default culture. Both completion handlers call this method, so the work runs in
            // whichever finishes second.
            if (_loadAppParamsCompleted == true && _loadxmlCompleted == true)
            {
                // Only the exact string ON enables per-culture resources; any other value installs
                // an empty dictionary and marks the stage complete at once.
                if (ConfigManager.SL_MULTIPLE_Cultures_ALLOWED == "ON")
                    LoadCultureResource();
                else
                {
                    ResourceManager.ResourceDictionary = new Dictionary<string, string>();
                    _loadResourceDictionaryCompleted = true;
                    CheckAndNavigate();
                }
            }
        }

        private static void SetFrameRate()
        {
            Settings settings = Application.Current.Host.Settings;
            // A value of zero or less leaves the plugin's own frame-rate limit unchanged.
            if (ConfigManager.MAX_FRAME_RATE > 0)
            {
                settings.MaxFrameRate = ConfigManager.MAX_FRAME_RATE;
            }
        }

        private static void EnableFrameRateCounter()
        {
            Settings settings = Application.Current.Host.Settings;
            // Only the exact string ON turns the counter on; any other value, including null,
            // turns it off.
            if (ConfigManager.ENABLE_FRAME_RATE_COUNTER == "ON")
            {
                settings.EnableFrameRateCounter = true;
            }
            else
            {
                settings.EnableFrameRateCounter = false;
            }
        }

        /// <summary>
        /// Called when the theme (xap) has been loaded asynchronously
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void loadxap_LoadXapCompleted(object sender, LoadXapCompletedEventArgs e)
        {
            // The first loaded assembly is asked to create Themes.ThemesCollection by name; the
            // instance is discarded, so only its construction matters.
            e.Assemblies[0].CreateInstance("Themes.ThemesCollection");
            _loadThemesCompleted = true;
            // ResetColourScheme applies the colour scheme here only if the parameters have also
            // arrived; otherwise the parameter handler applies it later.
            ResetColourScheme();
            CheckAndNavigate();
        }

        /// <summary>
        /// Load resource dictionary
        /// </summary>
        private void LoadCultureResource()
        {
            string strLoadFileName = string.Empty;
            // Check if Resource.txt is there in IsolatedStorage. 
            // If Resource.txt is there, then load the resourcedictionary from the IsolatedStorage
            // else load the default culture.
            if (ISManager<string>.Retrieve(strResourceFileName) != null)
                strLoadFileName = ISManager<string>.Retrieve(strResourceFileName);
            else
                strLoadFileName = strDefaultCultureName;

            // The handler is attached before the load starts so that a completion raised from
            // inside LoadResourceDictionary is not missed; CheckAndNavigate detaches it.
            ResourceManager.evtResourceDictionaryLoaded += ResourceManager_evtResourceDictionaryLoaded;
            ResourceManager.LoadResourceDictionary(strLoadFileName);
        }

        private void ResourceManager_evtResourceDictionaryLoaded(bool result)
        {
            // A failed dictionary load shows ApplicationError and leaves its flag false, so login
            // is never reached.
            if (result == true)
            {
                _loadResourceDictionaryCompleted = true;
                CheckAndNavigate();
            }
            else
                UINavigator.Navigate(new ApplicationError());
        }

        /// <summary>
        /// Run when the application is closing (e.g. the user or shell process navigates away from this page).
        /// Note that if the application is terminated abnormally (e.g. power off), this method is not guaranteed
        /// to be called; however, if this method does get called, it will be called on the UI thread.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Application_Exit(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Method for checking exceptions in the application
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // With a debugger attached, the exception is left unhandled so it breaks in the
            // debugger; otherwise it is marked handled to keep the plugin running and is reported
            // later on the dispatcher.
            if (!System.Diagnostics.Debugger.IsAttached)
            {
                e.Handled = true;
                Deployment.Current.Dispatcher.BeginInvoke(delegate() { ReportErrorToDOM(e); });
            }
        }

        /// <summary>
        /// Report the error description to the Dom
        /// </summary>
        /// <param name="e"></param>
        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            try
            {
                // Message and stack trace are joined without a separator.
                string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // Escapes the text for a JavaScript string literal. Backslashes are doubled first
                // so the later \n sequences are not doubled; double quotes become single quotes;
                // CRLF is replaced before lone LF and CR so that it yields one \n, not two. For
                // example, C:\a "x" followed by CRLF becomes C:\\a 'x' followed by a literal
                // backslash-n.
                errorMsg = errorMsg.Replace("\\", "\\\\").Replace('"', '\'').Replace("\r\n", @"\n").Replace("\n", @"\n").Replace("\r", @"\n");

                // Evaluating a throw in the host page surfaces the error to the browser; any
                // failure while doing so is swallowed by the empty catch.
                HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
            }
            catch (Exception)
            {
            }
        }

        #region Dot Net Code ...

        private void LoadThemes()
        {
            string strLoadFileName = string.Empty;
            // Check if Themes.txt is there in IsolatedStorage. 
            // If Themes.txt is there, then load the Theme(xap) from the IsolatedStorage
            // else load the default theme.
            if (ISManager<string>.Retrieve(strThemeFileName) != null)
                strLoadFileName = ISManager<string>.Retrieve(strThemeFileName);
            else
                strLoadFileName = strDefaultThemeName;
            // LoadXap receives a list holding exactly one name; its completion handler sets the
            // themes flag.
            LoadXap loadxap = new LoadXap();
            loadxap.LoadXapCompleted += new EventHandler<LoadXapCompletedEventArgs>(loadxap_LoadXapCompleted);

            loadxap.LoadXapAsync(new List<string>() { strLoadFileName }, true, null);
        }

        /// <summary>
        /// load the product name image from server
        /// </summary>
        private void LoadProductNameImage()
        {
            WebClient client = new WebClient();
            string uri;
            // The site root is the part of the xap source before /ClientBin, so a source ending in
            // /ClientBin/LoginScreen.xap gives the folder that contains ClientBin. If /ClientBin
            // is absent, IndexOf returns -1 and Substring throws.
            uri = Application.Current.Host.Source.AbsoluteUri;
            uri = uri.Substring(0, uri.IndexOf("/ClientBin"));
            client.OpenReadAsync(new Uri(uri + "/ClientBin/Files/ProductNameImage.txt", UriKind.Absolute));

            client.OpenReadCompleted += (senderClient, rc) =>
            {
                try
                {
                    if (rc.Error == null && rc.Result != null)
                    {
                        TextReader reader = new StreamReader(rc.Result);

                        // Only the first line is read, and it is treated as the whole base64
                        // image; an empty or missing first line leaves PRODUCT_NAME_IMAGE
                        // untouched.
                        string imageasbase64 = reader.ReadLine();
                        if (!string.IsNullOrEmpty(imageasbase64))
                        {
                            // Invalid base64 or unreadable image data throws and is swallowed by
                            // the catch; navigation does not wait for this image either way.
                            byte[] _imageBytes = Convert.FromBase64String(imageasbase64);

                            using (MemoryStream _ms = new MemoryStream(_imageBytes))
                            {
                                // The new BitmapImage is assigned before SetSource, so if
                                // SetSource throws, the property holds an empty image.
                                ConfigManager.PRODUCT_NAME_IMAGE = new BitmapImage();
                                ConfigManager.PRODUCT_NAME_IMAGE.SetSource(_ms);
                            }
                        }
                    }
                }

                catch (Exception)
                {
                }
            };
        }

        private void LoadXml()
        {
            // These collections are recreated here so parsing starts empty; the User client link
            // lists were created in Application_Startup.
            _introductionscreenobjects = new List<IntroductionTextBoxObject>();
            _headerDataobject = new HeaderData();
            _memebrDetails = new List<MembershipDetails>();
            _ThemeDetailsCollection = new Dictionary<string, string>();
            _CultureDetailsCollection = new Dictionary<string, string>();
            User.MktTimingsNormal = new List<MktTimingsNormal>();
            User.MktTimingsAMO = new List<MktTimingsAMO>();
            WebClient client = new WebClient();
            // The handler parses the document in a single forward pass, with one branch per
            // element name.
            client.OpenReadCompleted += (senderClient, rc) =>
            {
                try
                {
                    // rc.Result throws when the download failed, which sends a failed request into
                    // the same catch as a parse error.
                    StreamReader sr = new StreamReader(rc.Result);
                    XmlReader reader = XmlReader.Create(sr);
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        // MoveToFirstAttribute leaves the reader on an attribute node, so later
                        // branches in the same pass see NodeType Attribute and cannot match; each
                        // element is handled by at most one branch. GetAttribute looks up by name
                        // regardless of that position.
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "TBox" && reader.HasAttributes)
                        {
                            reader.MoveToFirstAttribute();
                            // Missing attributes take the defaults after ??; Text has no default
                            // and may be null.
                            IntroductionTextBoxObject txtObj = new IntroductionTextBoxObject()
                            {
                                Text = reader.GetAttribute("Text"),
                                FontColor = reader.GetAttribute("FC") ?? "#FFFFFF",
                                FontFamily = reader.GetAttribute("FF") ?? "Segoe UI",
                                FontSize = reader.GetAttribute("FS") ?? "12",
                                FontWeight = reader.GetAttribute("FW") ?? "Normal",
                                Margin = reader.GetAttribute("MG") ?? "0",
                                TextAlignment = reader.GetAttribute("TA") ?? "Left",
                                TextDecorations = reader.GetAttribute("TD") ?? "Normal",
                                LineHeight = reader.GetAttribute("LH") ?? "21.3333",
                                FontStyle = reader.GetAttribute("FStyle") ?? "Normal"
                            };
                            _introductionscreenobjects.Add(txtObj);
                        }
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "ThemeDetail" && reader.HasAttributes)
                        {
                            reader.MoveToFirstAttribute();
                            // Keyed by ThemeName with DisplayName as the value; a repeated or
                            // missing ThemeName makes Add throw, which sends the whole parse to
                            // the catch.
                            _ThemeDetailsCollection.Add(reader.GetAttribute("ThemeName"), reader.GetAttribute("DisplayName"));
                        }
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "DefaultTheme" && reader.HasAttributes)
                        {
                            reader.MoveToFirstAttribute();
                            // A later DefaultTheme element overwrites an earlier one.
                            strDefaultThemeName = reader.GetAttribute("ThemeName");
                        }
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "CultureDetail" && reader.HasAttributes)
                        {
                            reader.MoveToFirstAttribute();
                            // Keyed by CultureValue with DisplayName as the value; a duplicate or
                            // missing key throws just as in the theme list.
                            _CultureDetailsCollection.Add(reader.GetAttribute("CultureValue"), reader.GetAttribute("DisplayName"));
                        }
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "DefaultCulture" && reader.HasAttributes)
                        {
                            reader.MoveToFirstAttribute();
                            strDefaultCultureName = reader.GetAttribute("CultureValue");
                        }
                        // Each HeaderData element adds one entry to the shared header object;
                        // unlike TBox, no font colour is read.
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "HeaderData" && reader.HasAttributes)
                        {
                            reader.MoveToFirstAttribute();
                            IntroductionTextBoxObject headerObject = new IntroductionTextBoxObject()
                            {
                                Text = reader.GetAttribute("Text"),
                                FontFamily = reader.GetAttribute("FF") ?? "Segoe UI",
                                FontSize = reader.GetAttribute("FS") ?? "12",
                                FontWeight = reader.GetAttribute("FW") ?? "Normal",
                                Margin = reader.GetAttribute("MG") ?? "0",
                                TextAlignment = reader.GetAttribute("TA") ?? "Left",
                                TextDecorations = reader.GetAttribute("TD") ?? "Normal",
                                LineHeight = reader.GetAttribute("LH") ?? "21.3333",
                                FontStyle = reader.GetAttribute("FStyle") ?? "Normal"
                            };
                            // User.HeaderData is pointed at the same object each time, so several
                            // HeaderData elements accumulate in one HeaderText list.
                            User.HeaderData = _headerDataobject;
                            User.HeaderData.HeaderText.Add(headerObject);
                            if (!string.IsNullOrEmpty(reader.GetAttribute("Width")))
                            {
                                // Width keeps the largest value seen; for example, widths 300,
                                // then 450, then 200 leave 450. A non-numeric Width throws into
                                // the catch.
                                User.HeaderData.Width = Math.Max(User.HeaderData.Width, Convert.ToDouble(reader.GetAttribute("Width")));
                                
                            }
                            //To get the BrokerPage Url
                            User.BrokerUrl = reader.GetAttribute("BrokerUrl");
                        }
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "MTimingsLabel" && reader.HasAttributes)
                        {
                            #region Reading Market Timings Label Text
                            reader.MoveToFirstAttribute();
                            // The last MTimingsLabel element wins, and a missing Text attribute
                            // stores null.
                            _marketTimingsLabel = reader.GetAttribute("Text");
                            #endregion
                        }

                        // Each LogOutLabel element sets one static label; labels still null after
                        // the loop are turned into empty strings.
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "LogOutLabel1" && reader.HasAttributes)
                        {
                            #region MY CHANGE Read LOGOUT LABEL1

                            reader.MoveToFirstAttribute();
                            LogoutTextBoxObject.LogOutLabel1 = reader.GetAttribute("Text");

                            #endregion
                        }
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "LogOutLabel2" && reader.HasAttributes)
                        {
                            #region MY CHANGE Read LOGOUT LABEL2

                            reader.MoveToFirstAttribute();
                            LogoutTextBoxObject.LogOutLabel2 = reader.GetAttribute("Text");

                            #endregion
                        }
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "LogOutLabel3" && reader.HasAttributes)
                        {
                            #region MY CHANGE Read LOGOUT LABEL3

                            reader.MoveToFirstAttribute();
                            LogoutTextBoxObject.LogOutLabel3 = reader.GetAttribute("Text");

                            #endregion
                        }
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "LogOutLabel4" && reader.HasAttributes)
                        {
                            #region MY CHANGE Read LOGOUT LABEL4

                            reader.MoveToFirstAttribute();
                            LogoutTextBoxObject.LogOutLabel4 = reader.GetAttribute("Text");

                            #endregion
                        }
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "MTimings" && reader.HasAttributes)
                        {
                            #region Read Details and store in Collections
                            reader.MoveToFirstAttribute();
                            // One MTimings element yields both a normal-session row and an AMO row
                            // with the same EX value, so the two User lists stay aligned index for
                            // index.
                            MktTimingsNormal objMktTmgsNormal = new MktTimingsNormal()
                            {
                                Exchange = reader.GetAttribute("EX"),
                                NormalOpen = reader.GetAttribute("NO"),
                                NormalClose = reader.GetAttribute("NC")
                            };

                            User.MktTimingsNormal.Add(objMktTmgsNormal);


                            MktTimingsAMO objMktTmgsAMO = new MktTimingsAMO()
                            {
                                Exchange = reader.GetAttribute("EX"),
                                AMOOpen = reader.GetAttribute("AMOO"),
                                AMOClose = reader.GetAttribute("AMOC")
                            };

                            User.MktTimingsAMO.Add(objMktTmgsAMO);

                            #endregion
                        }
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "MInfo" && reader.HasAttributes)
                        {
                            #region Read Details and store in Collections
                            reader.MoveToFirstAttribute();
                            // SName falls back to the default prefix when absent; the other fields
                            // may be null.
                            MembershipDetails memberDetails = new MembershipDetails()
                            {
                                ExchangeName = reader.GetAttribute("EX"),
                                MemberId = reader.GetAttribute("MId"),
                                SId = reader.GetAttribute("SID"),
                                SName = reader.GetAttribute("SName") ?? "SEBI Reg: "

                            };
                            _memebrDetails.Add(memberDetails);
                            #endregion
                        }

                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "FeedbackPhone" && reader.HasAttributes)
                        {
                            reader.MoveToFirstAttribute();
                            // Built like a TBox entry but without FontStyle, then appended to the
                            // static contact list.
                            IntroductionTextBoxObject txtObj = new IntroductionTextBoxObject()
                            {
                                Text = reader.GetAttribute("Text"),
                                FontColor = reader.GetAttribute("FC") ?? "#FFFFFF",
                                FontFamily = reader.GetAttribute("FF") ?? "Segoe UI",
                                FontSize = reader.GetAttribute("FS") ?? "12",
                                FontWeight = reader.GetAttribute("FW") ?? "Normal",
                                Margin = reader.GetAttribute("MG") ?? "0",
                                TextAlignment = reader.GetAttribute("TA") ?? "Left",
                                TextDecorations = reader.GetAttribute("TD") ?? "Normal",
                                LineHeight = reader.GetAttribute("LH") ?? "21.3333"
                            };
                            LogoutTextBoxObject.ContactNumber.Add(txtObj);
                        }

                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "FeedbackEmail" && reader.HasAttributes)
                        {
                            reader.MoveToFirstAttribute();

                            // FeedbackEmail and Website build the same hyperlink shape; Height and
                            // Width default to the string Auto.
                            ContactHyperlinkObject hyperObj = new ContactHyperlinkObject()
                            {
                                Tag = reader.GetAttribute("Tag"),
                                Content = reader.GetAttribute("Content"),
                                FontSize = reader.GetAttribute("FontSize") ?? "12",
                                Height = reader.GetAttribute("Height") ?? "Auto",
                                Width = reader.GetAttribute("Width") ?? "Auto",
                                Margin = reader.GetAttribute("MG") ?? "0",
                                HorizontalAlignment = reader.GetAttribute("HA") ?? "Left"
                            };
                            LogoutTextBoxObject.FeedbackEmail.Add(hyperObj);
                        }

                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "Website" && reader.HasAttributes)
                        {
                            reader.MoveToFirstAttribute();

                            ContactHyperlinkObject hyperObj = new ContactHyperlinkObject()
                            {
                                Tag = reader.GetAttribute("Tag"),
                                Content = reader.GetAttribute("Content"),
                                FontSize = reader.GetAttribute("FontSize") ?? "12",
                                Height = reader.GetAttribute("Height") ?? "Auto",
                                Width = reader.GetAttribute("Width") ?? "Auto",
                                Margin = reader.GetAttribute("MG") ?? "0",
                                HorizontalAlignment = reader.GetAttribute("HA") ?? "Left"
                            };
                            LogoutTextBoxObject.Website.Add(hyperObj);
                        }

                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "MWTheme" && reader.HasAttributes)
                        {
                            reader.MoveToFirstAttribute();
                            // Setting the MW Table font size
                            User.MWFontSize = Convert.ToDouble(reader.GetAttribute("FS"));
                        }

                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "ClientLinks" && reader.HasAttributes)
                        {
                            reader.MoveToFirstAttribute();

                            ClientLinksDetails obj = new ClientLinksDetails()
                            {
                                DisplayText = reader.GetAttribute("Text"),
                                UriTag = reader.GetAttribute("Tag")
                            };

                            User.ClientLinks.Add(obj);
                        }


                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "ClientBanner" && reader.HasAttributes)
                        {
                            reader.MoveToFirstAttribute();
                            // A missing ImageFileName is stored as an empty string; the last
                            // ClientBanner element wins.
                            User.ClientBanner = reader.GetAttribute("ImageFileName") ?? string.Empty;
                        }
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "ClientHelpInfo" && reader.HasAttributes)
                        {
                            reader.MoveToFirstAttribute();

                            ClientLinksDetails obj = new ClientLinksDetails()
                            {
                                DisplayText = reader.GetAttribute("Text"),
                                UriTag = reader.GetAttribute("Tag"),
                                ImageSource = reader.GetAttribute("ImageSource")
                            };

                            User.ClientHelpInfo.Add(obj);
                        }
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "ClientHelpDesk" && reader.HasAttributes)
                        {
                            reader.MoveToFirstAttribute();

                            // Help desk entries take UriTag from the Id attribute, while the other
                            // link elements use Tag.
                            ClientLinksDetails obj = new ClientLinksDetails()
                            {
                                UriTag = reader.GetAttribute("Id"),
                                DisplayText = reader.GetAttribute("Text")
                            };

                            User.ClientHelpDesk.Add(obj);
                        }
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "ClientSSLCertificate" && reader.HasAttributes)
                        {
                            reader.MoveToFirstAttribute();

                            ClientLinksDetails obj = new ClientLinksDetails()
                            {
                                DisplayText = reader.GetAttribute("Text"),
                                UriTag = reader.GetAttribute("Tag"),
                                ImageSource=reader.GetAttribute("ImageSource")
                            };

                            User.ClientSSLCertificate.Add(obj);
                        }
                    }

                    // Labels that no element supplied are normalised to empty strings, so after
                    // parsing none of the four is null.
                    if (LogoutTextBoxObject.LogOutLabel1 == null)
                        LogoutTextBoxObject.LogOutLabel1 = string.Empty;
                    if (LogoutTextBoxObject.LogOutLabel2 == null)
                        LogoutTextBoxObject.LogOutLabel2 = string.Empty;
                    if (LogoutTextBoxObject.LogOutLabel3 == null)
                        LogoutTextBoxObject.LogOutLabel3 = string.Empty;
                    if (LogoutTextBoxObject.LogOutLabel4 == null)
                        LogoutTextBoxObject.LogOutLabel4 = string.Empty;

                    // Theme loading starts only now because it needs strDefaultThemeName;
                    // CheckAndLoadResourceDictionary proceeds only if the parameters have also
                    // arrived.
                    _loadxmlCompleted = true;
                    LoadThemes();
                    CheckAndLoadResourceDictionary();
                }
                catch (Exception)
                {
                    // On any failure, including a failed download, the intro text is replaced by a
                    // single retry message. Whatever was parsed into the other collections and
                    // statics before the failure is kept, and the stage is still marked done so
                    // start-up continues.
                    _introductionscreenobjects = new List<IntroductionTextBoxObject>() { new IntroductionTextBoxObject() { Text = "Failed to load text. Refresh to retry", FontSize = "16", FontFamily = "Segoe UI", FontColor = "#FFFFFF", FontWeight = "Normal", LineHeight = "21.33", Margin = "0,0,0,0", TextAlignment = "Left", TextDecorations = "Normal" } };
                    _loadxmlCompleted = true;
                    CheckAndLoadResourceDictionary();
                    LoadThemes();
                }
            };
            // The request starts only after the handler above is attached, so its completion
            // cannot be missed.
            string uri;
            uri = Application.Current.Host.Source.AbsoluteUri;
            uri = uri.Substring(0, uri.IndexOf("/ClientBin"));
            client.OpenReadAsync(new Uri(uri + "/ClientBin/Files/Introduction.xml", UriKind.Absolute));

        }

        /// <summary>
        /// Prepares the dispatcher helper and the thread culture, then starts the parameter load,
        /// whose event drives the next stages.
        /// </summary>
        private void LoadConfigParams()
        {
            //Initialize DispatcherHelper
            DispatcherHelper.Initialize();

            //Invariant culture set to avoid de culture and others international cultures during
            //serialization and deserialization
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;

            // Attached before LoadAppParams so the result cannot be missed. On success the
            // parameters flag unlocks the resource dictionary, the colour scheme and navigation in
            // that order; on failure ApplicationError is shown.
            ConfigManager.evLoadAppParams += delegate(bool eveLoaded)
            {
                if (eveLoaded == true)
                {
                    _loadAppParamsCompleted = true;
                    CheckAndLoadResourceDictionary();
                    ResetColourScheme();
                    CheckAndNavigate();
                }
                else
                    UINavigator.Navigate(new ApplicationError());
            };

            ConfigManager.LoadAppParams();
        }

        private void LoadBusyScreen()
        {
            // This is the first screen shown; the next navigation goes either to login or to
            // ApplicationError.
            UINavigator.Navigate(new BusyScreen());
        }
        private void ResetColourScheme()
        {
            // Needs both the theme xap, which supplies the Themes assembly named in these URIs,
            // and the parameters, which supply COLOUR_SCHEME; whichever arrives second applies the
            // scheme.
            if (_loadThemesCompleted == true && _loadAppParamsCompleted == true)
            {
                // Each dictionary is found by its exact original source; COLOUR_SCHEME 1 re-adds
                // the same file, and any other value adds the BlueTheme variant. Re-adding appends
                // it at the end, where it takes precedence over earlier merged dictionaries for
                // duplicate keys. Once a BlueTheme file replaces the original, a later call finds
                // nothing to swap.
                var rdictColor = Application.Current.Resources.MergedDictionaries.Where(item => item.Source.OriginalString.Equals("/Themes;component/Colors.xaml")).FirstOrDefault();
                if (rdictColor != null)
                {
                    Application.Current.Resources.MergedDictionaries.Remove(rdictColor);
                    if (ConfigManager.COLOUR_SCHEME == 1)
                        Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new System.Uri("/Themes;component/Colors.xaml", System.UriKind.Relative) });
                    else
                        Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new System.Uri("/Themes;component/ColorsBlueTheme.xaml", System.UriKind.Relative) });
                }

                // Brushes are swapped after colours, so the new brush dictionary sits later in the
                // list than the new colour dictionary.
                var rdictBrush = Application.Current.Resources.MergedDictionaries.Where(item => item.Source.OriginalString.Equals("/Themes;component/Brushes.xaml")).FirstOrDefault();
                if (rdictBrush != null)
                {
                    Application.Current.Resources.MergedDictionaries.Remove(rdictBrush);
                    if (ConfigManager.COLOUR_SCHEME == 1)
                        Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new System.Uri("/Themes;component/Brushes.xaml", System.UriKind.Relative) });
                    else
                        Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new System.Uri("/Themes;component/BrushesBlueTheme.xaml", System.UriKind.Relative) });

                }

                // Button and Slider styles are swapped last, so the re-added style dictionaries
                // sit later in the list than the new colours and brushes.
                var rdictButton = Application.Current.Resources.MergedDictionaries.Where(item => item.Source.OriginalString.Equals("/Themes;component/Button.xaml")).FirstOrDefault();
                if (rdictButton != null)
                {
                    Application.Current.Resources.MergedDictionaries.Remove(rdictButton);
                    if (ConfigManager.COLOUR_SCHEME == 1)
                        Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new System.Uri("/Themes;component/Button.xaml", System.UriKind.Relative) });
                    else
                        Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new System.Uri("/Themes;component/ButtonBlueTheme.xaml", System.UriKind.Relative) });
                }

                var rdictSlider = Application.Current.Resources.MergedDictionaries.Where(item => item.Source.OriginalString.Equals("/Themes;component/Slider.xaml")).FirstOrDefault();
                if (rdictSlider != null)
                {
                    Application.Current.Resources.MergedDictionaries.Remove(rdictSlider);
                    if (ConfigManager.COLOUR_SCHEME == 1)
                        Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new System.Uri("/Themes;component/Slider.xaml", System.UriKind.Relative) });
                    else
                        Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new System.Uri("/Themes;component/SliderBlueTheme.xaml", System.UriKind.Relative) });
                }
            }
        }

        #endregion
        #endregion
    }
}
