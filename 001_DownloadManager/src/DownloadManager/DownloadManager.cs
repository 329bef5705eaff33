using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.ComponentModel;

namespace DownloadManagerLib
{
    /// <summary>
    /// Runs at most MAX_PARALLEL_DOWNLOADS queued downloads at once. Further calls wait on an
    /// unstarted Task until a finishing download starts it.
    /// </summary>
    public class DownloadManager : INotifyPropertyChanged
    {
        private const int MAX_PARALLEL_DOWNLOADS = 1; // only 1 parallel download at a time
        /// <summary>
        /// Changed with Interlocked. Added to the queue length, it gives TotalQueuedDownloadsCount.
        /// </summary>
        private int _CurrentActiveQueuedDownloads = 0; //'internal' counter
        private IList<DownloadItem> _DownloadItems;
        private Queue<Task> _QueuedDownloadTasks; // download tasks queue.

        private object QueueLockObject; // locks

        // v 0.2 - support notification
        // Event to notify the update of 'totalDownloadsCount'.
        public event PropertyChangedEventHandler PropertyChanged;

        // entire list of queued and downloading items.
        public IList<DownloadItem> DownloadItems
        {
            get { return _DownloadItems; }
            set 
            {
                // set the list 
                _DownloadItems = value; 

                // notify!
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("DownloadItems"));
            }
        }

        // public part, return Number of total (active + queued) items downloading.
        public int TotalQueuedDownloadsCount
        {
            // One download running and two waiting gives 3.
            get { return _CurrentActiveQueuedDownloads + _QueuedDownloadTasks.Count; }
        }


        /// <summary>
        /// constructor - creates the manager over the given list of download items
        /// </summary>
        /// <param name="ListToFillWithDownloadItems"></param>
        public DownloadManager(IList<DownloadItem> ListToFillWithDownloadItems)
        {
            // The caller's list is kept as given, so items added by QueueDownloadFileAsync appear
            // in it.
            _DownloadItems = ListToFillWithDownloadItems;
            QueueLockObject = new object();
            _QueuedDownloadTasks = new Queue<Task>();
        }

        /// <summary>
        /// The name must match exactly, with case. Only the first match changes, and no match does
        /// nothing.
        /// </summary>
        public void UpdateDownloadItemStatus(string DownloadName, DownloadStatus status)
        {
            var download = _DownloadItems.Where(_ => _.Name == DownloadName);
            if (download.Count() > 0)
                download.First().Status = status;
        }
        /// <summary>
        /// True when any item with this exact name is in one of the positive states. This includes
        /// items already completed or installed.
        /// </summary>
        public bool DownloadAlreadyInPossitiveState(string DownloadName)
        {
            var download = _DownloadItems.Where(_ => _.Name == DownloadName && (_.Status == DownloadStatus.Pending || _.Status == DownloadStatus.Downloading || _.Status == DownloadStatus.Completed || _.Status == DownloadStatus.Resuming || _.Status == DownloadStatus.Installing || _.Status == DownloadStatus.Installed));
            return download.Count() > 0;
        }


