// Stand-in of the Silverlight runtime: the application, its window, deployment and packages
// (System.Windows Application/Window/Deployment/AssemblyPart, System.Windows.Resources, System.Windows.Interop).
// AssemblyPart.Load(stream) returns an already loadable assembly of the same simple name, else loads the bytes;
// an AssemblyResolve handler returns the assemblies it loaded to later Assembly.Load calls by name.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Resources;
using System.Windows.Threading;

namespace System.Windows
{
    public class StartupEventArgs : EventArgs
    {
        public IDictionary<string, string> InitParams { get; } = new Dictionary<string, string>();
    }

    public delegate void StartupEventHandler(object sender, StartupEventArgs e);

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
        ResourceDictionary _resources = new ResourceDictionary();
        Window _mainWindow;

        static Application() { AssemblyPart.EnsureResolver(); }
        public Application() { Current = this; }

        public static Application Current { get; private set; }
        internal static void Forget() => Current = null;

        public ResourceDictionary Resources { get => _resources; set => _resources = value ?? new ResourceDictionary(); }
        public SilverlightHost Host { get; } = new SilverlightHost();
        public bool IsRunningOutOfBrowser => PluginHost.IsRunningOutOfBrowser;
        public Window MainWindow => _mainWindow ??= new Window();

        /// <summary>Settable once, as in Silverlight (later sets are ignored); setting it shows the tree in the plug-in.</summary>
        public UIElement RootVisual
        {
            get => _rootVisual;
            set { if (_rootVisual != null || value == null) return; _rootVisual = value; Tree.GoLive(value); }
        }

        public event StartupEventHandler Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;
        public event CheckAndDownloadUpdateCompletedEventHandler CheckAndDownloadUpdateCompleted;

        internal void RaiseStartup() => Startup?.Invoke(this, new StartupEventArgs());
        internal void RaiseExit() => Exit?.Invoke(this, EventArgs.Empty);
        internal void RaiseUnhandledException(ApplicationUnhandledExceptionEventArgs e) => UnhandledException?.Invoke(this, e);

        /// <summary>Downloads the package at Host.Source again and compares it with the one started; completes on the UI thread.</summary>
        public void CheckAndDownloadUpdateAsync()
        {
            Uri source = PluginHost.Source;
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
                    byte[] now = await client.GetByteArrayAsync(source ?? throw new InvalidOperationException("No application source.")).ConfigureAwait(false);
                    available = started == null || !now.AsSpan().SequenceEqual(started);
                }
                catch (Exception ex) { error = ex; }
                ui.Enqueue(() => CheckAndDownloadUpdateCompleted?.Invoke(this, new CheckAndDownloadUpdateCompletedEventArgs(available, error)), true);
                ui.OperationCompleted();
            });
        }

        public static void LoadComponent(object component, Uri resourceLocator) =>
            XamlLoader.LoadComponent(component ?? throw new ArgumentNullException(nameof(component)), resourceLocator ?? throw new ArgumentNullException(nameof(resourceLocator)));

        static readonly ConditionalWeakTable<Stream, byte[]> Buffered = new ConditionalWeakTable<Stream, byte[]>();

        /// <summary>An entry of a zip package (a .xap), null when absent. The package stream is read once and kept.</summary>
        public static StreamResourceInfo GetResourceStream(StreamResourceInfo zipPackageStreamResourceInfo, Uri uriResource)
        {
            Stream s = zipPackageStreamResourceInfo.Stream;
            byte[] bytes = Buffered.GetValue(s, k =>
            {
                var ms = new MemoryStream();
                if (k.CanSeek) k.Position = 0;
                k.CopyTo(ms);
                return ms.ToArray();
            });
            string want = uriResource.OriginalString.Replace('\\', '/').TrimStart('/');
            using var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
            foreach (ZipArchiveEntry e in archive.Entries)
            {
                if (!string.Equals(e.FullName.Replace('\\', '/'), want, StringComparison.OrdinalIgnoreCase)) continue;
                var ms = new MemoryStream();
                using (Stream es = e.Open()) es.CopyTo(ms);
                ms.Position = 0;
                return new StreamResourceInfo(ms, zipPackageStreamResourceInfo.ContentType);
            }
            return null;
        }
    }

    public class AssemblyPart : DependencyObject
    {
        static readonly Dictionary<string, Assembly> Loaded = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        static int _resolver;

        static AssemblyPart() { EnsureResolver(); }

        /// <summary>File name of the part in its package, e.g. "LoginScreen.dll".</summary>
        public string Source { get; set; }

        internal static void EnsureResolver()
        {
            if (Interlocked.Exchange(ref _resolver, 1) == 1) return;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                lock (Loaded) return Loaded.TryGetValue(new AssemblyName(args.Name).Name, out Assembly a) ? a : null;
            };
        }

        public Assembly Load(Stream assemblyStream)
        {
            var ms = new MemoryStream();
            if (assemblyStream.CanSeek) assemblyStream.Position = 0;
            assemblyStream.CopyTo(ms);
            byte[] bytes = ms.ToArray();
            string name;
            using (var pe = new PEReader(new MemoryStream(bytes))) name = pe.GetMetadataReader().GetAssemblyDefinition().GetAssemblyName().Name;
            lock (Loaded) if (Loaded.TryGetValue(name, out Assembly known)) return known;
            Assembly asm = null;
            try { asm = Assembly.Load(new AssemblyName(name)); } catch (Exception) { }
            asm ??= Assembly.Load(bytes);
            lock (Loaded) Loaded[name] = asm;
            return asm;
        }
    }

    public class ExternalPart : DependencyObject
    {
        public Uri Source { get; set; }
    }

    public class ExtensionPart : ExternalPart { }
    public sealed class AssemblyPartCollection : PresentationFrameworkCollection<AssemblyPart> { }
    public sealed class ExternalPartCollection : PresentationFrameworkCollection<ExternalPart> { }

    /// <summary>What the plug-in knows of the running package: its parts; Dispatcher is the UI thread's.</summary>
    public sealed class Deployment : DependencyObject
    {
        Deployment() { }
        public static Deployment Current { get; } = new Deployment();
        public AssemblyPartCollection Parts { get; } = new AssemblyPartCollection();
        public ExternalPartCollection ExternalParts { get; } = new ExternalPartCollection();
        public string EntryPointAssembly { get; set; }
        public string EntryPointType { get; set; }
        public string RuntimeVersion { get; set; } = "5.0";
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
        public IDictionary<string, string> InitParams { get; } = new Dictionary<string, string>();
    }
}
