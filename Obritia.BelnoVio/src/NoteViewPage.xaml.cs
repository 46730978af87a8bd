/*
 * Shows a single note on a phone page, reading it from the local store by the NoteId in the
 * navigation query and filling the title, category, tags, attachment list and content. The content
 * appears either as HTML in a WebBrowser or as parsed simple-text items, depending on the user's
 * configured view mode. A nested state object owns the app bars and the attachment collection, and
 * is also the page's DataContext. For encrypted notes the page shows a password panel with its own
 * app bar. The password is checked against a locally stored copy, or else sent to the server,
 * whose reply is then saved locally.
 */
using System;
using Obritia.Models.SyncModels;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Shapes;
using Obritia.DataViewer;
using Obritia.Database.DataContext;
using Obritia.Models.ViewModels;
using Microsoft.Phone.Controls;
using Obritia.Models.NetworkModels;
using Obritia.Models;
using Obritia.Models.Adapter;
using Obritia.Models.ConfigurationModels;
using Obritia.Utilities;
using Obritia.Network;
using Obritia.Network.NetworkCommunicator;
using Obritia.Common;
using Obritia.Models.DatabaseModels;
using Microsoft.Phone.Shell;
using Obritia.Network.Utilities;
using System.Collections.ObjectModel;
using System.Text;
using System.IO;