        /// <summary>
        /// Queue a download, specifying the url and the url of the image.
        /// </summary>
        /// <param name="URL"></param>
        /// <param name="ImageURL">url of the image shown for the download</param>
        public async Task<byte[]> QueueDownloadFileAsync(Uri URL, Uri ImageURL, string DownloadName, object UserStateObject)
        {
            // A default token is never cancelled.
            return await QueueDownloadFileAsync(URL, ImageURL, DownloadName, UserStateObject, new CancellationToken());
        }
        /// <summary>
        /// An item whose name matches ignoring case is reused. Its stored URL, ImageURL and
        /// UserState are kept, but the URL passed here is the one downloaded.
        /// </summary>
        public async Task<byte[]> QueueDownloadFileAsync(Uri URL, Uri ImageURL, string DownloadName, object UserStateObject, CancellationToken cancellationToken)
        {
            // find item within the Items list - If not found (new DownloadItem)
            IEnumerable<DownloadItem> result = DownloadItems.Where(_ => string.Compare(_.Name, DownloadName, StringComparison.OrdinalIgnoreCase) == 0);
            DownloadItem currentDownloadItem;
            if (result.Count() > 0)
            {
                currentDownloadItem = result.First();
            }
            else
            {
                // Create new DownloadItem
                currentDownloadItem = new DownloadItem();
                currentDownloadItem.Name = DownloadName;
                currentDownloadItem.URL = URL;
                currentDownloadItem.ImageURL = ImageURL;
                currentDownloadItem.Percent = 0;
                currentDownloadItem.UserState = UserStateObject; // v0.3
                currentDownloadItem.Status = DownloadStatus.Pending;

                // add entry to downloading list
                _DownloadItems.Add(currentDownloadItem);
            }

            // Every path past this point runs the finally block. It releases one waiting call and
            // decrements the counter.
            try
            {
                byte[] downloadedData = null;

                // check if we do not reach the limit queue.
                // if we do, just wait and execute the task when the queue is available.
                if (_CurrentActiveQueuedDownloads >= MAX_PARALLEL_DOWNLOADS)
                {
                    // prepare task to wait in queue.
                    Task task = new Task(() => { });

                    // enqueue and Raise notification
                    _QueuedDownloadTasks.Enqueue(task);
                    // The task is never started here. The await below resumes only once a
                    // finishing download dequeues and starts it.
                    RaiseTotalQueuedDownloadsCountChanged();

                    // set status
                    currentDownloadItem.Status = DownloadStatus.Pending;

                    // wait for a task to finish
                    await Task.WhenAny(task);
                }

                // we got here if we need to download (not only queue)
                Interlocked.Increment(ref _CurrentActiveQueuedDownloads);

                // Raise notification
                RaiseTotalQueuedDownloadsCountChanged();

                //set status
                currentDownloadItem.Status = DownloadStatus.Downloading;

                // The body either sets Completed or throws, so it runs once.
                while (currentDownloadItem.Status == DownloadStatus.Downloading || currentDownloadItem.Status == DownloadStatus.Resuming)
                {
                    // Only cancellation is handled here. Other exceptions go to the outer catch,
                    // which marks the item Failed.
                    try
                    {
                        // send
                        downloadedData = await ImmediatlyDownloadFileAsync(URL, cancellationToken, currentDownloadItem);

                        //set status
                        currentDownloadItem.Status = DownloadStatus.Completed;

                    }
                    catch (OperationCanceledException)
                    {
                        // reset progress, only if the user is cancelling - If the app is exiting, it will be re-started 
                        if (currentDownloadItem.Status == DownloadStatus.Cancelled)
                        {
                            // Progress is cleared only when the user marked the item Cancelled.
                            // Otherwise the item keeps its status and progress so it can be
                            // restarted.
                            currentDownloadItem.Percent = 0;
                            currentDownloadItem.Status = DownloadStatus.Cancelled;
                        }

                        // Rethrown so the caller sees the cancellation. The outer catch leaves the
                        // status untouched for it.
                        throw;
                    }
                }
                return downloadedData;
            }
            catch (Exception e)
            {
                // v0.2 - set status downloadfailed, to give support for updating database with stuff.
                // a cancelled download is no failure: it keeps its status (Cancelled, or Downloading to be re-started)
                if (!(e is OperationCanceledException))
                    currentDownloadItem.Status = DownloadStatus.Failed;

                // we do not want to consume the exception here, send it to the client.. pass it on:
                throw;
            }
            finally
            {
                // if queue has items, give go to next await
                if (_QueuedDownloadTasks.Count > 0)
                {
                    // Waiting calls are released oldest first. The released call does not recheck
                    // the limit; it increments the counter itself.
                    Task DequeuedTask = _QueuedDownloadTasks.Dequeue();
                    // Starting runs the empty body, which completes the task the waiting call
                    // awaits.
                    DequeuedTask.Start();
                }

                //remove from downloading       
                Interlocked.Decrement(ref _CurrentActiveQueuedDownloads);

                // Raise notification for downloads item list.
                RaiseTotalQueuedDownloadsCountChanged();
            } 
        }

        /// <summary>
        /// Simply goes to the server immediately and downloads a file 
        /// NO MATTER WHAT'S THE QUEUE...
        /// </summary>
        /// <param name="URL"></param>
        /// <returns></returns>
        public System.IO.Stream ImmediatlyDownloadFile(Uri URL)
        {
            // With no timeout, this blocks until the request completes or fails.
            return ImmediatlyDownloadFile(URL, Timeout.Infinite);
        }
        /// <summary>
        /// Blocks the calling thread for up to pTimeout milliseconds. It returns null on error, on
        /// timeout, or if reading Result throws.
        /// </summary>
        public System.IO.Stream ImmediatlyDownloadFile(Uri URL,int pTimeout)
        {
            WebClient wc = new WebClient();
            System.IO.Stream dataAsStream = null;

            ManualResetEvent Signal = new ManualResetEvent(false);
            OpenReadCompletedEventHandler openReadCompletedDel = null;
            openReadCompletedDel = (sender, e) =>
                {
                    // Signal is passed as the user state, so only this call's own request sets it.
                    if (e.UserState == Signal)
                    {
                        try
                        {
                            if (e.Error == null)
                            {
                                dataAsStream = e.Result;
                            }
                        }
                        catch
                        {
                            dataAsStream = null;
                        }
                        finally
                        {
                            Signal.Set();
                        }
                    }
                    // The handler detaches itself after its first completion, so the WebClient
                    // holds no reference to it.
                    wc.OpenReadCompleted -= openReadCompletedDel;
                };
            wc.OpenReadCompleted += openReadCompletedDel;
            // started off the caller's thread: a UI thread's context would get the completion, and this thread blocks below
            Task.Run(() => wc.OpenReadAsync(URL, Signal)).GetAwaiter().GetResult();
            // Wait until complete
            if (pTimeout == Timeout.Infinite)
                Signal.WaitOne();
            else
                Signal.WaitOne(pTimeout);
            // Still null if the wait timed out before the completion ran.
            return dataAsStream;

        }

