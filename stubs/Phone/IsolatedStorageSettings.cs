// Stand-in for the phone's System.IO.IsolatedStorage.IsolatedStorageSettings: the application's
// settings, kept in a file of its isolated store, written on each change and read back with their
// types (one "type<TAB>key<TAB>value" line each), so they outlive a restart of the application.
using System.Collections.Generic;
using System.Globalization;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        private const string SETTINGS_FILE = "__ApplicationSettings";

        private Dictionary<string, object> m_Values = new Dictionary<string, object>();

        /// <summary>
        /// The settings as the application's store holds them now.
        /// </summary>
        public static IsolatedStorageSettings ApplicationSettings
        {
            // A new instance loaded from the file on each read, unlike the phone, which returns
            // one shared instance.
            get
            {
                IsolatedStorageSettings settings = new IsolatedStorageSettings();
                settings.Load();
                return settings;
            }
        }

        public int Count { get { return m_Values.Count; } }

        public bool Contains(string key)
        {
            return m_Values.ContainsKey(key);
        }

        public void Add(string key, object value)
        {
            m_Values.Add(key, value);
            // Saved on each Add or set, unlike the phone, which writes only on its public Save or
            // on application exit.
            Save();
        }

        public object this[string key]
        {
            get { return m_Values[key]; }
            set { m_Values[key] = value; Save(); }
        }

        private void Load()
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            if (!store.FileExists(SETTINGS_FILE))
            {
                return;
            }
            using (StreamReader reader = new StreamReader(store.OpenFile(SETTINGS_FILE, FileMode.Open, FileAccess.Read)))
            {
                string szLine;
                while ((szLine = reader.ReadLine()) != null)
                {
                    string[] fields = szLine.Split('\t');
                    m_Values[fields[1]] = Convert.ChangeType(fields[2], Type.GetType(fields[0]), CultureInfo.InvariantCulture);
                }
            }
        }

        private void Save()
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            lock (typeof(IsolatedStorageSettings))
            {
                using (StreamWriter writer = new StreamWriter(store.OpenFile(SETTINGS_FILE, FileMode.Create, FileAccess.Write)))
                {
                    foreach (KeyValuePair<string, object> pair in m_Values)
                    {
                        writer.WriteLine("{0}\t{1}\t{2}", pair.Value.GetType().FullName, pair.Key, Convert.ToString(pair.Value, CultureInfo.InvariantCulture));
                    }
                }
            }
        }
    }
}
