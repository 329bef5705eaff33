// The short example: downloads the given URLs one at a time, as the Bazaar phone client does,
// and keeps each file in the cache. Run: dotnet run --project example -- URL...
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BazaarLocalization;
using DownloadManagerLib;
using WindowsPhoneCache;

class Program
{
    private const string LAST_DOWNLOAD_KEY = "LastDownload";

    static async Task Main(string[] args)
    {
        Console.WriteLine(AppResources.LNG_downloads);
        CacheManager cache = CacheManager.GetInstance();
        if (cache.ContainsConfigurationValue(LAST_DOWNLOAD_KEY))
            Console.WriteLine("Last download of the run before: {0}", cache.ReadConfigurationValue<string>(LAST_DOWNLOAD_KEY));

        var items = new ObservableCollection<DownloadItem>();
        items.CollectionChanged += (sender, e) =>
        {
            // Each item is subscribed as it is added, so its later status changes print too.
            foreach (DownloadItem item in e.NewItems)
            {
                Console.WriteLine("{0}: {1}", item.Name, item.ReadableStatus);
                item.PropertyChanged += (s, p) =>
                {
                    if (p.PropertyName == "ReadableStatus")
                        Console.WriteLine("{0}: {1}", item.Name, item.ReadableStatus);
                };
            }
        };

        var manager = new DownloadManager(items);
        // Select is lazy, so the URLs are queued only inside ToArray. A malformed URL throws
        // UriFormatException there, after the URLs before it are already queued and before WhenAll
        // awaits them. The manager runs the queued downloads one at a time.
        await Task.WhenAll(args.Select(url => Download(manager, cache, new Uri(url))).ToArray());
    }

    static async Task Download(DownloadManager manager, CacheManager cache, Uri url)
    {
        // URLs that end in the same file name, even in another case, share one item in the
        // manager.
        string name = Path.GetFileName(url.LocalPath);
        try
        {
            byte[] data = await manager.QueueDownloadFileAsync(url, null, name, null);
            // the phone ran this on its one UI thread; here the downloads end on worker threads
            lock (cache)
            {
                Console.WriteLine("{0} cached at {1}", name, cache.WriteToCache(name, data));
                cache.SetConfigurationValue(LAST_DOWNLOAD_KEY, name);
            }
        }
        catch (Exception e)
        {
            // QueueDownloadFileAsync adds the item before the download starts, so a failed
            // download still has its item and status.
            DownloadItem item = manager.DownloadItems.First(_ => _.Name == name);
            Console.WriteLine("{0} failed: {1} ({2})", name, e.Message, item.ReadableStatus);
        }
    }
}
