/*
 * Keeps small per-user values in isolated storage, one file per name, with the format set by T: a
 * string T reads back the whole file text, and any other T reads back its lines as a List<string>
 * cast to T. Store writes, Retrieve reads and Remove deletes, and each goes through Use, which
 * opens the store for one action and logs any exception instead of throwing. A failed read
 * therefore returns default(T), as does a T that a List<string> cannot be cast to.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text;

namespace IxtaVel.Common
{
    /// <summary>Small values in isolated storage files: a string as it is, a list one entry a line; none gives null.</summary>
    public static class ISManager<T>
    {
        /// <summary>
        /// The same UTF-8 encoding, without a byte-order mark, is used for both writing and
        /// reading.
        /// </summary>
        static readonly Encoding encoding = new UTF8Encoding(false);

        public static T Retrieve(string strFileName)
        {
            // Stays default(T), null for a string or a list, when the file is missing or the read
            // fails inside Use.
            T value = default(T);
            Use("Retrieve", strFileName, delegate(IsolatedStorageFile store)
            {
                if (store.FileExists(strFileName))
                    using (StreamReader reader = new StreamReader(store.OpenFile(strFileName, FileMode.Open, FileAccess.Read), encoding))
                        value = FromText(reader.ReadToEnd());
            });
            return value;
        }

        /// <summary>
        /// The same as Retrieve: T alone decides whether the result is the text or a list of lines.
        /// </summary>
        public static T RetrieveScripList(string strFileName)
        {
            return Retrieve(strFileName);
        }

        /// <summary>Writes the value, replacing the file: a list of strings one entry a line, anything else as its text.</summary>
        public static void Store(string strFileName, object value)
        {
            Use("Store", strFileName, delegate(IsolatedStorageFile store)
            {
                // FileMode.Create truncates an existing file, so a shorter value leaves nothing of
                // the old one behind.
                using (StreamWriter writer = new StreamWriter(store.OpenFile(strFileName, FileMode.Create, FileAccess.Write), encoding))
                {
                    // A string is not an IEnumerable<string>, so it takes the Convert branch, and
                    // a null value writes an empty file. For example, {"A", null, "B"} writes
                    // "A\n\nB\n", which reads back as "A", "", "B".
                    IEnumerable<string> lines = value as IEnumerable<string>;
                    if (lines == null)
                        writer.Write(Convert.ToString(value, CultureInfo.InvariantCulture));
                    else
                        foreach (string line in lines)
                            writer.Write((line ?? string.Empty) + "\n");
                }
            });
        }

        public static void Remove(string strFileName)
        {
            Use("Remove", strFileName, delegate(IsolatedStorageFile store)
            {
                // The check makes removing an absent name a no-op.
                if (store.FileExists(strFileName))
                    store.DeleteFile(strFileName);
            });
        }

        /// <summary>Runs an action on the store; a failure is logged.</summary>
        static void Use(string method, string strFileName, Action<IsolatedStorageFile> action)
        {
            try
            {
                // The store is opened and disposed for each single action.
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                    action(store);
            }
            catch (Exception ex)
            {
                LogManager.WriteErrorLog("ISManager.cs", method + " " + strFileName, ex);
            }
        }

        static T FromText(string text)
        {
            // A string T gets the text unchanged, line breaks included.
            if (typeof(T) == typeof(string))
                return (T)(object)text;
            List<string> lines = new List<string>();
            // ReadLine splits on "\n", "\r\n" or "\r", and a final line break adds no empty entry.
            using (StringReader reader = new StringReader(text))
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                    lines.Add(line);
            return (T)(object)lines;
        }
    }
}
