using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Threading;
using System.IO.IsolatedStorage;

namespace Obritia.Utilities
{
    public static class LowProfileImageLoader
    {
        #region Constructor

        static LowProfileImageLoader()
        {
            // Start the worker thread
            Thread.Start();

            // Register for the Application's Exit event so we can shutdown the worker thread
            Application.Current.Exit += HandleApplicationExit;

            // 记录是否调整网络下载及显示参数  2012年4月18日
            IsEnabled = true;
        }

        private static void HandleApplicationExit(object sender, EventArgs e)
        {
            // Use the sync block to set the exiting variable and send a signal
            // so that we can't miss the signal as we're currently checking the
            // signal in the loop that's executing on the worker thread.
            _exiting = true;
            if (Monitor.TryEnter(SyncBlock, 100))
            {
                Monitor.Pulse(SyncBlock);
                Monitor.Exit(SyncBlock);
            }
        }

        #endregion

        private const int WorkItemQuantum = 5; // Maximum number of work items per quantum
        
        #region Private Members and method

        private static readonly Thread Thread = new Thread(WorkerThreadProc);
        private static readonly Queue<PendingRequest> PendingRequests = new Queue<PendingRequest>();
        private static readonly Queue<IAsyncResult> PendingResponses = new Queue<IAsyncResult>();
        private static readonly object SyncBlock = new object();
        private static bool _exiting;