namespace Obritia.BelnoVio
{
    public partial class NoteViewPage : PhoneApplicationPage
    {
        #region 类：CurPageState  页面状态信息管理，包括页面Application、当前页面显示的笔记、帐号登录状态等
        /// <summary>
        /// Holds the page's changing state and builds every alternate app bar up front, so
        /// switching views only means assigning one of these bars to the page's ApplicationBar. It
        /// keeps a reference to the owning page so its button handlers can change that page's
        /// controls.
        /// </summary>
        public class CurPageState
        {
            /// <summary>
            /// Builds the attachment app bars and collections first, then the encrypted-note app
            /// bar with its confirm and cancel buttons.
            /// </summary>
            public CurPageState(NoteViewPage parentPage)
            {
                AttachmentsStateManage(parentPage);

                // Opaque colour shared by every app bar built here; the same values are repeated
                // in AttachmentsStateManage.
                var appBarColor = new Color
                {
                    A = 0xFF,
                    R = 0x94,
                    B = 0x73,
                    G = 0xC2
                };

                //EncryptedAppBar
                this.EncryptedNoteAppBar = new ApplicationBar
                {
                    BackgroundColor = appBarColor
                };

                var btnConfirm = new ApplicationBarIconButton
                {
                    IconUri = new Uri("/Images/AppBar/appbar.check.rest.png", UriKind.Relative),
                    IsEnabled = true,
                    Text = "确认"
                };

                //确认密码
                btnConfirm.Click += (sender, e) =>
                {
                    // The password box and the progress panel are locked while the check runs, and
                    // are only unlocked again on the failure paths or after the server replies.
                    string pw = parentPage.EncryptedNotePasswordBox.Password;

                    parentPage.EncryptingPanel.Visibility = Visibility.Visible;
                    parentPage.EncryptedNotePasswordBox.IsEnabled = false;

                    #region 先在本地查找有无此笔记

                    // The note is re-read from the local store instead of reusing the Note
                    // property, so a password saved by an earlier successful server fetch is seen
                    // here.
                    var noteReader = new ObritiaNoteReader(parentPage._curPageState.CurNoteId);
                    NoteContentViewModel noteContentViewModel;
                    noteReader.ReadNote(out noteContentViewModel);

                    // A non-empty stored password means the check is done only on the device, and
                    // the handler returns whether or not it matched. Only notes without a stored
                    // password go on to the server request below.
                    if (noteContentViewModel.Password != null && noteContentViewModel.Password != "")
                    {
                        if (pw == noteContentViewModel.Password)
                        {
                            parentPage.EncryptedLayoutGrid.Visibility = Visibility.Collapsed;
                            parentPage.MainContentLayout.Visibility = Visibility.Visible;

                            // Swaps the password bar back to the app bar captured in the page
                            // constructor.
                            parentPage.ApplicationBar = parentPage._curPageState.MainAppBar;
                        }
                        else
                        {
                            // On a mismatch, the panel and box are restored and the entry is
                            // cleared so the user can try again.
                            parentPage.EncryptingPanel.Visibility = Visibility.Collapsed;
                            parentPage.EncryptedNotePasswordBox.IsEnabled = true;
                            parentPage.PasswordTipsTextBox.Text = "密码错误，请重新尝试";
                            parentPage.EncryptedNotePasswordBox.Password = "";
                        }

                        return;
                    }
                    #endregion

                    // The URL is formatted with the note id and the current file time, so every
                    // request URL differs, even for the same note.
                    var obritiaGetNoteCommunicator =
                        new ObritiaDataRequestCommunicator(parentPage._obritiaConfigs.ConfigsData.AuthToken,
                            String.Format(ObritiaUrl.ObritiaGetNoteUrl, parentPage._curPageState.CurNoteId,
                                DateTime.Now.ToFileTime().ToString()));

                    // Completion handler for the server request. It may run off the UI thread, so
                    // all control changes below are posted to the page dispatcher.
                    obritiaGetNoteCommunicator.NetworkCommunicationCompletedEvent += (comm, args) =>
                    {
                        GetNoteModel newNoteFromServer = null;
                        if (args.Success)
                        {
                            // The typed password is attached to the entity before it is written,
                            // so the next confirm on this note takes the local comparison branch
                            // above.
                            newNoteFromServer = ObritiaJsonDataAdapter.ConvertDataToEntity<GetNoteModel>(args.WebRequestData);
                            newNoteFromServer.Password = pw;

                            var noteWriter = new ObritiaNoteWriter();
                            noteWriter.WriteNote(newNoteFromServer);

                            // The content is converted only after the write, so the store keeps
                            // the unconverted text and only the browser gets the converted form.
                            newNoteFromServer.Content = TextHelper.ConvertExtendedASCII(newNoteFromServer.Content);
                        }

                        parentPage.Dispatcher.BeginInvoke(() =>
                        {  
                            parentPage.EncryptingPanel.Visibility = Visibility.Collapsed;
                            parentPage.EncryptedNotePasswordBox.IsEnabled = true;

                            // On success the note content is shown in the browser, and the
                            // simple-text grid is collapsed whatever the configured view mode.
                            if (args.Success)
                            {
                                parentPage.MainContentLayout.Visibility = Visibility.Visible;
                                parentPage.SimpleViewGrid.Visibility = Visibility.Collapsed;
                                parentPage.EncryptedLayoutGrid.Visibility = Visibility.Collapsed;

                                //设置可见时，放入WebBrowser中的内容
                                parentPage.ObritiaNoteContentWebBrowser.NavigateToString(
                                    newNoteFromServer.Content);
                                parentPage.ApplicationBar = parentPage._curPageState.MainAppBar;
                            }
                            else
                            {
                                // One message covers both a rejected password and a network
                                // failure, because the handler only sees args.Success.
                                parentPage.PasswordTipsTextBox.Text = "密码错误或网络无法连接，请重新尝试";
                                parentPage.EncryptedNotePasswordBox.Password = "";
                                parentPage.EncryptedNotePasswordBox.Focus();
                            }
                        });
                    };

                    // The password is sent as a request header, set after the completion handler
                    // is attached and before the request starts.
                    obritiaGetNoteCommunicator.Headers["X-Note-Password"] = pw;
                    obritiaGetNoteCommunicator.BeginCommunication();
                };

                //取消密码（取消显示该笔记）
                var btnCancel = new ApplicationBarIconButton
                {
                    IconUri = new Uri("/Images/AppBar/appbar.cancel.rest.png", UriKind.Relative),
                    IsEnabled = true,
                    Text = "取消"
                };

                // Cancel leaves the page when there is back history and otherwise does nothing, so
                // the password panel stays up.
                btnCancel.Click += (sender, e) =>
                {
                    if (parentPage.NavigationService.CanGoBack)
                    {
                        parentPage.NavigationService.GoBack();
                    }
                };

                this.EncryptedNoteAppBar.Buttons.Add(btnConfirm);
                this.EncryptedNoteAppBar.Buttons.Add(btnCancel);
            }