        /// <summary>
        /// Simply goes to the server and downloads a file (converts to byte[])
        /// </summary>
        /// <param name="URL"></param>
        /// <returns></returns>
        public async Task<byte[]> ImmediatlyDownloadFileAsync(Uri URL)
        {
            // No item is bound, so progress is not reported anywhere.
            return await ImmediatlyDownloadFileAsync(URL, new CancellationToken(), null);
        }

        /// <summary>
        /// Simply goes to the server and downloads a file (converts to byte[]) (request cancellation)
        /// </summary>
        /// <param name="URL"></param>
        /// <returns></returns>
        public async Task<byte[]> ImmediatlyDownloadFileAsync(Uri URL, CancellationToken cancellationToken)
        {
            return await ImmediatlyDownloadFileAsync(URL, cancellationToken, null);
        }

        /// <summary>
        /// Internal call for the downloader, reports the progress to the given item
        /// </summary>
        /// <param name="URL"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task<byte[]> ImmediatlyDownloadFileAsync(Uri URL, CancellationToken cancellationToken, DownloadItem BindedDownloadItem)
        {
            // BindedDownloadItem may be null, in which case no progress handler is attached.
            DownloadProgressChangedEventHandler downloadProgressChangedDel = null;
            bool TransferEnded = false;
            if (BindedDownloadItem != null)
            {
                // reports come on worker threads, some after the user's Cancelled mark or the transfer's end: those must not set the status back
                downloadProgressChangedDel = (sender, e) =>
                {
                    // Shares the lock with the finally block, so TransferEnded cannot turn true in
                    // the middle of an update.
                    lock (BindedDownloadItem)
                    {
                        // Percent only rises. A lower report marks the item Resuming instead:
                        // after 60 then 10, Percent stays 60 and Status becomes Resuming.
                        if (e.ProgressPercentage > BindedDownloadItem.Percent)
                        {
                            BindedDownloadItem.Percent = e.ProgressPercentage;
                            if (!TransferEnded && BindedDownloadItem.Status != DownloadStatus.Cancelled)
                                BindedDownloadItem.Status = DownloadStatus.Downloading;
                        }
                        else if (e.ProgressPercentage < BindedDownloadItem.Percent && !TransferEnded && BindedDownloadItem.Status != DownloadStatus.Cancelled)
                            BindedDownloadItem.Status = DownloadStatus.Resuming;
                    }
                };
            }

            try
            {
                // A new WebClient per call, so CancelAsync aborts only this transfer.
                WebClient wc = new WebClient();
                if (BindedDownloadItem != null)
                    wc.DownloadProgressChanged += downloadProgressChangedDel;

                // Get binary data (the call that raises DownloadProgressChanged)
                Task<byte[]> dataTask = wc.DownloadDataTaskAsync(URL);

                // on cancellation, stop reporting progress to the item and abort the transfer
                using (cancellationToken.Register(() => { wc.DownloadProgressChanged -= downloadProgressChangedDel; wc.CancelAsync(); }))
                {
                    //Return to caller
                    return await dataTask;
                }
            }
            catch (WebException) when (cancellationToken.IsCancellationRequested)
            {
                // WebClient reports a transfer cancelled before its answer as a WebException
                throw new OperationCanceledException(cancellationToken);
            }
            finally
            {
                // waits for a report still in hand
                if (BindedDownloadItem != null)
                {
                    lock (BindedDownloadItem)
                    {
                        // After this, late reports can still raise Percent but never change
                        // Status.
                        TransferEnded = true;
                    }
                }
            }
        }

        // v 0.2 
        private void RaiseTotalQueuedDownloadsCountChanged()
        {
            // Raised after every enqueue, increment and decrement, so the count shown tracks each
            // step.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("TotalQueuedDownloadsCount"));
        }
    }
}