        /// <summary>
        /// Non-blocking, cross-thread method for loading an image from a URI.
        /// </summary>
        /// <remarks>
        /// Sometimes you'll reference an image JPEG/PNG/GIF image. Other times you'll reference a tiny ASPX script
        /// that generates an image. Either way, the pattern is the same: you've got a URI from a REST API or a Silverlight
        /// ImageTag that tells you where an image is. What you want to tell the system is, "Hey, go get that image, and when
        /// you're done, plug it into this image control for me, would you?"
        /// 
        /// We use a worker thread and some Monitor signal/wait pulse hooha, with queues to synchronize and isolate cross
        /// thread calls. Web responses are asynchronous, as is getting the application dispatcher.
        /// 
        /// We also keep a tally of work done each quantum, so we can pace things out a little bit and not hog the CPU for one
        /// batch.
        /// </remarks>
        static void WorkerThreadProc(object unused)
        {
            Queue<PendingRequest> localPendingRequests = new Queue<PendingRequest>();
            Queue<IAsyncResult> localPendingResponses = new Queue<IAsyncResult>();

            while (!_exiting)
            {
                lock (SyncBlock)
                {
                    // wait for a request to be added while the queue is empty and we're not exiting.
                    if (PendingRequests.Count == 0 && PendingResponses.Count == 0 && localPendingRequests.Count == 0 &&
                        localPendingResponses.Count == 0)
                    {
                        Monitor.Wait(SyncBlock);
                        if (_exiting) break;
                    }

                    // copy from the sync-protected members to the local, lock-free 
                    // versions of the queues.
                    while (0 < PendingRequests.Count)
                    {
                        localPendingRequests.Enqueue(PendingRequests.Dequeue());
                    }

                    while (0 < PendingResponses.Count)
                    {
                        localPendingResponses.Enqueue(PendingResponses.Dequeue());
                    }
                }

                // The collection of image/stream pairs that have are ready to notify on
                Queue<PendingCompletion> pendingCompletions = new Queue<PendingCompletion>();

                // Process up to a quantum requests
                for (int i = 0; i < localPendingRequests.Count && i < WorkItemQuantum; i++)
                {
                    PendingRequest pendingRequest = localPendingRequests.Dequeue();

                    if (pendingRequest.Uri == null) continue; // <-- WHOA!! Bail out if the URI is empty
                    if (pendingRequest.Uri.IsAbsoluteUri)
                    {
                        // first check to see whether this image is in the cache, and use it from there instead
                        if (IsImageCached(pendingRequest.Uri))
                        {
                            Stream cachedStream = LoadCachedImage(pendingRequest.Uri);
                            if (cachedStream != null)
                            {
                                pendingCompletions.Enqueue(new PendingCompletion(pendingRequest.Image, pendingRequest.Uri, cachedStream));
                            }
                        }
                        else
                        {
                            // it is in fact an absolute url, so let's just have at it
                            string url = pendingRequest.Uri.OriginalString.ToLower();

                            if (url.StartsWith("http"))
                            {
                                var webRequest = WebRequest.CreateHttp(pendingRequest.Uri);
                                webRequest.AllowReadStreamBuffering = true;

                                // Begin the get response processing
                                webRequest.BeginGetResponse(HandleGetResponseResult,
                                    new ResponseState(webRequest, pendingRequest.Image, pendingRequest.Uri));
                            }
                        }
                    }
                    else
                    {
                        // It's not absolute, so it must be relative.
                        string relativeUriString = pendingRequest.Uri.OriginalString;
                        Uri processedUri = relativeUriString.StartsWith("/", StringComparison.Ordinal)
                                               ? new Uri(relativeUriString.TrimStart(new[] { '/' }), UriKind.Relative)
                                               : pendingRequest.Uri;
                        StreamResourceInfo streamResourceInfo = Application.GetResourceStream(processedUri);
                        if (streamResourceInfo != null)
                        {
                            pendingCompletions.Enqueue(new PendingCompletion(pendingRequest.Image, pendingRequest.Uri, streamResourceInfo.Stream));
                        }
                    }
                    Thread.Sleep(1);
                }

                for (int i = 0; i < localPendingResponses.Count && i < WorkItemQuantum; i++)
                {
                    IAsyncResult ar = localPendingResponses.Dequeue();

                    var myResponseState = (ResponseState)ar.AsyncState;
                    try
                    {
                        WebResponse webResponse = myResponseState.WebRequest.EndGetResponse(ar);
                        pendingCompletions.Enqueue(new PendingCompletion(myResponseState.Image,
                                                                            myResponseState.Uri,
                                                                            webResponse.GetResponseStream()));
                    }
                    catch (WebException)
                    {
                        // In a production app we'd want to queue this exception and update the UI appropriately
                    }
                    catch (Exception)
                    {
                        // ditto
                    }
                    Thread.Sleep(1);

                }

                // Process any images that need processing on the UI thread...
                if (0 < pendingCompletions.Count)
                {
                    var dispatcher = Deployment.Current.Dispatcher;

                    Action action = () =>
                    {
                        while (0 < pendingCompletions.Count)
                        {
                            var pendingCompletion = pendingCompletions.Dequeue();
                            
                            // Handle the case where the image has already been replaced by some other URI
                            // during the short processing latency.
                            if (GetUriSource(pendingCompletion.Image) == pendingCompletion.Uri)
                            {
                                if (!IsImageCached(pendingCompletion.Uri))
                                    CacheImage(pendingCompletion.Stream, pendingCompletion.Uri);

                                try
                                {
                                    if (pendingCompletion.Stream.CanSeek)
                                        pendingCompletion.Stream.Position = 0;
                                    var bitmap = new BitmapImage();
                                    bitmap.SetSource(pendingCompletion.Stream);
                                    // The following line causes the coupling of the static property UriSource
                                    // and the dependency property Source to break, because we change the value
                                    // here inside, without any of that first making a pass through
                                    // either property.
                                    ImageSource newSource = bitmap;
                                    pendingCompletion.Image.Source = newSource;
                                }
                                catch (Exception)
                                {
                                    //Sometimes bitmap.SetSource doesn't work because of an invalid file. The cached copy is removed,
                                    //  so the next load downloads the image again.
                                    pendingCompletion.Stream.Dispose();
                                    RemoveCachedImage(pendingCompletion.Uri);
                                }
                            }

                            pendingCompletion.Stream.Dispose();
                        }
                    };
                    dispatcher.BeginInvoke(action);
                }
            }
        }

        private static string GetParsePath(string url)
        {
            string path = url.Replace("://", "").Replace("/", "_");
            return path.GetHashCode().ToString();
        }
        #endregion

        #region Whole program Cache using IsolatedStorage

