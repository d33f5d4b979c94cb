/*
 * Downloads XAP packages from the host's ClientBin folder and loads every assembly their manifests
 * list. It then fetches and loads the extension-part zips those manifests reference, and raises
 * LoadXapCompleted with the results. Control runs in two stages held in the DownloadComplete
 * delegate. Each finished download goes through _processStream, and when _checkStatus sees a stage
 * complete it calls _xapDownloaded, which swaps in _externalPartsDownloaded and starts the zip
 * downloads. The shared lists collect assemblies, names and part sources across the asynchronous
 * callbacks, and a failure sets DownloadComplete to null so no later stage fires.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Xml.Linq;
using System.Reflection;
using System.Windows.Resources;
using System.Collections.Generic;
using System.Linq;


namespace IxtaVel
{
    public class LoadXap
    {
        string _hosturl;
        List<string> _externalParts;  //External xap parts
        List<string> _loadedExternalParts;  //External xap parts
        /// <summary>
        /// Holds only assemblies whose dll name matches a requested XAP name; its count decides
        /// when stage one ends.
        /// </summary>
        List<Assembly> _assemblies;  //Successfully loaded assemblies
        List<string> _xapFiles;  //Names of Xap files to be loaded
        /// <summary>
        /// Full names of every assembly loaded, including referenced dlls and extension parts.
        /// </summary>
        List<string> _assemblyNames;  //Successfully loaded assembly names

        /// <summary>
        /// The stage to run when the current batch finishes: _xapDownloaded, then
        /// _externalPartsDownloaded, or null after an error.
        /// </summary>
        DownloadCompleted DownloadComplete;
        object _userState;
        public event EventHandler<LoadXapCompletedEventArgs> LoadXapCompleted;
        delegate void DownloadCompleted();

        public LoadXap()
        {
            _hosturl = Application.Current.Host.Source.AbsoluteUri;  //Return complete URL
            // The host root is everything before "/ClientBin" in the application's XAP URL.
            _hosturl = _hosturl.Substring(0, _hosturl.IndexOf("/ClientBin"));
            _assemblies = new List<Assembly>();
            _assemblyNames = new List<string>();
            _externalParts = new List<string>();
            _loadedExternalParts = new List<string>();
        }

        /// <summary>
        /// Each call replaces the file list and user state and starts its lists of loaded
        /// assemblies and parts afresh.
        /// </summary>
        public void LoadXapAsync(List<string> xapFiles, bool isLoadingTheme = false, object userState = null)
        {
            _xapFiles = xapFiles;
            _userState = userState;
            _assemblies = new List<Assembly>();
            _assemblyNames = new List<string>();
            _externalParts = new List<string>();
            _loadedExternalParts = new List<string>();
            DownloadComplete = new DownloadCompleted(_xapDownloaded);

            // All downloads start at once and may complete in any order.
            foreach (string source in _xapFiles)
                _downloadSource(source, "xap", isLoadingTheme);
        }

        void _downloadSource(string source, string type,bool isLoadingTheme = false)
        {
            var client = new System.Net.WebClient();
            // Runs per file; the first failure raises LoadXapCompleted with Error set and ends the
            // load, so downloads that finish later raise nothing.
            client.OpenReadCompleted +=
              (senderClient, rc) =>
              {
                  try
                  {
                      // Reading rc.Result throws when the download failed, so network errors reach
                      // the catch just as parsing errors do.
                      _processStream(rc.Result, source, type);
                      if (_checkStatus(type) && DownloadComplete != null)
                          DownloadComplete();
                  }
                  catch (Exception e)
                  {
                      if (LoadXapCompleted != null && DownloadComplete != null)
                          LoadXapCompleted(this,
                                new LoadXapCompletedEventArgs()
                                {
                                    Assemblies = _assemblies,
                                    AssemblyNames = _assemblyNames,
                                    UserState = _userState,
                                    Error = e
                                });
                      DownloadComplete = null;
                  }
              };
            // Theme XAPs come from ClientBin/ThemesXAP; extension zips always come from ClientBin
            // because _xapDownloaded passes no theme flag.
            if (isLoadingTheme)
                client.OpenReadAsync(new Uri(_hosturl + "/ClientBin/ThemesXAP/" + source, UriKind.Absolute));
            else
                client.OpenReadAsync(new Uri(_hosturl + "/ClientBin/" + source, UriKind.Absolute));
        }
        void _processStream(Stream stream, string source, string type)
        {
            if (type == "xap")
            {
                //Load the AppManifest.xaml
                Stream s = Application.GetResourceStream(new StreamResourceInfo(stream, null), new Uri("AppManifest.xaml", UriKind.Relative)).Stream;
                string manifest = new StreamReader(s).ReadToEnd();
                XElement xmlDoc = XDocument.Parse(manifest).Root;
                // Takes the grandchildren of the manifest root, that is, the entries inside its
                // section elements such as the parts lists.
                var manifestElements = xmlDoc.Elements().Elements().ToList();

                //Add the external xap parts referencing
                _externalParts.AddRange(manifestElements.Where(xe => xe.Name.LocalName == "ExtensionPart").Select(xe => xe.Attribute("Source").Value));

                //Load the current xaps dll references
                List<string> xapReferences = manifestElements.Where(xe => xe.Name.LocalName != "ExtensionPart" && xe.Name.LocalName != "OutOfBrowserSettings").Select(xe => xe.Attribute("Source").Value).ToList();
                // Every other entry is read as an assembly part by its Source and loaded from the
                // same package; an entry without Source throws and ends the load with an error.
                foreach (string p in xapReferences)
                    _processStreamResource(stream, p, "application/binary");
            }
            else
            {
                // An extension-part zip is expected to hold a dll named after the zip, for example
                // Foo.zip yields Foo.dll.
                _processStreamResource(stream, Path.ChangeExtension(source, "dll"), "application/x-zip-compressed");
                _loadedExternalParts.Add(source);
            }
        }
        void _xapDownloaded()
        {
            // Drops parts the running application already has, matched by source or by dll name,
            // and removes duplicates referenced by several XAPs.
            _externalParts = _externalParts.Where(source => !Deployment.Current.ExternalParts.Any(ex => ex.Source.ToString() == source) &&
                                                                 !Deployment.Current.Parts.Any(ex => ex.Source.ToString() == Path.ChangeExtension(source, "dll"))).Distinct().ToList();

            DownloadComplete = new DownloadCompleted(_externalPartsDownloaded);
            // With nothing left to fetch, completion is raised immediately.
            if (_externalParts.Count == 0)
                DownloadComplete();
            foreach (string source in _externalParts)
                _downloadSource(source, "zip");
        }
        void _externalPartsDownloaded()
        {
            if (LoadXapCompleted != null)
                LoadXapCompleted(this,
                        new LoadXapCompletedEventArgs()
                        {
                            Assemblies = _assemblies,
                            AssemblyNames = _assemblyNames,
                            UserState = _userState
                        });
        }
        void _processStreamResource(Stream stream, string source, string streamtype)
        {
            //Load the actual assembly
            var assemblyStream = Application.GetResourceStream(new StreamResourceInfo(stream, streamtype), new Uri(source, UriKind.Relative)).Stream;

            var assemblyPart = new AssemblyPart();
            var assembly = assemblyPart.Load(assemblyStream);
            if (assembly != null)
            {
                // Example: for xapFiles [A.xap, B.xap], loading A.dll or B.dll adds the assembly
                // to _assemblies, while a referenced C.dll adds only its name.
                if (_xapFiles.Any(xap => source == Path.ChangeExtension(xap, "dll")))
                    _assemblies.Add(assembly);
                _assemblyNames.Add(assembly.FullName);
            }
        }
        bool _checkStatus(string type)
        {
            switch (type)
            {
                case "xap":
                    // Stage one ends when every XAP has yielded its same-named dll; if a XAP's
                    // manifest lists no such dll, the count stays short and no completion fires.
                    return _assemblies.Count == _xapFiles.Count;
                case "zip":
                    // Stage two ends when every remaining extension part has been loaded.
                    return _externalParts.Count == _loadedExternalParts.Count;
            }
            return false;
        }
    }

    public class LoadXapCompletedEventArgs : EventArgs
    {
        public List<string> AssemblyNames { get; set; }
        public List<Assembly> Assemblies { get; set; }
        public object UserState { get; set; }
        public Exception Error { get; set; }
    }
}
