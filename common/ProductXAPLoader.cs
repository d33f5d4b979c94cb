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
    /// <summary>
    /// Loads the trading application, BASE/ClientBin/IxtaVel.xap: every AssemblyPart of its
    /// AppManifest.xaml, remembering the entry assembly, whose forms LoadControl creates.
    /// </summary>
    public static class ProductXAPLoader
    {
        public delegate void DownloadCompled();

        /// <summary>
        /// Raised on the UI thread once the xap's assemblies are loaded; each load raises it for
        /// the handlers attached until then, which are then let go. A failed load is logged and
        /// raises nothing.
        /// </summary>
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
                MemoryStream xap = new MemoryStream();
                using (Stream result = e.Result)
                    result.CopyTo(xap);
                xap.Position = 0;

                StreamResourceInfo package = new StreamResourceInfo(xap, null);
                XElement deployment;
                using (Stream manifest = Application.GetResourceStream(package, new Uri("AppManifest.xaml", UriKind.Relative)).Stream)
                    deployment = XDocument.Load(manifest).Root;

                string entryName = (string)deployment.Attribute("EntryPointAssembly");
                Assembly entry = null;
                foreach (XElement part in deployment.Descendants().Where(element => element.Name.LocalName == "AssemblyPart"))
                {
                    string source = (string)part.Attribute("Source");
                    if (string.IsNullOrEmpty(source))
                        continue;
                    xap.Position = 0;
                    Stream dll = Application.GetResourceStream(new StreamResourceInfo(xap, "application/binary"), new Uri(source, UriKind.Relative)).Stream;
                    Assembly assembly = new AssemblyPart().Load(dll);
                    if (assembly != null && (entry == null || assembly.GetName().Name == entryName))
                        entry = assembly;
                }

                if (entry == null)
                    throw new InvalidOperationException(XapName + " holds no assembly.");
                entryAssembly = entry;
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("ProductXAPLoader.cs", "client_OpenReadCompleted", ex);
                return;
            }

            DownloadCompled handlers = evtCompleteHandler;
            evtCompleteHandler = null;
            if (handlers != null)
                handlers();
        }

        /// <summary>
        /// A new form strApplicationName.strFormName of the loaded application (strXapIndex: the
        /// loaded xap, there is one); null before the xap is loaded.
        /// </summary>
        public static UserControl LoadControl(string strXapIndex, string strApplicationName, string strFormName)
        {
            if (entryAssembly == null)
                return null;
            return entryAssembly.CreateInstance(strApplicationName + "." + strFormName) as UserControl;
        }
    }
}
