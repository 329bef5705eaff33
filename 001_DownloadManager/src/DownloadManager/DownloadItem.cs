/*
 * Defines the download states and an item object that a UI can bind to for showing one download.
 * Each property setter stores the new value and then raises PropertyChanged with that property's
 * name. Percent and Status ignore assignments that don't change the value. Because ReadableStatus
 * is built from both of them, they also raise ReadableStatus, and they swallow any exception a
 * handler throws.
 */
using System;
using System.ComponentModel;

namespace DownloadManagerLib
{
    public enum DownloadStatus
    {
        Pending, 
        Downloading, 
        Completed, 
        Cancelled,
        Resuming,
        Installing,
        Installed,
        Failed,
        FailedInstalling
    }

    /// <summary>
    /// Handlers run on whatever thread calls a setter. Callers can set Percent and Status from
    /// worker threads.
    /// </summary>
    public class DownloadItem : INotifyPropertyChanged
    {
        private Uri _URL;
        private Uri _ImageURL;
        private string _Name;
        private decimal _Percent;
        private DownloadStatus _Status;

        // event
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// UserState is plain storage and raises no PropertyChanged, unlike the other properties.
        /// </summary>
        private object _UserState;
        public object UserState { get { return _UserState; } set { _UserState=value;} }

        public Uri URL            
        {
            get { return _URL; }
            set 
            {
                // The setter notifies on every assignment, even when the same Uri is set again.
                _URL = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("URL"));
            }
        }
        public Uri ImageURL
        {
            get { return _ImageURL; }
            set
            {
                _ImageURL = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ImageURL"));
            }
        }
        
        public string Name
        {
            get { return _Name; }
            set
            {
                _Name = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Name"));
            }
        }
        public decimal Percent
        {
            get { return _Percent; }
            set
            {
                // basic optimization
                if (this._Percent == value)
                    return; // no notifications for nothing
                
                // The field is stored before notifying so that handlers reading Percent or
                // ReadableStatus see the new value.
                _Percent = value;
                if (PropertyChanged != null)
                {
                    // If a handler throws, the rest of that invocation list and the ReadableStatus
                    // notification are skipped, and the exception is discarded.
                    try
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("Percent"));
                        // ReadableStatus shows Percent, so bindings to it must refresh when
                        // Percent changes.
                        PropertyChanged(this, new PropertyChangedEventArgs("ReadableStatus"));
                    }
                    catch { }
                }
            }
        }
        public DownloadStatus Status
        {
            get { return _Status; }
            set
            {
                // basic optimization
                if (this._Status == value)
                    return;

                _Status = value;
                if (PropertyChanged != null)
                {
                    try
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("Status"));
                        PropertyChanged(this, new PropertyChangedEventArgs("ReadableStatus"));
                    }
                    catch { }
                }
            }
        }

        // grouping up the status and percent
        public string ReadableStatus
        {
            get
            {
                // For example, Status Resuming with Percent 37 gives "Resuming... 37%".
                if (Status == DownloadStatus.Downloading || Status == DownloadStatus.Resuming)
                    return string.Format("{0}... {1}%", Status, Percent);
                else if (Status == DownloadStatus.Installing)
                    return string.Format("{0}...", Status);
                else if (Status == DownloadStatus.Installed)
                    return string.Format("Installed Successfully");
                else if (Status == DownloadStatus.FailedInstalling)
                    return "Can't install. device is Fully unlocked?";

                // Pending, Completed, Cancelled and Failed show their enum name as is.
                return Status.ToString();
            }
        }
    }
}