            /// <summary>
            /// Set from the background worker in OnNavigatedTo. It stays null until the local read
            /// succeeds.
            /// </summary>
            public NoteContentViewModel Note { get; set; }
            /// <summary>
            /// Note id taken from the NoteId query parameter. The confirm, delete and edit actions
            /// all use it.
            /// </summary>
            public string CurNoteId { get; set; }
            //当前正常显示的应用程序栏
            public IApplicationBar MainAppBar { get; set; }
            //显示加密笔记时的应用程序栏
            public ApplicationBar EncryptedNoteAppBar { get; private set; } 
            //是否正显示附件管理视图
            public bool IsShowingAttachmentsListView { get; set; }
            public bool IsLoaded { get; set; }

            #region 附件列表实现代码
            /// <summary>
            /// Builds the two attachment app bars, the bound attachment collection and the
            /// downloader. It is called from the constructor before the page's InitializeComponent
            /// runs.
            /// </summary>
            public void AttachmentsStateManage(NoteViewPage parentPage)
            {
                var appBarColor = new Color
                {
                    A = 0xFF,
                    R = 0x94,
                    B = 0x73,
                    G = 0xC2
                };

                //附件列表池管理AppBar
                this.EditAttachmentsAppBar = new ApplicationBar
                {
                    BackgroundColor = appBarColor,
                    IsVisible = true
                };

                var btBack = new ApplicationBarIconButton
                {
                    IconUri = new Uri("Images/AppBar/appbar.back.rest.png", UriKind.Relative),
                    IsEnabled = true,
                    Text = "返回"
                };

                // Goes through the page's own back-key override, so the back button and this app
                // bar button leave the attachment view the same way.
                btBack.Click += (sender, e) =>
                {
                    parentPage.OnBackKeyPress(new CancelEventArgs());
                };

                this.EditAttachmentsAppBar.Buttons.Add(btBack);

                //附件创建表管理AppBar
                this.AddDeleteAttachmentsAppBar = new ApplicationBar
                {
                    BackgroundColor = appBarColor,
                    IsVisible = true
                };

                var btnAdd = new ApplicationBarIconButton
                {
                    IconUri = new Uri("Images/AppBar/appbar.add.rest.png", UriKind.Relative),
                    IsEnabled = true,
                    Text = "添加"
                };

                btnAdd.Click += (sender, e) =>
                {

                };

                var btnDelete = new ApplicationBarIconButton
                {
                    IconUri = new Uri("Images/AppBar/appbar.delete.rest.png", UriKind.Relative),
                    IsEnabled = true,
                    Text = "删除"
                };

                btnDelete.Click += (sender, e) =>
                {

                };

                this.AddDeleteAttachmentsAppBar.Buttons.Add(btnAdd);
                this.AddDeleteAttachmentsAppBar.Buttons.Add(btnDelete);

                // This collection is the binding source for the attachment list, through the page
                // DataContext. It is filled on the UI thread in OnNavigatedTo.
                this.Attachments = new ObservableCollection<AttachmentMangeViewModel>();

                //附件下载处理
                this.Downloader = new ObritiaDownloader();
            }

            public ApplicationBar EditAttachmentsAppBar { get; private set; }
            public ApplicationBar AddDeleteAttachmentsAppBar { get; private set; }

            public ObservableCollection<AttachmentMangeViewModel> Attachments { get; set; }

            public ObritiaDownloader Downloader { get; private set; }
            #endregion
        }
        #endregion

