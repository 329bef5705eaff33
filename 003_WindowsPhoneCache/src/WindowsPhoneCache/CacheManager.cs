/*
 * Stores two kinds of data on the device through a single shared instance: cache entries, each
 * kept as its own file in the application's isolated storage, and configuration values kept in the
 * application settings dictionary. Every cache operation maps the key to a file name through the
 * same helper, so existence checks, writes, reads and deletes all agree on the file. Byte arrays
 * are written raw, and ReadFromCache picks raw or deserialized reading from the requested type, so
 * an entry must be read back with the same kind of type it was written with.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading.Tasks;
using Polenter.Serialization;

namespace WindowsPhoneCache
{
    public class CacheManager
    {
        private const String APPLICATION_GUID = "9DAF0FCC-A0EE-4CFC-905A-CC812D678A35";
        private const String CACHE_FILES_SUFFIX = ".cache";

        #region members
        /// <summary>
        /// Created once when the class loads; the constructor is private, so GetInstance is the
        /// only way to reach it.
        /// </summary>
        private static CacheManager _instance = new CacheManager();
        private IsolatedStorageFile _IsolatedStorage;
        private IsolatedStorageSettings _IsolatedStorageSettings;
        #endregion

      


        private CacheManager()
        {
            _IsolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
            _IsolatedStorageSettings = IsolatedStorageSettings.ApplicationSettings;
        }

   

        public static CacheManager GetInstance()
        {
            return _instance;
        }

        //cache functions
      

        public bool ContainsCacheValue(String cacheKey)
        {
            return _IsolatedStorage.FileExists(getCacheFileNameByCacheKey(cacheKey));
        }

        //Configurations Functions
        public bool ContainsConfigurationValue(String configurationKey)
        {
            return _IsolatedStorageSettings.Contains(configurationKey);
        }
        public bool SetConfigurationValue(String Key, object value)
        {
            bool hasChanges = false;

            if (ContainsConfigurationValue(Key))
            {
                // A value is saved only if it differs here or the key is new, and the result tells
                // the caller whether a save happened.
                if (_IsolatedStorageSettings[Key] != value)
                {
                    _IsolatedStorageSettings[Key] = value;
                    hasChanges = true;
                }
            }
            else
            {
                _IsolatedStorageSettings.Add(Key, value);
                hasChanges = true;
            }

            if (hasChanges)
            {
                _IsolatedStorageSettings.Save();
            }

            return hasChanges;
        }
        public void DeleteConfigurationValue(String Key)
        {
            if (ContainsConfigurationValue(Key))
            {
                _IsolatedStorageSettings.Remove(Key);
                _IsolatedStorageSettings.Save();
            }

        }

        public T ReadConfigurationValue<T>(String Key)
        {
            if (ContainsConfigurationValue(Key))
            {
                // The cast throws if the stored value is not of type T.
                return (T)_IsolatedStorageSettings[Key];
            }
            else
            {
                throw new ArgumentException(String.Format("Configuration {0} does not exists in the configuration cache", Key));
            }
        }

        public String WriteToCache(String cacheKey, object obj)
        {
            // Any existing entry for this key is deleted first, so the new file is created fresh.
            if (ContainsCacheValue(cacheKey))
            {
                
                RemoveFromCache(cacheKey);
            }

            using (var writeFile = _IsolatedStorage.CreateFile(getCacheFileNameByCacheKey(cacheKey)))
            {
                
                // do a direct binary dump of byte[] data
                if (obj is byte[])
                {
                    // BinaryWriter writes the array bytes with no length prefix, which is why
                    // ReadFromCache reads the whole file length back.
                    using (System.IO.BinaryWriter sw = new System.IO.BinaryWriter(writeFile))
                    {
                        sw.Write((byte[])obj);
                    }

                }
                else
                {
                    //do a serialize of this object
                    var serializer = new SharpSerializer();
                    serializer.Serialize(obj, writeFile);
                    
                }
                // The returned string joins a fixed folder prefix with the entry's file name;
                // storage calls here use only the file name.
                return Path.Combine(String.Format("\\Applications\\Data\\{0}\\Data\\IsolatedStore", APPLICATION_GUID), getCacheFileNameByCacheKey(cacheKey));

            }
        }

        public void WriteToCacheAsync(String cacheKey, object obj)
        {
            
            // Returns at once with no task handed back, so the caller cannot wait for the write or
            // see its exceptions.
            Task.Factory.StartNew(() => WriteToCache(cacheKey, obj));
        }


        public T ReadFromCache<T>(String cacheKey)
        {
            using (var readFile = _IsolatedStorage.OpenFile(getCacheFileNameByCacheKey(cacheKey), FileMode.Open, FileAccess.Read))
            {
                // byte[] data was written as a direct binary dump
                if (typeof(T) == typeof(byte[]))
                {
                    // The file length is cast to int and read in one call, giving back exactly the
                    // bytes WriteToCache dumped.
                    return (T)(object)new BinaryReader(readFile).ReadBytes((int)readFile.Length);
                }

                var serializer = new SharpSerializer();
                object value = serializer.Deserialize(readFile);
                return (T)value;
            }
        }

        public void RemoveFromCache(String cacheKey)
        {
            if (ContainsCacheValue(cacheKey))
            {
                _IsolatedStorage.DeleteFile(getCacheFileNameByCacheKey(cacheKey));
            }
        }

        public void RemoveFromCacheAsync(String cacheKey)
        {
            // Like WriteToCacheAsync, this gives the caller nothing to wait on.
            Task.Factory.StartNew(() => RemoveFromCache(cacheKey));

        }


        private String getCacheFileNameByCacheKey(String cacheKey)
        {
            // A key with any dot is used as the file name unchanged, for example "photo.jpg";
            // otherwise the suffix is added, so "user" becomes "user.cache".
            if (cacheKey.Contains("."))
            {
                return cacheKey;
            }

            return cacheKey + CACHE_FILES_SUFFIX;
        }

    }
}
