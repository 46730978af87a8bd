/*
 * Runs several WebClient downloads at once and hands each result to the caller as a readable
 * stream. BeginDownload registers a client under a new integer id, starts it and returns the id,
 * and CancelDownload finds the client by that id. When a download finishes, whether it succeeds,
 * fails or is cancelled, its client leaves the table, the current count is refreshed and the
 * caller's callback gets wrapped event data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;

namespace Obritia.Network.Utilities
{
    public class ObritiaDownloaderProgressChangedEventArgs
    {
        public long BytesReceived { get; private set; }
        public long TotalBytesToReceive { get; private set; }
        public int ProgressPercentage { get; private set; }
        public object UserState { get; private set; }

        /// <summary>
        /// Copies the four WebClient progress values, so handlers see this library's type.
        /// </summary>
        public ObritiaDownloaderProgressChangedEventArgs(DownloadProgressChangedEventArgs value)
        {
            BytesReceived = value.BytesReceived;
            TotalBytesToReceive = value.TotalBytesToReceive;
            ProgressPercentage = value.ProgressPercentage;
            UserState = value.UserState;
        }
    }

    public class ObritiaDownloaderCompletedEventArgs
    {
        public bool Cancelled { get; private set; }
        public Exception Error { get; private set; }
        public object UserState { get; private set; }

        public Stream Result { get; private set; }

        public string LocalFilePath { get; set; }

        public ObritiaDownloaderCompletedEventArgs(OpenReadCompletedEventArgs value)
        {
            // Cancelled, Error and UserState are copied as given, whatever the outcome.
            Cancelled = value.Cancelled;
            Error = value.Error;
            UserState = value.UserState;
            // Result throws when the download failed or was cancelled, so it is read only on success.
            Result = value.Error == null && !value.Cancelled ? value.Result : null;
        }
    }

    public delegate void ObritiaDownloaderProgressChangedEventHandler(object sender, ObritiaDownloaderProgressChangedEventArgs e);

    public delegate void ObritiaDownloaderCompletedEventHandler(object sender, ObritiaDownloaderCompletedEventArgs e);

    public class ObritiaDownloader
    {
        /// <summary>
        /// Stays 0 until the property setter is used, because the constructor does not set it.
        /// </summary>
        private int _concurrentDownloadCounts;

        /// <summary>
        /// 最大下载数
        /// </summary>
        public int MaxConcurrentDownloadCounts { get; private set; }

        /// <summary>
        /// 当前下载数
        /// </summary>
        public int CurrentDownloadingCounts { get; private set; }

        /// <summary>
        /// 并发下载数
        /// </summary>
        public int ConcurrentDownloadCounts
        {
            get { return _concurrentDownloadCounts; }
            set
            {
                // Clamps the value to the range 1 through the maximum of 5: 8 becomes 5, 0 or -3
                // become 1, and 3 stays 3.
                if (value > MaxConcurrentDownloadCounts)
                {
                    _concurrentDownloadCounts = MaxConcurrentDownloadCounts;
                }
                else if (value < 1)
                {
                    _concurrentDownloadCounts = 1;
                }
                else
                {
                    _concurrentDownloadCounts = value;
                }
            }
        }

        // 下载器ID
        private int _downloaderId;

        // 当前下载器集合
        private readonly Dictionary<int, object> _webClients = new Dictionary<int, object>();

        public ObritiaDownloader()
        {
            MaxConcurrentDownloadCounts = 5;
            CurrentDownloadingCounts = 0;
            // Seeds from the current time. The cast keeps only the low 32 bits of the file time,
            // and Next gives a starting id from 0 to int.MaxValue - 1.
            var random = new Random((int) DateTime.Now.ToFileTime());
            _downloaderId = random.Next(0, int.MaxValue);
        }

        public int BeginDownload(string url, string fileSaveName, object userObj, ObritiaDownloaderProgressChangedEventHandler progressChanged, ObritiaDownloaderCompletedEventHandler downloadCompleted)
        {
            // Each download gets a new client, so its progress and completion handlers belong to
            // this one transfer.
            var webClient = new WebClient();
            if (progressChanged != null)
                webClient.DownloadProgressChanged +=
                    (sender, e) =>
                    {
                        var arg = new ObritiaDownloaderProgressChangedEventArgs(e);
                        progressChanged.Invoke(sender, arg);
                    };

            // The finished client always leaves the collection, with or without a callback.
            webClient.OpenReadCompleted += (sender, e) =>
                {
                    // Finds the entry by reference to the finished client. The loop breaks right
                    // after Remove, so the enumerator is never advanced over the changed
                    // dictionary.
                    foreach (var pair in _webClients)
                    {
                        if (pair.Value == sender)
                        {
                            _webClients.Remove(pair.Key);
                            break;
                        }
                    }

                    // Recounted after the removal, so the count includes only downloads still
                    // running.
                    CurrentDownloadingCounts = _webClients.Count;
                    if (downloadCompleted == null)
                        return;
                    // Result is the downloaded stream on success and null on error or
                    // cancellation.
                    var downloadedEvent = new ObritiaDownloaderCompletedEventArgs(e);
                    downloadedEvent.LocalFilePath = "";

                    downloadCompleted.Invoke(sender, downloadedEvent);
                };

            // Post-increment returns the current value, so the next call receives one more.
            int downloaderId = _downloaderId++;

            _webClients.Add(downloaderId, webClient);
            CurrentDownloadingCounts = _webClients.Count;
            // The client is registered and counted before the download starts, so the completion
            // handler can always find it.
            webClient.OpenReadAsync(new Uri(url), userObj);
            return downloaderId;
        }

        public void CancelDownload(int id)
        {
            // An unknown or already finished id is ignored, since finished clients leave the
            // table.
            if(!_webClients.ContainsKey(id))
                return;
            var client = _webClients[id] as WebClient;
            // CancelAsync makes the completion handler run with Cancelled set. That handler
            // removes the client and reports it like any other finish.
            client?.CancelAsync();
        }
    }
}
