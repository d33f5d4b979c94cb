// Stand-in of Silverlight's isolated storage (System.IO.IsolatedStorage.IsolatedStorageFile and
// IsolatedStorageFileStream): the application's files in one folder under the user's local data folder,
// with the plug-in's quota (1 MB in the browser, 25 MB out of browser, raised by IncreaseQuotaTo and kept
// with the store).
using System.Globalization;
using System.Linq;
using System.Windows;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageFile : IDisposable
    {
        const long BrowserQuota = 1048576, OutOfBrowserQuota = 26214400;
        static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "IsolatedStorage", "Application");
        static readonly string Files = Path.Combine(Root, "Files"), QuotaFile = Path.Combine(Root, "Quota");

        IsolatedStorageFile() { }

        public static IsolatedStorageFile GetUserStoreForApplication()
        {
            Directory.CreateDirectory(Files);
            return new IsolatedStorageFile();
        }

        public long Quota => File.Exists(QuotaFile) ? long.Parse(File.ReadAllText(QuotaFile), CultureInfo.InvariantCulture)
            : PluginHost.IsRunningOutOfBrowser ? OutOfBrowserQuota : BrowserQuota;

        public long UsedSize => Directory.Exists(Files) ? Directory.GetFiles(Files, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) : 0;

        public long AvailableFreeSpace => Quota - UsedSize;

        /// <summary>The plug-in asks the user, who answers Yes unless DeclinesQuota; a size not above the quota changes nothing.</summary>
        public bool IncreaseQuotaTo(long newQuotaSize)
        {
            if (newQuotaSize <= Quota || PluginHost.DeclinesQuota)
                return false;
            File.WriteAllText(QuotaFile, newQuotaSize.ToString(CultureInfo.InvariantCulture));
            PluginHost.RaiseBrowserCall("plugin: storage quota raised to " + newQuotaSize + " bytes");
            return true;
        }

        public bool FileExists(string path) => File.Exists(Path.Combine(Files, path));

        public void DeleteFile(string file) => File.Delete(Path.Combine(Files, file));

        public IsolatedStorageFileStream OpenFile(string path, FileMode mode, FileAccess access) =>
            new IsolatedStorageFileStream(Path.Combine(Files, path), mode, access);

        /// <summary>Deletes the store, its files and its quota.</summary>
        public void Remove()
        {
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
        }

        public void Dispose() { }
    }

    public class IsolatedStorageFileStream : FileStream
    {
        internal IsolatedStorageFileStream(string fullPath, FileMode mode, FileAccess access)
            : base(fullPath, mode, access, access == FileAccess.Read ? FileShare.Read : FileShare.None) { }
    }
}
