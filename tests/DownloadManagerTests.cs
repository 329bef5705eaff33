/*
 * Drives DownloadManager through local temp files and a one-request slow HTTP server. Queued
 * downloads run in order and report progress on their DownloadItem. Failures and cancellation
 * leave the queue running and the item in the expected state. Immediate downloads bypass the item
 * list, and status bookkeeping and ReadableStatus text are checked with no transfer. Slow
 * PropertyChanged handlers run on the thread raising the event and so delay later reports.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DownloadManagerLib;
using Xunit;

public class DownloadManagerTests
{
    /// <summary>
    /// Fills a temp file with the bytes 0, 1, 2 and so on, wrapping at 256, so a size of 300 ends
    /// 255, 0, …, 43. It returns the file's URI, which the manager downloads like a web address.
    /// </summary>
    private static Uri NewFile(int size)
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)i).ToArray());
        return new Uri(path);
    }

    // a server of the test's own on 127.0.0.1 that answers after 300 ms and sends 320 KB slowly, 16 KB every 50 ms
    private static Uri StartSlowServer()
    {
        // Port 0 lets the OS pick a free port; the TcpListener is stopped at once so HttpListener
        // can bind that port number.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        string prefix = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)port.LocalEndpoint).Port);
        port.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        // GetContext is called once, so the server answers a single request and then disposes the
        // listener.
        Task.Run(() =>
        {
            using (listener)
            {
                HttpListenerResponse response = listener.GetContext().Response;
                Thread.Sleep(300);
                // The length, 20 × 16384 = 327680 bytes, is set before any data is sent; with the
                // 300 ms wait the whole reply takes about 1.3 s.
                response.ContentLength64 = 20 * 16384;
                try
                {
                    for (int i = 0; i < 20; i++)
                    {
                        response.OutputStream.Write(new byte[16384], 0, 16384);
                        response.OutputStream.Flush();
                        Thread.Sleep(50);
                    }
                }
                catch (Exception)
                {
                    // the client went away
                }
            }
        });
        return new Uri(prefix + "slow.bin");
    }

    // a UI thread's context: what is posted to it waits for the thread, which a blocking call holds
    private class BlockedUiThread : SynchronizationContext
    {
        /// <summary>
        /// The callback is dropped, so a continuation posted here never runs, just as one posted to
        /// a blocked UI thread would not.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state)
        {
        }
    }

    [Fact]
    public async Task QueuedDownloadsRunOneAtATime()
    {
        var manager = new DownloadManager(new ObservableCollection<DownloadItem>());
        var counts = new List<int>();
        // Records the queued count at each notification; the lock guards the list because
        // notifications may come from worker threads.
        manager.PropertyChanged += (s, e) => { lock (counts) counts.Add(manager.TotalQueuedDownloadsCount); };

        // The 300000-byte first file keeps the first download busy, so the second, at index 1 in
        // queue order, is still Pending.
        Task<byte[]> first = manager.QueueDownloadFileAsync(NewFile(300000), null, "First", "state");
        Task<byte[]> second = manager.QueueDownloadFileAsync(NewFile(1000), null, "second", null);
        DownloadItem waiting = manager.DownloadItems[1];
        Assert.Equal(DownloadStatus.Pending, waiting.Status);
        Assert.Equal(2, manager.TotalQueuedDownloadsCount);

        Assert.Equal(300000, (await first).Length);
        Assert.Equal(1000, (await second).Length);
        Assert.Equal("state", manager.DownloadItems[0].UserState);
        Assert.All(manager.DownloadItems, item => Assert.Equal(DownloadStatus.Completed, item.Status));
        Assert.Equal(0, manager.TotalQueuedDownloadsCount);
        Assert.Contains(2, counts);

        // the same name, in another case, takes the item already there
        await manager.QueueDownloadFileAsync(NewFile(10), null, "FIRST", null);
        Assert.Equal(2, manager.DownloadItems.Count);
    }

    [Fact]
    public async Task DownloadReportsProgressOnItsItem()
    {
        var manager = new DownloadManager(new List<DownloadItem>());
        var statuses = new List<string>();
        // The handler is attached after queuing, so earlier reports go unrecorded; the
        // 1000000-byte file leaves room for reports after that.
        Task<byte[]> download = manager.QueueDownloadFileAsync(NewFile(1000000), null, "big", null);
        DownloadItem item = manager.DownloadItems[0];
        item.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == "ReadableStatus")
                lock (statuses) statuses.Add(item.ReadableStatus);
            // a slow listener, as a screen is: reports still in hand when the transfer ends must not undo Completed
            if (e.PropertyName == "Percent")
                Thread.Sleep(20);
        };

        await download;
        // Progress reports can still arrive after the task completes, so the test waits for 100%
        // and 200 ms more, then checks that Completed held.
        Assert.True(SpinWait.SpinUntil(() => item.Percent == 100, 5000));
        Thread.Sleep(200);
        Assert.Equal(DownloadStatus.Completed, item.Status);
        lock (statuses)
        {
            // At least one intermediate percentage, such as Downloading... 42%, must have been
            // shown.
            Assert.Contains(statuses, status => status.StartsWith("Downloading... ") && status != "Downloading... 0%" && status != "Downloading... 100%");
        }
    }

    [Fact]
    public async Task FailedDownloadThrowsAndTheQueueGoesOn()
    {
        var manager = new DownloadManager(new List<DownloadItem>());
        // A GUID in the name ensures no such file exists.
        Task<byte[]> missing = manager.QueueDownloadFileAsync(new Uri(Path.Combine(Path.GetTempPath(), "missing-" + Guid.NewGuid())), null, "missing", null);
        Task<byte[]> next = manager.QueueDownloadFileAsync(NewFile(100), null, "next", null);

        // The failure comes out of the task as a WebException, the item is marked Failed, and the
        // download queued behind it still completes.
        await Assert.ThrowsAsync<WebException>(() => missing);
        Assert.Equal(DownloadStatus.Failed, manager.DownloadItems[0].Status);
        Assert.Equal(100, (await next).Length);
    }

    [Fact]
    public async Task CancelledDownloadsStop()
    {
        var manager = new DownloadManager(new List<DownloadItem>());
        var cancellation = new CancellationTokenSource();
        Task<byte[]> download = manager.QueueDownloadFileAsync(StartSlowServer(), null, "slow", null, cancellation.Token);
        DownloadItem item = manager.DownloadItems[0];
        // a slow listener: the report in hand ends after the user's Cancelled mark
        item.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == "Percent")
                Thread.Sleep(100);
        };
        // Waits until data has flowed, so the cancel hits a running transfer rather than a pending
        // one.
        Assert.True(SpinWait.SpinUntil(() => item.Percent > 0, 5000));

        // The Cancelled mark set before the token fires sets a user's cancel apart. Percent must
        // go back to 0 and Cancelled must stay, though the 100 ms handler may still be finishing a
        // report.
        manager.UpdateDownloadItemStatus("slow", DownloadStatus.Cancelled);
        cancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => download);
        Assert.Equal(0, item.Percent);
        Assert.Equal(DownloadStatus.Cancelled, item.Status);

        // cancelled by the app as it exits, not by the user: the item keeps its progress, to be re-started
        var exiting = new CancellationTokenSource();
        Task<byte[]> unmarked = manager.QueueDownloadFileAsync(StartSlowServer(), null, "exiting", null, exiting.Token);
        Assert.True(SpinWait.SpinUntil(() => manager.DownloadItems[1].Percent > 0, 5000));
        exiting.Cancel();
        // WhenAny against a 5000 ms delay makes the test fail rather than hang if the cancel is
        // not honoured.
        Assert.Same(unmarked, await Task.WhenAny(unmarked, Task.Delay(5000)));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => unmarked);
        Assert.Equal(DownloadStatus.Downloading, manager.DownloadItems[1].Status);
        Assert.True(manager.DownloadItems[1].Percent > 0);

        // The token cancels itself after 100 ms, before the server's 300 ms wait ends, so no data
        // has arrived.
        var immediate = new CancellationTokenSource(100);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => manager.ImmediatlyDownloadFileAsync(StartSlowServer(), immediate.Token));
    }

    [Fact]
    public async Task ImmediateDownloadsSkipTheQueue()
    {
        var manager = new DownloadManager(new List<DownloadItem>());
        Uri file = NewFile(5000);
        // The async form gives the bytes and the sync form a stream; asking for 10000 bytes from
        // it gets all 5000.
        Assert.Equal(5000, (await manager.ImmediatlyDownloadFileAsync(file)).Length);
        using (Stream stream = manager.ImmediatlyDownloadFile(file))
        {
            Assert.Equal(5000, new BinaryReader(stream).ReadBytes(10000).Length);
        }
        Assert.Empty(manager.DownloadItems);

        // called on a UI thread, the call must not wait for its own thread
        SynchronizationContext context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new BlockedUiThread());
        try
        {
            // Getting a stream back shows the sync call finished without a callback on the blocked
            // context.
            using (Stream stream = manager.ImmediatlyDownloadFile(file, 5000))
            {
                Assert.NotNull(stream);
            }
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(context);
        }

        // A missing file, and a 100 ms limit against a server that waits 300 ms, both give null
        // rather than throwing.
        Assert.Null(manager.ImmediatlyDownloadFile(new Uri(Path.Combine(Path.GetTempPath(), "missing-" + Guid.NewGuid()))));
        Assert.Null(manager.ImmediatlyDownloadFile(StartSlowServer(), 100));
    }

    [Fact]
    public void StatusBookkeeping()
    {
        var items = new List<DownloadItem>();
        var manager = new DownloadManager(items);
        var item = new DownloadItem { Name = "app" };
        // The item is added after the manager is built, yet the updates below reach it, so the
        // manager works on the list it was given.
        items.Add(item);

        // An unknown name changes nothing, throws nothing and is not in a positive state.
        manager.UpdateDownloadItemStatus("other", DownloadStatus.Failed);
        Assert.Equal(DownloadStatus.Pending, item.Status);
        Assert.False(manager.DownloadAlreadyInPossitiveState("other"));

        var positive = new List<DownloadStatus>();
        foreach (DownloadStatus status in Enum.GetValues(typeof(DownloadStatus)))
        {
            manager.UpdateDownloadItemStatus("app", status);
            Assert.Equal(status, item.Status);
            if (manager.DownloadAlreadyInPossitiveState("app"))
                positive.Add(status);
        }
        // Enum.GetValues lists values by their underlying number, so this is the enum order of
        // these six; Failed, Cancelled and FailedInstalling must not count as positive.
        Assert.Equal(new[] { DownloadStatus.Pending, DownloadStatus.Downloading, DownloadStatus.Completed, DownloadStatus.Resuming, DownloadStatus.Installing, DownloadStatus.Installed }, positive);
    }

    [Fact]
    public void ReadableStatusGroupsStatusAndPercent()
    {
        // Downloading and Resuming add the percent to their text; Installing, Installed,
        // FailedInstalling and Cancelled show fixed text.
        var item = new DownloadItem { Percent = 42, Status = DownloadStatus.Downloading };
        Assert.Equal("Downloading... 42%", item.ReadableStatus);
        item.Status = DownloadStatus.Resuming;
        Assert.Equal("Resuming... 42%", item.ReadableStatus);
        item.Status = DownloadStatus.Installing;
        Assert.Equal("Installing...", item.ReadableStatus);
        item.Status = DownloadStatus.Installed;
        Assert.Equal("Installed Successfully", item.ReadableStatus);
        item.Status = DownloadStatus.FailedInstalling;
        Assert.Equal("Can't install. device is Fully unlocked?", item.ReadableStatus);
        item.Status = DownloadStatus.Cancelled;
        Assert.Equal("Cancelled", item.ReadableStatus);
    }
}
