// Stand-in of the Silverlight runtime: the application, its window, deployment and packages
// (System.Windows Application/Window/Deployment/AssemblyPart, System.Windows.Resources, System.Windows.Interop).
// AssemblyPart.Load(stream) loads the bytes into the start's own load context, where later loads by name find them.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Metadata;
using System.Runtime.Loader;
using System.Reflection.PortableExecutable;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Resources;
using System.Windows.Threading;

namespace System.Windows
{
    public class StartupEventArgs : EventArgs { }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled) { ExceptionObject = ex; Handled = handled; }
        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public sealed class CheckAndDownloadUpdateCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal CheckAndDownloadUpdateCompletedEventArgs(bool updateAvailable, Exception error) : base(error, false, null) { UpdateAvailable = updateAvailable; }
        public bool UpdateAvailable { get; }
    }

    public delegate void CheckAndDownloadUpdateCompletedEventHandler(object sender, CheckAndDownloadUpdateCompletedEventArgs e);

    /// <summary>The out-of-browser window; closing it ends the application (Exit, then PluginHost.Exited).</summary>
    public sealed class Window : DependencyObject
    {
        internal Window() { }
        public WindowState WindowState { get; set; }
        public bool TopMost { get; set; }
        public void Close() { Application.Current?.RaiseExit(); PluginHost.RaiseExited(); }
    }

    public class Application
    {
        UIElement _rootVisual;
        Window _mainWindow;

        public Application() { Current = this; }

        public static Application Current { get; internal set; }

        public ResourceDictionary Resources { get; } = new ResourceDictionary();
        public SilverlightHost Host { get; } = new SilverlightHost();
        public bool IsRunningOutOfBrowser => PluginHost.IsRunningOutOfBrowser;
        public Window MainWindow => _mainWindow ??= new Window();

        /// <summary>Settable once, as in Silverlight (later sets are ignored); setting it shows the tree in the plug-in.</summary>
        public UIElement RootVisual
        {
            get => _rootVisual;
            set { if (_rootVisual != null) return; _rootVisual = value; Tree.GoLive(value); }
        }

        public event EventHandler<StartupEventArgs> Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;
        public event CheckAndDownloadUpdateCompletedEventHandler CheckAndDownloadUpdateCompleted;

        internal void RaiseStartup() => Startup?.Invoke(this, new StartupEventArgs());
        internal void RaiseExit() => Exit?.Invoke(this, EventArgs.Empty);
        internal void RaiseUnhandledException(ApplicationUnhandledExceptionEventArgs e) => UnhandledException?.Invoke(this, e);

        /// <summary>Downloads the package at Host.Source again and compares it with the one started; completes on the UI thread.</summary>
        public void CheckAndDownloadUpdateAsync()
        {
            byte[] started = PluginHost.StartedXap;
            Dispatcher ui = Dispatcher.Ui;
            ui.OperationStarted();
            Task.Run(async () =>
            {
                bool available = false;
                Exception error = null;
                try
                {
                    using var client = new HttpClient();
                    byte[] now = await client.GetByteArrayAsync(PluginHost.Source).ConfigureAwait(false);
                    available = started == null || !now.AsSpan().SequenceEqual(started);
                }
                catch (Exception ex) { error = ex; }
                ui.Enqueue(() => CheckAndDownloadUpdateCompleted?.Invoke(this, new CheckAndDownloadUpdateCompletedEventArgs(available, error)), true);
                ui.OperationCompleted();
            });
        }

        public static void LoadComponent(object component, Uri resourceLocator) => XamlLoader.LoadComponent(component, resourceLocator);

        static readonly ConditionalWeakTable<Stream, byte[]> Buffered = new ConditionalWeakTable<Stream, byte[]>();

        internal static byte[] ReadAll(Stream s)
        {
            var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>An entry of a zip package (a .xap), null when absent. The package stream is read once and kept.</summary>
        public static StreamResourceInfo GetResourceStream(StreamResourceInfo zipPackageStreamResourceInfo, Uri uriResource)
        {
            byte[] bytes = Buffered.GetValue(zipPackageStreamResourceInfo.Stream, ReadAll);
            using var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
            ZipArchiveEntry e = archive.GetEntry(uriResource.OriginalString);
            return e == null ? null : new StreamResourceInfo(new MemoryStream(ReadAll(e.Open())), zipPackageStreamResourceInfo.ContentType);
        }
    }

    public class AssemblyPart : DependencyObject
    {
        /// <summary>The parts of the running start, in a load context of their own: each start begins afresh, as a page load does.</summary>
        internal static PartContext Parts = new PartContext();

        internal sealed class PartContext : AssemblyLoadContext
        {
            internal readonly Dictionary<string, Assembly> Loaded = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

            // Later loads by name (Assembly.Load in a part) find the parts; anything else comes from the host process.
            protected override Assembly Load(AssemblyName name)
            {
                lock (Loaded) return Loaded.TryGetValue(name.Name, out Assembly a) ? a : null;
            }
        }

        /// <summary>File name of the part in its package, e.g. "LoginScreen.dll".</summary>
        public string Source { get; set; }

        public Assembly Load(Stream assemblyStream)
        {
            byte[] bytes = Application.ReadAll(assemblyStream);
            string name;
            using (var pe = new PEReader(new MemoryStream(bytes))) name = pe.GetMetadataReader().GetAssemblyDefinition().GetAssemblyName().Name;
            PartContext parts = Parts;
            lock (parts.Loaded)
            {
                if (!parts.Loaded.TryGetValue(name, out Assembly asm))
                    parts.Loaded[name] = asm = name == typeof(AssemblyPart).Assembly.GetName().Name ? typeof(AssemblyPart).Assembly : parts.LoadFromStream(new MemoryStream(bytes));
                return asm;
            }
        }
    }

    public class ExternalPart : DependencyObject
    {
        public Uri Source { get; set; }
    }

    /// <summary>What the plug-in knows of the running package: its parts; Dispatcher is the UI thread's.</summary>
    public sealed class Deployment : DependencyObject
    {
        Deployment() { }
        public static Deployment Current { get; } = new Deployment();
        public PresentationFrameworkCollection<AssemblyPart> Parts { get; } = new PresentationFrameworkCollection<AssemblyPart>();
        public PresentationFrameworkCollection<ExternalPart> ExternalParts { get; } = new PresentationFrameworkCollection<ExternalPart>();
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream, string contentType) { Stream = stream; ContentType = contentType; }
        public Stream Stream { get; }
        public string ContentType { get; }
    }
}

namespace System.Windows.Interop
{
    public sealed class Settings
    {
        internal Settings() { }
        public int MaxFrameRate { get; set; } = 60;
        public bool EnableFrameRateCounter { get; set; }
    }

    public sealed class SilverlightHost
    {
        internal SilverlightHost() { }
        public Uri Source => PluginHost.Source;
        public Settings Settings { get; } = new Settings();
    }
}