        /// <summary>
        /// 检查指定Uri指定的图片是否本地已经有缓存
        /// </summary>
        private static bool IsImageCached(Uri u)
        {
            string path = Path.Combine("Images", GetParsePath(u.ToString()));
            using (var fs = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (fs.FileExists(path))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// 获取指定Uri指定的图片流
        /// </summary>
        private static Stream LoadCachedImage(Uri u)
        {
            string path = Path.Combine("Images", GetParsePath(u.ToString()));
            using (var fs = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!fs.FileExists(path))
                    return null;
                return fs.OpenFile(path, FileMode.Open, FileAccess.Read);
            }
        }
        /// <summary>
        /// 缓存指定Uri的流进缓存中
        /// </summary>
        private static bool CacheImage(Stream source, Uri u)
        {
            string path = Path.Combine("Images", GetParsePath(u.ToString()));
            using (var fs = IsolatedStorageFile.GetUserStoreForApplication())
            {
                try
                {
                    // 如果文件夹不存在,就创建文件夹
                    if (!fs.DirectoryExists("Images"))
                        fs.CreateDirectory("Images");
                    // 直接写入文件
                    using (var isoFileStream = fs.OpenFile(path, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        var buffer = new byte[source.Length];
                        source.Read(buffer, 0, (int)source.Length);
                        isoFileStream.Write(buffer, 0, (int)source.Length);// 写入文件的数据
                    }
                    return true;
                }
                catch (Exception)
                {
                    // A partly written file would count as cached, so it is removed.
                    RemoveCachedImage(u);
                    return false;
                }

            }
        }
        /// <summary>
        /// 删除指定Uri的缓存图片
        /// </summary>
        private static void RemoveCachedImage(Uri u)
        {
            string path = Path.Combine("Images", GetParsePath(u.ToString()));
            using (var fs = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (fs.FileExists(path))
                    fs.DeleteFile(path);
            }
        }
        #endregion

        /// <summary>
        /// public static class variable for assessment robust program for test page
        /// if this variable's value is set as <value>[true]</value> it works as normally.
        /// In this mode, it will calling processer resource and more data traffic.
        /// </summary>
        public static bool IsEnabled { get; set; }

        #region Public Methods

        public static System.Uri GetUriSource(Image obj)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");

            return (System.Uri)obj.GetValue(UriSourceProperty);
        }

        public static void SetUriSource(Image obj, System.Uri value)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");

            obj.SetValue(UriSourceProperty, value);
        }

        /// <summary>
        /// Attached property for a replacement for Image.UriSource that is more
        ///: 1. low profile on the device, because it loads in a worker thread
        /// >> 2. shares the same async call default cache.
        /// </summary>
        private static void OnUriSourceChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var image = (Image)o;
            var uri = (Uri)e.NewValue;

            if (!IsEnabled || DesignerProperties.IsInDesignTool)
            {
                image.Source = new BitmapImage(uri);
                return;
            }

            lock (SyncBlock)
            {
                PendingRequests.Enqueue(new PendingRequest(image, uri));

                // Wake the worker thread
                Monitor.Pulse(SyncBlock);
            }
        }

        public static readonly DependencyProperty UriSourceProperty =
            DependencyProperty.RegisterAttached("UriSource", typeof(Uri), typeof(LowProfileImageLoader), new PropertyMetadata(OnUriSourceChanged));

        #endregion

        private static void HandleGetResponseResult(IAsyncResult result)
        {
            lock (SyncBlock)
            {
                PendingResponses.Enqueue(result);

                // Wake the worker thread
                Monitor.Pulse(SyncBlock);
            }
        }

        #region Nested type: PendingRequest

        private class PendingRequest
        {
            #region Public Properties

            public Image Image { get; private set; }
            public System.Uri Uri { get; private set; }
            #endregion

            #region Constructors

            public PendingRequest(Image image, System.Uri uri)
            {
                Image = image;
                Uri = uri;
            }

            #endregion
        }

        #endregion

        #region Nested type: ResponseState

        private class ResponseState
        {
            #region Public Properties

            public WebRequest WebRequest { get; private set; }
            public Image Image { get; private set; }
            public System.Uri Uri { get; private set; }
            
            #endregion

            #region Constructors

            public ResponseState(WebRequest webRequest, Image image, System.Uri uri)
            {
                WebRequest = webRequest;
                Image = image;
                Uri = uri;
            }

            #endregion
        }

        #endregion

        #region Nested type: PendingCompletion

        private class PendingCompletion
        {
            #region Public Properties

            public Image Image { get; private set; }
            public System.Uri Uri { get; private set; }
            public Stream Stream { get; private set; }
            
            #endregion

            #region Constructors

            public PendingCompletion(Image image, Uri uri, Stream stream)
            {
                Image = image;
                Uri = uri;
                Stream = stream;
            }

            #endregion
        }

        #endregion
    }
}