        /// <summary>
        /// One attachment row. Title and FileName both hold the attachment's file name, and Detail
        /// holds text such as "(.pdf, 1.50 MB)".
        /// </summary>
        public class AttachmentMangeViewModel
        {
            public string Title { get; set; }
            public string Detail { get; set; }
            public string Url { get; set; }
            public string FileName { get; set; }
        }

        //页面的某些易失性状态属性，会根据用户操作的不同、状态的改变而不断改变，留给将来扩展使用
        private readonly CurPageState _curPageState;

        //用于获取该用户登录信息
        private readonly ObritiaUserConfigs _obritiaConfigs = ObritiaUserConfigs.Instance;

        /// <summary>
        /// 初始化页面状态信息
        /// </summary>
        public NoteViewPage()
        {
            // The state object is created before InitializeComponent, so its app bars and
            // collections already exist when the XAML loads.
            this._curPageState = new CurPageState(this);
            InitializeComponent();

            // Captures the app bar declared in XAML. It can only be read after
            // InitializeComponent, and every view that returns to the main content restores it.
            this._curPageState.MainAppBar = this.ApplicationBar;

            // Makes the state object the binding source, so XAML bindings resolve against its
            // properties such as Attachments.
            this.DataContext = this._curPageState;
        }

        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            // While the attachment list is showing, back is cancelled and the main content comes
            // back instead. Otherwise the key press passes to the base page untouched.
            if (this._curPageState.IsShowingAttachmentsListView)
            {
                e.Cancel = true;

                this.MainContentLayout.Visibility = Visibility.Visible;
                this.AttachmentsViewLayoutGrid.Visibility = Visibility.Collapsed;
                this._curPageState.IsShowingAttachmentsListView = false;

                this.ApplicationBar = this._curPageState.MainAppBar;
            }

            // Runs in both cases. The Cancel flag set above decides whether the navigation
            // actually happens.
            base.OnBackKeyPress(e);
        }

        /// <summary>
        /// 随页面打开跳转的状态处理逻辑
        /// </summary>
        /// <param name="e">前一个页面提供的显示哪个笔记的信息：NoteId参数</param>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            this._curPageState.IsLoaded = true;

            // Without a NoteId the page shows an error message and goes back if it can. No reader
            // is created in that case.
            if (!NavigationContext.QueryString.ContainsKey("NoteId"))
            {
                MessageBox.Show("异常访问！", "麦库记事", MessageBoxButton.OK);
                if (this.NavigationService.CanGoBack)
                {
                    this.NavigationService.GoBack();
                }
                return;
            }

            var noteId = NavigationContext.QueryString["NoteId"];
            this._curPageState.CurNoteId = noteId;
            var viewModelReader = new ObritiaNoteReader(noteId);

