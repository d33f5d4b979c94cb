/*
 * Downloads the product xap from BASE/ClientBin, loads every assembly its manifest lists, and
 * keeps the entry assembly so that LoadControl can create forms by type name. LoadProductXAP
 * starts the download, and client_OpenReadCompleted unpacks it, raises evtCompleteHandler once and
 * detaches its handlers. On any failure the error is logged, the event is not raised, and the
 * handlers stay attached for a later load.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;
using System.Xml.Linq;

namespace IxtaVel.Common
{
    /// <summary>Loads the trading application, BASE/ClientBin/IxtaVel.xap, and creates its forms.</summary>
    public static class ProductXAPLoader
    {
        public delegate void DownloadCompled();

        /// <summary>Raised once per load for the handlers attached until then, which are then let go.</summary>
        public static event DownloadCompled evtCompleteHandler;

        const string XapName = "IxtaVel.xap";
        static Assembly entryAssembly;

        public static void LoadProductXAP()
        {
            try
            {
                WebClient client = new WebClient();
                client.OpenReadCompleted += client_OpenReadCompleted;
                client.OpenReadAsync(new Uri(CommonMethods.GetBaseUri() + "/ClientBin/" + XapName, UriKind.Absolute));
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("ProductXAPLoader.cs", "LoadProductXAP", ex);
            }
        }

        static void client_OpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                    throw e.Error;
                // Copied into memory so the xap can be rewound and read several times: once for
                // the manifest and once per part.
                MemoryStream xap = new MemoryStream();
                using (Stream result = e.Result)
                    result.CopyTo(xap);
                xap.Position = 0;

                XElement deployment;
                using (Stream manifest = Application.GetResourceStream(new StreamResourceInfo(xap, null), new Uri("AppManifest.xaml", UriKind.Relative)).Stream)
                    deployment = XDocument.Load(manifest).Root;

                string entryName = (string)deployment.Attribute("EntryPointAssembly");
                Assembly entry = null;
                foreach (XElement part in deployment.Descendants().Where(element => element.Name.LocalName == "AssemblyPart"))
                {
                    // Rewound for each part, because the previous read moved the position.
                    xap.Position = 0;
                    Stream dll = Application.GetResourceStream(new StreamResourceInfo(xap, "application/binary"), new Uri((string)part.Attribute("Source"), UriKind.Relative)).Stream;
                    Assembly assembly = new AssemblyPart().Load(dll);
                    // The first assembly is kept as a fallback until the one named
                    // EntryPointAssembly appears; for parts A, B (entry) and C, A is taken, then B
                    // replaces it, and C is ignored.
                    if (assembly != null && (entry == null || assembly.GetName().Name == entryName))
                        entry = assembly;
                }
                // With no parts, the load fails and the previous entryAssembly stays.
                entryAssembly = entry ?? throw new InvalidOperationException(XapName + " holds no assembly.");
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("ProductXAPLoader.cs", "client_OpenReadCompleted", ex);
                return;
            }

            // Copied and cleared before the call, so each handler runs once, and handlers added
            // during the call wait for the next load.
            DownloadCompled handlers = evtCompleteHandler;
            evtCompleteHandler = null;
            handlers?.Invoke();
        }

        /// <summary>A new form of the loaded application (there is one xap); null before it is loaded.</summary>
        public static UserControl LoadControl(string strXapIndex, string strApplicationName, string strFormName)
        {
            // The full type name is the application name, a dot and the form name; an unknown type
            // or a type that is not a UserControl gives null.
            return entryAssembly?.CreateInstance(strApplicationName + "." + strFormName) as UserControl;
        }
    }
}
