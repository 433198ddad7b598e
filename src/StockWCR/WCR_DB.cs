/*
 * Caches string, stream and DateTime values across app restarts by storing each value as a file in
 * the application's isolated store, with the key as the file name. There is one lazily created
 * instance. All reads go through ReadFromDB and all writes through SaveStreamToDB, and both lock
 * on the store object, so a read and a write made through this class never overlap. Strings are
 * stored as UTF-8 bytes. A DateTime is stored as the decimal text of DateTime.ToBinary, so it
 * comes back with its Kind.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;


namespace StockWCR
{
    /// <summary>
    /// WCR's cache: one file a key in the application's isolated store, so it survives a restart.
    /// </summary>
    public class WCR_DB
    {
        private static WCR_DB instance = null;

        public static WCR_DB GetInst()
        {
            if (instance == null)
            {
                instance = new WCR_DB();
            }

            return instance;
        }

        /// <summary>
        /// The store is opened when the single instance is first built, and it also serves as the
        /// lock object for every read and write.
        /// </summary>
        private IsolatedStorageFile m_ISStore = IsolatedStorageFile.GetUserStoreForApplication();

        private WCR_DB()
        {
        }

        public bool RetrieveStringFromDB(out string szValue, string szKey)
        {
            szValue = null;
            byte[] data = ReadFromDB(szKey);
            if (data == null)
            {
                return false;
            }

            szValue = System.Text.Encoding.UTF8.GetString(data);
            return true;
        }

        /// <summary>
        /// On success the out stream is a new MemoryStream over a copy of the file's bytes,
        /// positioned at 0, and the file is already closed.
        /// </summary>
        public bool RetrieveStreamFromDB(out Stream streamValue, string szKey)
        {
            streamValue = null;
            byte[] data = ReadFromDB(szKey);
            if (data == null)
            {
                return false;
            }

            streamValue = new MemoryStream(data);
            return true;
        }

        public bool RetrieveDateTimeFromDB(out DateTime dtValue, string szKey)
        {
            // a time that was never saved is long over due
            dtValue = DateTime.MinValue;
            string szValue = null;
            if (!RetrieveStringFromDB(out szValue, szKey))
            {
                return false;
            }

            // Reverses SaveDateTimeToDB: text that is not a number makes Convert.ToInt64 throw
            // instead of returning false.
            dtValue = DateTime.FromBinary(Convert.ToInt64(szValue));
            return true;
        }

        public void SaveStringToDB(string szValue, string szKey)
        {
            SaveStreamToDB(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(szValue)), szKey);
        }

        public void SaveStreamToDB(Stream streamValue, string szKey)
        {
            // Rewinding makes a stream that was already read still save its whole content. A
            // non-seekable stream is saved from wherever it currently stands.
            if (streamValue.CanSeek)
            {
                streamValue.Seek(0, SeekOrigin.Begin);
            }

            lock (m_ISStore)
            {
                // FileMode.Create truncates an existing file, so saving a key replaces its old
                // value and never appends to it.
                using (IsolatedStorageFileStream fs = m_ISStore.OpenFile(szKey, FileMode.Create, FileAccess.Write))
                {
                    streamValue.CopyTo(fs);
                }
            }
        }

        public void SaveDateTimeToDB(DateTime dtValue, string szKey)
        {
            SaveStringToDB(Convert.ToString(dtValue.ToBinary()), szKey);
        }

        private byte[] ReadFromDB(string szKey)
        {
            lock (m_ISStore)
            {
                // A missing key gives null, which each Retrieve method turns into false, leaving
                // its out value null or DateTime.MinValue.
                if (!m_ISStore.FileExists(szKey))
                {
                    return null;
                }

                using (IsolatedStorageFileStream fs = m_ISStore.OpenFile(szKey, FileMode.Open, FileAccess.Read))
                {
                    MemoryStream data = new MemoryStream();
                    fs.CopyTo(data);
                    return data.ToArray();
                }
            }
        }
    }
}
