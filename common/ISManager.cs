using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text;

namespace IxtaVel.Common
{
    /// <summary>
    /// Small values kept in files of the application's isolated storage. A string is stored as
    /// it is; a list of strings one entry a line. Retrieve gives the file's text as T (a string,
    /// or a list of its lines), or null when there is no such file.
    /// </summary>
    public static class ISManager<T>
    {
        static readonly Encoding encoding = new UTF8Encoding(false);

        public static T Retrieve(string strFileName)
        {
            try
            {
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (!store.FileExists(strFileName))
                        return default(T);
                    using (IsolatedStorageFileStream stream = store.OpenFile(strFileName, FileMode.Open, FileAccess.Read))
                    using (StreamReader reader = new StreamReader(stream, encoding))
                        return FromText(reader.ReadToEnd());
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("ISManager.cs", "Retrieve " + strFileName, ex);
                return default(T);
            }
        }

        /// <summary>
        /// The same as Retrieve; used for files stored from a list.
        /// </summary>
        public static T RetrieveScripList(string strFileName)
        {
            return Retrieve(strFileName);
        }

        /// <summary>
        /// Writes the value, replacing the file: a list of strings one entry a line (null
        /// entries as empty lines), anything else as its text.
        /// </summary>
        public static void Store(string strFileName, object value)
        {
            try
            {
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                using (IsolatedStorageFileStream stream = store.OpenFile(strFileName, FileMode.Create, FileAccess.Write))
                using (StreamWriter writer = new StreamWriter(stream, encoding))
                {
                    IEnumerable<string> lines = value as IEnumerable<string>;
                    if (value is string || lines == null)
                        writer.Write(Convert.ToString(value, CultureInfo.InvariantCulture));
                    else
                    {
                        foreach (string line in lines)
                        {
                            writer.Write(line ?? string.Empty);
                            writer.Write('\n');
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("ISManager.cs", "Store " + strFileName, ex);
            }
        }

        public static void Remove(string strFileName)
        {
            try
            {
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (store.FileExists(strFileName))
                        store.DeleteFile(strFileName);
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("ISManager.cs", "Remove " + strFileName, ex);
            }
        }

        static T FromText(string text)
        {
            if (typeof(T) == typeof(string) || typeof(T) == typeof(object))
                return (T)(object)text;

            if (typeof(T).IsAssignableFrom(typeof(List<string>)))
            {
                List<string> lines = new List<string>();
                using (StringReader reader = new StringReader(text))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        lines.Add(line);
                }
                return (T)(object)lines;
            }

            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
