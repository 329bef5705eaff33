// Stand-in for IsolatedStorageSettings, the Windows Phone platform's settings store, which .NET lacks:
// the application's settings by key, loaded on first use from a file in the application's isolated store
// and written back there by Save, each value with its own type (through the SharpSerializer stand-in).
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Polenter.Serialization;

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// Unlike the Windows Phone class, which implements IDictionary&lt;string, object&gt; and also
    /// offers TryGetValue, Clear, Count, Keys and Values, this stub has only the indexer, Contains,
    /// Add, Remove and Save.
    /// </summary>
    public sealed class IsolatedStorageSettings
    {
        private const string SETTINGS_FILE_NAME = "__ApplicationSettings";
        private static IsolatedStorageSettings _ApplicationSettings;
        private Dictionary<string, object> _Settings = new Dictionary<string, object>();

        private IsolatedStorageSettings()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(SETTINGS_FILE_NAME))
                    return;

                using (var reader = new StreamReader(store.OpenFile(SETTINGS_FILE_NAME, FileMode.Open, FileAccess.Read)))
                {
                    foreach (JProperty setting in JObject.Parse(reader.ReadToEnd()).Properties())
                        _Settings[setting.Name] = SharpSerializer.FromToken(setting.Value);
                }
            }
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                if (_ApplicationSettings == null)
                    _ApplicationSettings = new IsolatedStorageSettings();
                return _ApplicationSettings;
            }
        }

        public object this[string key]
        {
            get { return _Settings[key]; }
            set { _Settings[key] = value; }
        }

        public bool Contains(string key)
        {
            return _Settings.ContainsKey(key);
        }

        public void Add(string key, object value)
        {
            _Settings.Add(key, value);
        }

        public bool Remove(string key)
        {
            return _Settings.Remove(key);
        }

        public void Save()
        {
            var settings = new JObject();
            foreach (KeyValuePair<string, object> setting in _Settings)
                settings[setting.Key] = SharpSerializer.ToToken(setting.Value);

            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var writer = new StreamWriter(store.CreateFile(SETTINGS_FILE_NAME)))
            {
                writer.Write(settings.ToString());
            }
        }
    }
}
