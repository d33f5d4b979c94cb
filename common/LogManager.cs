/*
 * Writes error lines to standard error and, while logging is enabled, appends them to a file in
 * isolated storage. InitiateLogParams reads the file name and the Enabled flag from the LogFile
 * element of InfoLog.xml. Until that succeeds, ErrorLog.txt is used and logging is enabled.
 * InfoLogManager checks for and saves that settings file. One lock guards both the settings and
 * the append, so a concurrent call cannot change the file name in the middle of a write.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text;
using System.Xml.Linq;

namespace IxtaVel.Common
{
    /// <summary>The error log: an isolated storage file named by InfoLog.xml's LogFile Name/Enabled, and standard error.</summary>
    public static class LogManager
    {
        const string DefaultLogFile = "ErrorLog.txt";
        static readonly object sync = new object();

        static string strLogFile = DefaultLogFile;
        static bool bLogEnabled = true;

        /// <summary>True once the log settings have been read.</summary>
        public static bool bSuccess;

        /// <summary>Reads the log settings from isolated storage; without them the defaults stay and bSuccess is false.</summary>
        public static void InitiateLogParams()
        {
            // Reset first, so a failed re-read reports false.
            bSuccess = false;
            try
            {
                XElement logFile;
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Without a settings file the defaults stay, and nothing is logged.
                    if (!store.FileExists(InfoLogManager.FileName))
                        return;
                    using (IsolatedStorageFileStream stream = store.OpenFile(InfoLogManager.FileName, FileMode.Open, FileAccess.Read))
                        logFile = XDocument.Load(stream).Root.Element("LogFile");
                }
                // A missing LogFile element or attribute yields null through ?. and the string
                // cast.
                string name = (string)logFile?.Attribute("Name");
                string enabled = (string)logFile?.Attribute("Enabled");
                lock (sync)
                {
                    // Only the last path part is kept, so "logs/err.txt" becomes "err.txt" in the
                    // store's root.
                    strLogFile = string.IsNullOrWhiteSpace(name) ? DefaultLogFile : Path.GetFileName(name.Trim());
                    // Only "false", trimmed and in any case, disables logging; " FALSE " disables
                    // it, while "no" or a missing attribute leaves it enabled.
                    bLogEnabled = enabled == null || !enabled.Trim().Equals("false", StringComparison.OrdinalIgnoreCase);
                }
                bSuccess = true;
            }
            catch (Exception ex)
            {
                // The failure is logged with whatever settings are current.
                WriteErrorLog("LogManager.cs", "InitiateLogParams", ex);
            }
        }

        /// <summary>Appends one line: time, file, method and the exception's type and message. Never throws.</summary>
        public static void WriteErrorLog(string strFileName, string strMethodName, Exception ex)
        {
            try
            {
                // Invariant culture keeps the time format independent of the user's culture.
                string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss} {1} {2}: {3}",
                    DateTime.Now, strFileName, strMethodName, ex == null ? "(no exception)" : ex.GetType().FullName + ": " + ex.Message);
                // Written even when file logging is disabled.
                Console.Error.WriteLine("error log: " + line);
                lock (sync)
                {
                    // Checked under the lock, together with strLogFile, so both come from the same
                    // settings.
                    if (!bLogEnabled)
                        return;
                    // FileMode.Append creates the file when it is missing.
                    using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                    using (StreamWriter writer = new StreamWriter(store.OpenFile(strLogFile, FileMode.Append, FileAccess.Write), new UTF8Encoding(false)))
                        writer.WriteLine(line);
                }
            }
            catch (Exception)
            {
                // The log must never break its caller.
            }
        }
    }

    /// <summary>The log settings file (InfoLog.xml) in isolated storage.</summary>
    public class InfoLogManager
    {
        internal const string FileName = "InfoLog.xml";

        /// <summary>Set by CheckFileExists (and by a save).</summary>
        public bool bfileExists;

        public void CheckFileExists()
        {
            try
            {
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                    bfileExists = store.FileExists(FileName);
            }
            catch (Exception ex)
            {
                // A failure counts as no file.
                bfileExists = false;
                LogManager.WriteErrorLog("InfoLogManager.cs", "CheckFileExists", ex);
            }
        }

        /// <summary>
        /// FileMode.Create replaces an existing file, and any exception reaches the caller.
        /// </summary>
        public void SaveFileInIsoStorage(XDocument xDoc)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (IsolatedStorageFileStream stream = store.OpenFile(FileName, FileMode.Create, FileAccess.Write))
                xDoc.Save(stream);
            // Set only after the save has succeeded.
            bfileExists = true;
        }
    }
}