            // Reading and preparing the note runs on a BackgroundWorker. Every control change
            // inside it is posted through Dispatcher.BeginInvoke, because the worker thread must
            // not touch the controls directly.
            var job = new BackgroundWorker();
            job.DoWork += (se, bke) =>
            {
                #region 获得记录信息

                NoteContentViewModel noteContentViewModel;
                viewModelReader.ReadNote(out noteContentViewModel);

                // A missing note is reported on the UI thread, and the worker stops before any
                // other state is set.
                if (noteContentViewModel == null)
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        MessageBox.Show("该笔记不存在", "麦库记事", MessageBoxButton.OK);
                        if (this.NavigationService.CanGoBack)
                        {
                            this.NavigationService.GoBack();
                        }
                    });

                    return;
                }

                #endregion

                this._curPageState.Note = noteContentViewModel;

                #region 获取附件信息
                // Only entries whose Type is exactly "attachment" are listed. The query is
                // deferred, so it runs when the dispatcher callback enumerates it.
                var curAttachments = from a in _curPageState.Note.Attachments  
                                     where a.Type == "attachment" select a;

                Dispatcher.BeginInvoke(() =>
                    {
                        // The list is rebuilt only when there are attachments. Clear stops a
                        // repeat navigation to this page from adding duplicate rows.
                        if (curAttachments.Any())
                        {
                            this._curPageState.Attachments.Clear();

                            this.ViewMoreAttachmentsGrid.Visibility = Visibility.Visible;
                            foreach (NoteAttachment attachment in curAttachments)
                            {
                                // The size is shown with two decimals, so a conversion result of
                                // 1.5 displays as "1.50 MB". GetExtension keeps the leading dot,
                                // as in ".pdf".
                                var fileSizeInfo = string.Format("{0:F2} MB",
                                    ObritiaFileUnitsHelper.BytesToMBytes(attachment.FileSize));
                                var fileExtensionInfo = System.IO.Path.GetExtension(attachment.FileName);

                                var ama = new AttachmentMangeViewModel
                                {
                                    Title = attachment.FileName,
                                    Detail = String.Format("({0}, {1})", fileExtensionInfo, fileSizeInfo),
                                    FileName = attachment.FileName,
                                    Url = attachment.Url
                                };

                                this._curPageState.Attachments.Add(ama);
                            }
                        }

                        // An encrypted note hides the main content behind the password panel and
                        // switches to the encrypted app bar. The content below is still loaded
                        // into the hidden controls.
                        if (_curPageState.Note.Encrypted)
                        {
                            this.MainContentLayout.Visibility = Visibility.Collapsed;
                            this.EncryptedLayoutGrid.Visibility = Visibility.Visible;
                            this.EncryptingPanel.Visibility = Visibility.Collapsed;
                            this.EncryptedNotePasswordBox.IsEnabled = true;

                            if (!string.IsNullOrEmpty(_curPageState.Note.PasswordHint))
                                this.PasswordHintTextBlock.Text = "密码提示：" + _curPageState.Note.PasswordHint;

                            this.ApplicationBar = _curPageState.EncryptedNoteAppBar;
                        }
                    });

                #endregion

                #region 处理基本信息

                // Any access level other than "private" is labelled as a shared note. The label is
                // joined with the category name by " - ".
                var categoryAccessLevel = noteContentViewModel.CategoryAccessLevel == "private"
                    ? "私人笔记"
                    : "共享笔记";
                var categoryInfo = String.Format("{0} - {1}", categoryAccessLevel,
                    noteContentViewModel.CategoryName);

                var tagsInfo = new StringBuilder();
                // Tags are joined with ", ", so ["a","b","c"] becomes "a, b, c". A null or empty
                // list shows a no-tags message instead.
                if(noteContentViewModel.Tags != null && noteContentViewModel.Tags.Count > 0)
                {
                    tagsInfo.Append(noteContentViewModel.Tags[0]);
                    foreach(var tag in noteContentViewModel.Tags.Skip(1))
                    {
                        tagsInfo.Append(", ");
                        tagsInfo.Append(tag);
                    }
                } 
                else
                {
                    tagsInfo.Append("无标签信息");
                }

                #endregion

                // Only these two view modes fill the content. Any other configured mode leaves the
                // title, category and tags text unset.
                if (_obritiaConfigs.ConfigsData.ViewMode == NoteContentViewMode.WebBrowserViewMode)
                {
                    //集成扩展unicode成HTML code处理
                    var browserExtendedString = TextHelper.ConvertExtendedASCII(noteContentViewModel.Content);
                    Dispatcher.BeginInvoke(() =>
                    {
                        this.ObritiaNoteContentWebBrowser.NavigateToString(browserExtendedString);
                        this.TitleTextBlock.Text = noteContentViewModel.Title;
                        this.CategoryViewTextBlock.Text = categoryInfo;
                        this.TagsViewTextBlock.Text = tagsInfo.ToString();
                    }); 
                }  
                else if(_obritiaConfigs.ConfigsData.ViewMode == NoteContentViewMode.SimpleTextViewMode)
                {
                    // The HTML is parsed into list items on the worker. The simple-view grid is
                    // made visible only in this branch.
                    var simpleModeData = ObritiaSimpleTextViewModeParser.ParseHtmlToSimpleViewMode(noteContentViewModel.Content);
                    Dispatcher.BeginInvoke(() =>
                    {
                        this.SimpleViewGrid.Visibility = Visibility.Visible;
                        this.SimpleViewListBox.ItemsSource = simpleModeData;
                        this.TitleTextBlock.Text = noteContentViewModel.Title;
                        this.CategoryViewTextBlock.Text = categoryInfo;
                        this.TagsViewTextBlock.Text = tagsInfo.ToString();
                    });
                }
            };

            // Returns at once. The page stays visible while the worker reads the note.
            job.RunWorkerAsync();

        }


        protected override void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            base.OnOrientationChanged(e);

            // Only the two landscape orientations start a rotation storyboard. Portrait changes
            // only go through the base handler.
            switch (e.Orientation)
            {
                case PageOrientation.LandscapeLeft:
                    RotationToLandscapeModeLeft.Begin();
                    break;
                case PageOrientation.LandscapeRight:
                    RotationToLandscapeModeRight.Begin();
                    break;
            }
        }

        private void ObritiaNoteContentWebBrowserNavigating(object sender, NavigatingEventArgs e)
        {
            // Cancels every navigation the browser reports to this handler.
            e.Cancel = true;
        }

        //删除笔记
        private void AppBarDeleteNoteClick(object sender, EventArgs e)
        {          
            var res = MessageBox.Show("确定删除笔记？", "麦库记事", MessageBoxButton.OKCancel);
            if (res == MessageBoxResult.OK)
            {
                // A confirmed delete only flags the row. It stays in the table, marked Deleted and
                // tagged with the Delete sync operation.
                using (ObritiaNoteDataContext nd = new ObritiaNoteDataContext(ObritiaNoteDataContext.ConnectionString))
                {
                    // SingleOrDefault gives null when no row has this id and throws if more than
                    // one does.
                    var curNote = (from n in nd.NoteItems
                                   where n.Id == this._curPageState.CurNoteId
                                   select n).SingleOrDefault();

                    if(curNote != null)
                    {
                        curNote.Deleted = true;
                        curNote.SyncOperation = (int) SyncOperationTypes.Delete;
                    }

                    // Runs even when no note was found, in which case there are no changes to
                    // submit.
                    nd.SubmitChanges();
                }

                // The page goes back only after the data context is disposed.
                if (this.NavigationService.CanGoBack)
                {
                    this.NavigationService.GoBack();
                }
            }
        }

        //移至附件管理页面
        private void ViewMoreAttachmentsGridTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Switches to the attachment list and its back-only app bar. The flag set here is what
            // OnBackKeyPress checks to return to the main view.
            this.MainContentLayout.Visibility = Visibility.Collapsed;
            this.AttachmentsViewLayoutGrid.Visibility = Visibility.Visible;

            this._curPageState.IsShowingAttachmentsListView = true;
            this.ApplicationBar = this._curPageState.EditAttachmentsAppBar;
        }

        //编辑笔记
        private void AppBarEditNoteClick(object sender, EventArgs e)
        {
            // Builds a URI such as "/NoteEditPage.xaml?Mode=EditNote&NoteId=<id>" for the edit
            // page.
            var editNoteViewSb = new StringBuilder("/NoteEditPage.xaml?Mode=EditNote&NoteId=");
            editNoteViewSb.Append(_curPageState.CurNoteId);
            this.NavigationService.Navigate(new Uri(editNoteViewSb.ToString(), UriKind.Relative));
        }

        private void ObritiaNoteContentWebBrowserDoubleTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
        }

        private void ObritiaNoteContentWebBrowser_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Each tap on the content toggles the detail area, so two taps restore its earlier
            // visibility.
            NoteBaseDetailArea.Visibility = NoteBaseDetailArea.Visibility == Visibility.Visible
                                                ? Visibility.Collapsed
                                                : Visibility.Visible;
        }
    }
}
