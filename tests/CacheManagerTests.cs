using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using WindowsPhoneCache;
using Xunit;

public class CachedApp
{
    public string Name { get; set; }
    public List<string> Screenshots { get; set; }
}

public class CacheManagerTests
{
    /// <summary>
    /// xUnit builds a new CacheManagerTests for every test, so this runs once per test.
    /// </summary>
    private readonly CacheManager _Cache = CacheManager.GetInstance();

    // loads WindowsPhoneCache and its stand-ins anew, as the program's next run does
    private class NextRun : AssemblyLoadContext
    {
        public NextRun() : base(true) { }

        /// <summary>
        /// Returning null hands every other assembly to the default context, so only
        /// WindowsPhoneCache and Stubs are loaded again from the output folder, with fresh static
        /// fields.
        /// </summary>
        protected override Assembly Load(AssemblyName name)
        {
            if (name.Name != "WindowsPhoneCache" && name.Name != "Stubs")
                return null;
            return LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"));
        }
    }

    [Fact]
    public void SettingsAreKeptForTheNextRun()
    {
        string text = "kept";
        // SetConfigurationValue gives true when it stores a new value and false when the key
        // already holds an equal one; 3 and then 4 both give true.
        Assert.True(_Cache.SetConfigurationValue("SettingsText", text));
        Assert.False(_Cache.SetConfigurationValue("SettingsText", text));
        Assert.True(_Cache.SetConfigurationValue("SettingsCount", 3));
        Assert.True(_Cache.SetConfigurationValue("SettingsCount", 4));
        Assert.True(_Cache.ContainsConfigurationValue("SettingsCount"));
        Assert.Equal(4, _Cache.ReadConfigurationValue<int>("SettingsCount"));

        // This CacheManager type differs from the one used above, so the instance is held as
        // dynamic and its generic methods bind at run time; it shares no statics with the first
        // load, so it can only find the values in storage.
        dynamic nextRun = new NextRun().LoadFromAssemblyName(new AssemblyName("WindowsPhoneCache"))
            .GetType("WindowsPhoneCache.CacheManager").GetMethod("GetInstance").Invoke(null, null);
        Assert.Equal("kept", nextRun.ReadConfigurationValue<string>("SettingsText"));
        Assert.Equal(4, nextRun.ReadConfigurationValue<int>("SettingsCount"));

        _Cache.DeleteConfigurationValue("SettingsCount");
        Assert.False(_Cache.ContainsConfigurationValue("SettingsCount"));
        Assert.Throws<ArgumentException>(() => _Cache.ReadConfigurationValue<int>("SettingsCount"));
    }

    [Fact]
    public void ObjectsAreCachedByKey()
    {
        var app = new CachedApp { Name = "Bazaar", Screenshots = new List<string> { "one.png", "two.png" } };
        _Cache.WriteToCache("ObjectApp", app);
        // A second write under the same key replaces the first, and the object is stored in a file
        // named after the key plus .cache.
        _Cache.WriteToCache("ObjectApp", new CachedApp { Name = "Bazaar 2", Screenshots = app.Screenshots });
        Assert.True(IsolatedStorageFile.GetUserStoreForApplication().FileExists("ObjectApp.cache"));

        CachedApp cached = _Cache.ReadFromCache<CachedApp>("ObjectApp");
        Assert.Equal("Bazaar 2", cached.Name);
        Assert.Equal(app.Screenshots, cached.Screenshots);

        _Cache.RemoveFromCache("ObjectApp");
        Assert.False(_Cache.ContainsCacheValue("ObjectApp"));
    }

    [Fact]
    public void BytesAreCachedAsTheyAre()
    {
        byte[] bytes = { 0, 1, 2, 255 };
        // A byte array is stored under its key as the file name, with no .cache ending, and the
        // call returns the phone's isolated-store path.
        string path = _Cache.WriteToCache("bytes.xap", bytes);

        Assert.Equal(Path.Combine("\\Applications\\Data\\9DAF0FCC-A0EE-4CFC-905A-CC812D678A35\\Data\\IsolatedStore", "bytes.xap"), path);
        using (Stream file = IsolatedStorageFile.GetUserStoreForApplication().OpenFile("bytes.xap", FileMode.Open))
        {
            // Asking for 10 bytes from a 4-byte file returns only those 4, so equality shows the
            // file holds the raw bytes with nothing added.
            Assert.Equal(bytes, new BinaryReader(file).ReadBytes(10));
        }
        Assert.True(_Cache.ContainsCacheValue("bytes.xap"));
        Assert.Equal(bytes, _Cache.ReadFromCache<byte[]>("bytes.xap"));
    }

    [Fact]
    public void AsyncCacheCallsWorkOnAWorkerThread()
    {
        // The calls are not awaited; SpinUntil polls for up to 5000 ms and gives false on timeout,
        // which fails the assert.
        _Cache.WriteToCacheAsync("AsyncValue", 7);
        Assert.True(SpinWait.SpinUntil(() => _Cache.ContainsCacheValue("AsyncValue"), 5000));

        _Cache.RemoveFromCacheAsync("AsyncValue");
        Assert.True(SpinWait.SpinUntil(() => !_Cache.ContainsCacheValue("AsyncValue"), 5000));
    }
}
