#region NameSpaces
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Browser;
using System.Xml.Linq;
using System.Windows.Resources;
using System.Collections.Generic;
#endregion

namespace IxtaVel
{
    /// <summary>
    /// Constructor  : MarketTimings user control
    /// Date         : 2011-12-21
    /// </summary>
    public partial class MarketTimings : UserControl
    {
        /// <summary>
        /// MarketTimings user control constructor for InitializeComponet
        /// Date         : 2011-12-21
        /// </summary>
        public MarketTimings()
        {
            try
            {
                InitializeComponent();
                // Timing is static and shared by every instance, so each new control starts on the
                // normal timings whatever an earlier one left.
                Timing = "Normal";
                // The link names the other view, so it reads "AMO" while normal timings are shown.
                lnkMktTimings.Content = "Click to view " + GetMktText() + " Timings";
                BindGrid();
                this.Unloaded += new RoutedEventHandler(MarketTimings_Unloaded);
            }
            catch (Exception ex)
            {
                Common.LogManager.WriteErrorLog("MarketTimings.cs", "MarketTimings", ex);
            }
        } //End of MarketTimings() constructor

        /// <summary>
        /// To remove market timings control form layouroot when control is unload
        /// </summary>
        /// <param name="sender">MarketTimings</param>
        /// <param name="e">RoutedEventArgs</param>
        private void MarketTimings_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Removes the grid from the layout when the control unloads; the grid is not added
                // back, so a reloaded instance shows no grid.
                LayoutRoot.Children.Remove(dgMktTimings);
            }
            catch (Exception ex)
            {
                Common.LogManager.WriteErrorLog("MarketTimings.cs", "MarketTimings_Unloaded", ex);
            }
        } //End of MarketTimings_Unloaded(object sender, RoutedEventArgs e)

        /// <summary>
        /// Hyperlink button click method
        /// </summary>
        private void lnkMktTimings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Flips between "Normal" and "AMO"; the link text must be rebuilt after this
                // assignment so that it names the new opposite view.
                Timing = GetMktText();
                lnkMktTimings.Content = "Click to view " + GetMktText() + " Timings";
                
                BindGrid();
            }
            catch (Exception ex)
            {
                Common.LogManager.WriteErrorLog("MarketTimings.cs", "lnkMktTimings_Click", ex);
            }
        } //End of lnkMktTimings_Click(object sender, RoutedEventArgs e)

       /// <summary>
        /// Get market text according to market timings
        /// </summary>
        private string GetMktText()
        {
            string mktText = string.Empty;
            // Any value other than "Normal" or "AMO", including null, gives an empty string, which
            // the click handler would then store as the timing.
            switch (Timing)
            {
                case "Normal":
                    mktText = "AMO";
                    break;
                case "AMO":
                    mktText = "Normal";
                    break;
            }

            return mktText;
        } //End of GetMktText()

        /// <summary>
        /// Bind grid with Market timings data
        /// </summary>
        private void BindGrid()
        {
            try
            {
                // Every value other than "Normal" shows the AMO list, so an empty or unknown
                // timing falls through to it.
                if (Timing == "Normal")
                    dgMktTimings.ItemsSource = Common.User.MktTimingsNormal;
                else
                    dgMktTimings.ItemsSource = Common.User.MktTimingsAMO;
            }
            catch (Exception ex)
            {
                Common.LogManager.WriteErrorLog("MarketTimings.cs", "BindGrid", ex);
            }
        } //End of BindGrid()

        #region Properties

        private static string timing;
        /// <summary>
        /// Static so the selected view is shared across all MarketTimings instances.
        /// </summary>
        public static string Timing
        {
            get { return timing; }
            set { timing = value; }
        }
        #endregion
    }
}
