/*
 * A tile-style control that downloads the file at Url with one shared WebClient, saves it in the
 * app's isolated storage and shows progress and status text on its own text blocks. A tap starts a
 * download, cancels one in progress, or, once the file is stored, opens .mp3 and .wav files in the
 * phone's media player. GetSaveFilePath maps SaveFilePath (and Url, when no path is given) to a
 * storage path, and the download handler, the tap handler and IsFileExists all use it, so they
 * agree on where the file is. IsBusy and IsSaveCompleted are the state shared between the tap
 * handler, the completion handler and the Url change callback.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.IO;
using System.ComponentModel;
using Microsoft.Phone.BackgroundTransfer;
using Microsoft.Phone.Info;
using Microsoft.Phone.Tasks;

namespace Obritia.Controls
{
    /// <summary>
    /// Maiku的带下载状态显示功能的下载按钮控件
    /// </summary>
    public partial class ObritiaDownloadButton : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Folder inside isolated storage that receives any file whose SaveFilePath is empty or has
        /// no directory part.
        /// </summary>
        private const string DefaultFileCacheDir = "DefaultFileCache";

        /// <summary>
        /// Backing field for DownloadStatus, which holds the latest progress text.
        /// </summary>
        private string _downloadStatus;

        public ObritiaDownloadButton()
        {
            InitializeComponent();

            // Every request made by this control's client carries this Cookie header, because the
            // header is set once on the shared client.
            _client.Headers["Cookie"] = ".iNoteVisiting=true";
            // Progress events are pushed to the UI through Dispatcher.BeginInvoke, which marshals
            // the update onto the UI thread; for example, a ProgressPercentage of 42 becomes the
            // text "42 %" in both DownloadStatus and the status text block.
            _client.DownloadProgressChanged += (sender, e) =>
                                                   {
                                                       string progress =
                                                           string.Format("{0} %", e.ProgressPercentage);
                                                       Dispatcher.BeginInvoke(() =>
                                                                                  {
                                                                                      DownloadStatus = progress;
                                                                                      DownloadStatusTextBlock.Text =
                                                                                          progress;
                                                                                  });
                                                   };
            _client.OpenReadCompleted += (sender, e) =>
                                             {
                                                 // Cleared before the checks, so a failed, empty or
                                                 // cancelled download leaves the tile ready for
                                                 // another tap.
                                                 IsBusy = false;
                                                 // A missing result or a zero-length stream is
                                                 // treated like an error: the start button comes back
                                                 // and nothing is written to storage.
                                                 if (e.Error != null || e.Result == null || e.Result.Length == 0)
                                                 {
                                                     DownloadStatusTextBlock.Text = "下载失败";
                                                     StartDownload.Visibility = System.Windows.Visibility.Visible;
                                                     CancelDownload.Visibility = System.Windows.Visibility.Collapsed;
                                                     return;
                                                 }

                                                 // The path is worked out when the download finishes,
                                                 // from the current SaveFilePath and Url, so changing
                                                 // either during a download changes where the file
                                                 // lands.
                                                 string savePath = GetSaveFilePath(SaveFilePath);
                                                 using (var userStore = IsolatedStorageFile.GetUserStoreForApplication())
                                                 {
                                                     // Directories are created first because CreateFile
                                                     // needs the folder to exist, for example the
                                                     // DefaultFileCache folder on its first use.
                                                     string saveDir = System.IO.Path.GetDirectoryName(savePath);
                                                     if (saveDir != null && !userStore.DirectoryExists(saveDir))
                                                     {
                                                         userStore.CreateDirectory(saveDir);
                                                     }
                                                     // A file that already exists is kept and not
                                                     // overwritten, and IsSaveCompleted is set only when
                                                     // a new file is written; the completion text is
                                                     // shown in both cases.
                                                     if(!userStore.FileExists(savePath))
                                                     {
                                                         using (var isolatedStorageFileStream = userStore.CreateFile(savePath))
                                                         {
                                                             e.Result.CopyTo(isolatedStorageFileStream);
                                                             IsSaveCompleted = true;
                                                         }                                                        
                                                     }
                                                 }

                                                 // The button and text updates go through the
                                                 // dispatcher like the progress updates do.
                                                 Dispatcher.BeginInvoke(() =>
                                                                            {
                                                                                StartDownload.Visibility =
                                                                                    System.Windows.Visibility.Visible;
                                                                                CancelDownload.Visibility =
                                                                                    System.Windows.Visibility.
                                                                                        Collapsed;
                                                                                DownloadStatusTextBlock.Text = "下载完成";
                                                                            });


                                             };
        }

        /// <summary>
        /// Resolves the storage path: an empty path gives DefaultFileCache plus the Url's hash
        /// code, for example a hash of -12345 gives "DefaultFileCache\-12345"; a bare name such as
        /// "song.mp3" gives "DefaultFileCache\song.mp3"; a path with a folder, such as
        /// "music/song.mp3", is returned unchanged.
        /// </summary>
        private string GetSaveFilePath( string saveFilePath)
        {
            if(string.IsNullOrEmpty(saveFilePath) )
            {
                // The hash is a file name with no extension, so a file cached this way never
                // matches the .mp3/.wav cases in the tap handler.
                var fileName = Url.GetHashCode().ToString();                
                return System.IO.Path.Combine(DefaultFileCacheDir, fileName);
            }       
            if (string.IsNullOrEmpty(System.IO.Path.GetDirectoryName(saveFilePath)))
            {                
                return System.IO.Path.Combine(DefaultFileCacheDir, saveFilePath);
            }
            return saveFilePath;
        }

        #region 依赖属性

        /// <summary>
        /// When Url changes, the control reruns the stored-file check. With an empty SaveFilePath
        /// the storage name comes from the Url hash, so a new Url can point at a file that is
        /// already cached.
        /// </summary>
        public static readonly DependencyProperty UrlProperty =
            DependencyProperty.Register("Url", typeof (string), typeof (ObritiaDownloadButton),
                                        new PropertyMetadata(string.Empty, (d, e) =>
                                                                               {
                                                                                   var obritiaDownloadBtn = d as ObritiaDownloadButton;
                                                                                   // A new Url counts as saved only when its file is stored.
                                                                                   if (obritiaDownloadBtn != null)
                                                                                       obritiaDownloadBtn.IsSaveCompleted = false;
                                                                                   if(obritiaDownloadBtn != null && obritiaDownloadBtn.IsFileExists(obritiaDownloadBtn.SaveFilePath))
                                                                                   {
                                                                                       obritiaDownloadBtn.IsSaveCompleted = true;
                                                                                       d.Dispatcher.BeginInvoke(() =>
                                                                                      {
                                                                                          obritiaDownloadBtn.DownloadStatusTextBlock.Text = "已下载";
                                                                                      });

                                                                                   }
                                                                               }));

        /// <summary>
        /// When SaveFilePath changes, the control checks the new path and shows the downloaded text
        /// if the file exists. It leaves IsSaveCompleted untouched; the tap handler checks for the
        /// file itself as well.
        /// </summary>
        public static readonly DependencyProperty SaveFilePathProperty =
          DependencyProperty.Register("SaveFilePath", typeof(string), typeof(ObritiaDownloadButton),
                                      new PropertyMetadata(string.Empty, (d, e) =>
                                      {
                                          var obritiaDownloadButton = d as ObritiaDownloadButton;
                                          if (obritiaDownloadButton != null && obritiaDownloadButton.IsFileExists((string)e.NewValue))
                                          {
                                              d.Dispatcher.BeginInvoke(() =>
                                              {
                                                  obritiaDownloadButton.DownloadStatusTextBlock.Text = "已下载";
                                              });
                                          }
                                      }));

        /// <summary>
        /// Copies each new Header value straight into the header text block.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof (string), typeof (ObritiaDownloadButton),
                                        new PropertyMetadata(string.Empty, (d, e) =>
                                                                               {
                                                                                   var downButton = d as ObritiaDownloadButton;
                                                                                   if(downButton != null)
                                                                                   {
                                                                                       downButton.HeaderTextBlock.Text =
                                                                                           (string) e.NewValue;
                                                                                   }
                                                                               }));

        /// <summary>
        /// Copies each new DetailContent value straight into the content text block.
        /// </summary>
        public static readonly DependencyProperty DetailContentProperty =
            DependencyProperty.Register("DetailContent", typeof (string), typeof (ObritiaDownloadButton),
                                        new PropertyMetadata(string.Empty, (d, e) =>
                                                                               {
                                                                                   var downButton = d as ObritiaDownloadButton;
                                                                                   if (downButton != null)
                                                                                   {
                                                                                       downButton.ContentTextBlock.Text =
                                                                                           (string)e.NewValue;
                                                                                   }
                                                                               }));                                                                              

        /// <summary>
        /// AuthToken is only kept as a dependency property value; its change callback does nothing.
        /// </summary>
        public static readonly DependencyProperty AuthTokenProperty =
           DependencyProperty.Register("AuthToken", typeof(string), typeof(ObritiaDownloadButton),
                                       new PropertyMetadata(string.Empty, (d, e) =>
                                       {         
                                       }));         


        #endregion

        #region 公开属性

        /// <summary>
        /// 文件Url
        /// </summary>
        public string Url
        {
            get { return (string) GetValue(UrlProperty); }
            set { SetValue(UrlProperty, value); }
        }

        /// <summary>
        /// 文件保存在本地的路径
        /// </summary>
        public string SaveFilePath
        {
            get { return (string)GetValue(SaveFilePathProperty); }
            set { SetValue(SaveFilePathProperty, value); }
        }

        /// <summary>
        /// 控件标题
        /// </summary>
        public string Header
        {
            get { return (string) GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        /// <summary>
        /// 控件详细信息
        /// </summary>
        public string DetailContent
        {
            get { return (string) GetValue(DetailContentProperty); }
            set { SetValue(DetailContentProperty, value); }
        }

        /// <summary>
        /// 认证码
        /// </summary>
        public string AuthToken
        {
            get { return (string)GetValue(AuthTokenProperty); }
            set { SetValue(AuthTokenProperty, value); }
        }

        #endregion        

        #region 附加属性

        /// <summary>
        /// 下载状态（下载进度百分比）
        /// </summary>
        public string DownloadStatus
        {
            // DownloadStatus is a plain CLR property that reports changes through PropertyChanged,
            // not through the dependency property system.
            get { return _downloadStatus; }
            set
            {
                // Setting the same text again raises no event, so repeated progress events with
                // the same percentage do not notify bindings.
                if (_downloadStatus == value)
                {
                    return;
                }
                _downloadStatus = value;
                OnPropertyChanged(new PropertyChangedEventArgs("DownloadStatus"));
            }
        }

        /// <summary>
        /// 是否繁忙
        /// </summary>
        public bool IsBusy
        {
            // True from the moment OpenReadAsync is called until OpenReadCompleted runs; the tap
            // handler uses it to decide between starting and cancelling.
            get;
            private set;
        }

        /// <summary>
        /// 是否下载成功
        /// </summary>
        public bool IsSaveCompleted
        {
            // Set by the completion handler after a new file is written, and by the Url callback
            // when the file is already stored; the tap handler treats it as proof the file can be
            // opened.
            get;
            private set;
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler list is copied to a local first, so a subscriber that detaches between the
        /// null check and the call cannot cause a null invocation.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            var eve = PropertyChanged;
            if (eve != null)
            {
                eve(this, e);
            }
        }

        #endregion        

        #region Event Handles

        /// <summary>
        /// Tapping the control opens the stored file, cancels the current download, or starts a new
        /// one, in that order of checks.
        /// </summary>
        private void ObritiaButtonTap(object sender, GestureEventArgs e)
        {
            // With no Url there is nothing to fetch, and nothing is opened either, even if a file
            // already exists at SaveFilePath.
            if (string.IsNullOrEmpty(Url))
            {
                return;
            }

            // Either flag is enough; the storage check covers files saved in an earlier session or
            // downloaded by another instance.
            if (IsSaveCompleted || IsFileExists(SaveFilePath))
            {
                string savePath = GetSaveFilePath(SaveFilePath);
                var extension = System.IO.Path.GetExtension(savePath);
                if (extension != null)
                {
                    // The extension is lowercased, so ".MP3" and ".Wav" launch the player too.
                    string extensionLower = extension.ToLower();
                    switch (extensionLower)
                    {
                        case ".mp3":
                        case ".wav":
                            // The relative Uri together with MediaLocationType.Data makes the
                            // launcher look for the path inside the app's isolated storage, the
                            // same place the completion handler wrote to.
                            var mediaPlayerLauncher = new MediaPlayerLauncher
                                                          {
                                                              Media = new Uri(GetSaveFilePath(SaveFilePath),UriKind.Relative),
                                                              Location = MediaLocationType.Data
                                                          };
                            try
                            {
                                // Any exception from Show is swallowed, so a failed launch leaves
                                // the control as it was without telling the user.
                                mediaPlayerLauncher.Show();
                            }
                            catch
                            {
                                
                            }                           

                            break;
                        // Other extensions are stored but have no open action on tap.
                        default:
                            break;
                    }
                }
            }
            else
            {
                if (IsBusy)
                {
                    // IsBusy stays set until the cancelled request completes, so a tap meanwhile
                    // does not start a request on the still-busy client.
                    _client.CancelAsync();
                    // The start button comes back at once, and the completion handler later clears
                    // IsBusy.
                    StartDownload.Visibility = System.Windows.Visibility.Visible;
                    CancelDownload.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    // The request is started before the buttons change; its result arrives in the
                    // OpenReadCompleted handler wired up in the constructor.
                    _client.OpenReadAsync(new Uri(Url));
                    IsBusy = true;
                    StartDownload.Visibility = System.Windows.Visibility.Collapsed;
                    CancelDownload.Visibility = System.Windows.Visibility.Visible;
                    DownloadStatusTextBlock.Text = "正在下载";
                }

            }

        }

        /// <summary>
        /// One client serves every download of this control. Field initializers run before the
        /// constructor body, so the client already exists when the constructor attaches its
        /// handlers.
        /// </summary>
        private readonly WebClient _client = new WebClient();


        #endregion

        /// <summary>
        /// Applies the same path rules used for saving, so this check looks at exactly the file the
        /// completion handler would create; an empty or bare name is looked up under
        /// DefaultFileCache.
        /// </summary>
        private bool IsFileExists(string filePath)
        {
            var fileName = GetSaveFilePath(filePath);          
            using (var userStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                return userStore.FileExists(fileName);
            }
        }       
    }
}
