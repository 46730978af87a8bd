/*
 * Shows a paged list of notes chosen by the navigation query: a category, a tag, or the unsynced,
 * starred, encrypted or trashed notes. OnNavigatedTo records which set to show in the shared page
 * state and asks LoadMoreNotes for the first page. LoadMoreNotes runs the database query in
 * LoadCurCategoryNotes on a background task and appends the results to the observable LastNotes
 * list the page binds to. Further pages are requested when the list's scroll viewer stops near its
 * end, with the next skip equal to the number of notes already shown. Flags in the state object
 * stop the first load, the scroll hook and overlapping loads from running twice.
 */
namespace Obritia.BelnoVio           
{
    using System.ComponentModel;
    using Database.DataContext;
    using System.Text;
    using System.Windows.Media;
    using Microsoft.Phone.Controls;
    using Microsoft.Phone.Shell;
    using System;
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Windows.Input;
    using System.Windows.Navigation;
    using System.Windows;
    using System.Windows.Controls;
    using System.Collections.ObjectModel;
    using Microsoft.Phone.Controls.Primitives;
    using System.Collections;
    using Obritia.Database;
    using Obritia.Models.Adapter;
    using Obritia.Models.ViewModels;
    using Obritia.Network;
    using Obritia.Utilities;
    using Obritia.Models.DatabaseModels;
    using Obritia.Models.SyncModels;

    public partial class CategoryNotes : PhoneApplicationPage
    {
        /// <summary>
        /// Page size. Each load asks for at most this many notes, and the count already shown
        /// becomes the next skip, so pages cover notes 0–24, then 25–49, and so on.
        /// </summary>
        private const int NotesCountPerPage = 25;

        /// <summary>
        /// Filled by LoadCurCategoryNotes only for category views and reset to null before every
        /// load. It is then copied into the page state so bindings see it.
        /// </summary>
        private NoteCategoryViewModel curCategory;

        public CategoryNotes()
        {
            InitializeComponent();
            // The page state field is initialized before the constructor body runs, so bindings
            // get a non-null object with its empty LastNotes list.
            DataContext = _curPageState;
            // 用户可用的 ScrollViewer 在 ListBox 范本初始化完成时就可以获取
            Loaded += (sender, e) =>
            {
                // ScrollViewerHookLoaded does the same hookup, and both share this flag. Whichever
                // handler runs first attaches the scroll-state listener, and the other returns, so
                // only one listener exists.
                if (this._curPageState.IsScrollViewerHooked)
                {       // 如果已经 Hook 过，就直接返回
                    return;
                }
                else
                {
                    this._curPageState.IsScrollViewerHooked = true;
                }

                // The ScrollViewer lives inside the ListBox template, so it can only be found once
                // the template is applied. Each null check gives up auto-loading if that part of
                // the tree is missing.
                var scrollViewer = VisualElementsHelper.FindVisualChild<ScrollViewer>(this.CategoryNotesListBox);
                if (scrollViewer == null) return;

                var firstChildOfScrollViewer = VisualTreeHelper.GetChild(scrollViewer, 0) as FrameworkElement;
                if (firstChildOfScrollViewer == null) return;

                // The "ScrollStates" visual state group on the viewer's first child reports when
                // scrolling starts and stops. This is used here in place of watching the offset
                // continuously.
                VisualStateGroup scrollViewerStateGroup = VisualElementsHelper.FindVisualState(firstChildOfScrollViewer, "ScrollStates");
                if (scrollViewerStateGroup == null) return;
                scrollViewerStateGroup.CurrentStateChanging += (bar, ea) =>
                {
                    String newStateName = ea.NewState.Name;
                    switch (newStateName)
                    {
                        case "NotScrolling":
                            {
                                // 如果滚动条一接近底端就加载更多数据
                                Double remainItemHeight = scrollViewer.ExtentHeight - scrollViewer.VerticalOffset;
                                // Loads when less than one and a half viewport heights remain
                                // below the current offset. Example: viewport 800, extent 3000 and
                                // offset 2000 leave 1000, which is under the 1200 threshold, so
                                // the next page is requested with skip equal to LastNotes.Count.
                                Double loadMoreTreshold = scrollViewer.ViewportHeight * 1.5;
                                if (remainItemHeight < loadMoreTreshold)
                                {
                                    LoadMoreNotes(this._curPageState.LastNotes.Count, NotesCountPerPage);
                                }
                            }
                            break;
                    }
                };
            };
        }

        // 加载时发生
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Keys are tested in this order and the first one present decides the view. If none is
            // present, LoadType and LoadParam keep their previous values.
            if (NavigationContext.QueryString.ContainsKey("CategoryId"))
            {
                // Category views leave PageTitle unchanged. LoadParam holds the category id, which
                // is compared with NoteItem.CategoryId and NoteCategory.Id.
                this._curPageState.LoadParam = this.NavigationContext.QueryString["CategoryId"];
                this._curPageState.LoadType = LoadNotesType.CategoryNotes;
            }
            else if (NavigationContext.QueryString.ContainsKey("CurTagName"))
            {
                // The tag name arrives processed for the URI and is restored here before it is
                // matched against note tags and shown as the title.
                this._curPageState.LoadParam = ObritiaNavigationUriHelper.RecoverFromProcessedUri(NavigationContext.QueryString["CurTagName"]);
                this._curPageState.LoadType = LoadNotesType.TagNotes;
                this.PageTitle.Text = this._curPageState.LoadParam;
            }
            else if (NavigationContext.QueryString.ContainsKey("UnSyncNotes"))
            {
                this._curPageState.LoadType = LoadNotesType.UnSyncNotes;
                this.PageTitle.Text = "未同步笔记";
            }
            else if (NavigationContext.QueryString.ContainsKey("StaredNotes"))
            {
                this._curPageState.LoadType = LoadNotesType.StaredNotes;
                this.PageTitle.Text = "星标笔记";
            }
            else if (NavigationContext.QueryString.ContainsKey("EncryptedNotes"))
            {
                this._curPageState.LoadType = LoadNotesType.EncryptedNotes;
                this.PageTitle.Text = "加密笔记";
            }
            else if (NavigationContext.QueryString.ContainsKey("TrashNotes"))
            {
                this._curPageState.LoadType = LoadNotesType.TrashNotes;
                this.PageTitle.Text = "回收站";
            }

            // The state lives as long as the page instance, so returning by Back finds IsLoaded
            // set and keeps the list already shown instead of reading it again.
            if (!_curPageState.IsLoaded)
            {               // 只加载初始数据
                _curPageState.IsLoaded = true;
                LoadMoreNotes(0, NotesCountPerPage);
            }
            else
            {
                // 如果需要重载笔记
                if (PhoneApplicationService.Current.State.ContainsKey("ReloadNotes"))
                {
                    // When this application state entry is true, the list is emptied and refilled
                    // from the first page, because the skip passed is the count after Clear, which
                    // is 0.
                    var needReload = (Boolean)PhoneApplicationService.Current.State["ReloadNotes"];
                    if (needReload)
                    {
                        this._curPageState.LastNotes.Clear();
                        this.LoadMoreNotes(this._curPageState.LastNotes.Count, NotesCountPerPage);
                    }
                }
            }
        }

        // 用户删除笔记事件
        private void DeleteNoteMenuItemClick(object sender, RoutedEventArgs e)
        {
            // Cancel leaves the note in place; only OK goes on to the deletion.
            if (MessageBox.Show("确定删除笔记？", "便签本", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel) return;

            var curMenuItem = (sender as MenuItem);
            if (curMenuItem == null) return;

            // The menu item's Tag carries the bound note view model; any other kind of Tag is
            // ignored.
            var noteViewModel = curMenuItem.Tag as NoteItemViewModel;
            if (noteViewModel != null)
            {
                this.RemoveNote(noteViewModel);
            }
        }

        //私有函数 删除笔记
        private void RemoveNote(NoteItemViewModel noteViewModel)
        {
            // The note leaves the bound list first, so the view updates at once, and then the
            // database helper removes it by id.
            this._curPageState.LastNotes.Remove(noteViewModel);
            ObritiaDbHelper.RemoveNote(noteViewModel.Id);
        }

        private void ViewNoteDetailMenuItemClick(object sender, RoutedEventArgs e)
        {
            var curMenuItem = (sender as MenuItem);
            if (curMenuItem == null) return;

            // Here Tag is the note id string, which is appended as the NoteId query value for the
            // detail page.
            var curNoteId = curMenuItem.Tag as string;
            var sb = new StringBuilder("/NoteDetailPage.xaml?NoteId=");
            sb.Append(curNoteId);
            this.NavigationService.Navigate(new Uri(sb.ToString(), UriKind.Relative));
        }

        private void NoteItemGridTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            var noteItemGrid = (sender as Grid);
            if (noteItemGrid == null) return;

            // Tapping a row opens the read view, not the detail page, using the same NoteId query
            // form.
            var curNoteId = noteItemGrid.Tag as string;
            var sb = new StringBuilder("/NoteViewPage.xaml?NoteId=");
            sb.Append(curNoteId);
            this.NavigationService.Navigate(new Uri(sb.ToString(), UriKind.Relative));
        }

        //.........................................................
        #region 导航程序、按钮、菜单 和 Pivot 点击  ..............
        private void AppBarNewNoteClick(object sender, EventArgs e)
        {
            var navUriBinder = new StringBuilder("/NoteEditPage.xaml?From=CategoryNotesPage");
            // Only a category view passes its category id on to the edit page. Other views open it
            // with just the From marker.
            if (_curPageState.LoadType == LoadNotesType.CategoryNotes)
            {
                navUriBinder.Append("&CategoryId=");
                navUriBinder.Append(_curPageState.LoadParam);
                this.NavigationService.Navigate(new Uri(navUriBinder.ToString(), UriKind.Relative));
            }
            else
            {
                this.NavigationService.Navigate(new Uri(navUriBinder.ToString(), UriKind.Relative));
            }
        }
        #endregion

        //......................................................... 分页加载
        #region 加载当前分类笔记 ................................
        List<NoteItemViewModel> LoadCurCategoryNotes(int skip, int take)
        {
            // A new data context is created for each call and disposed once the page of notes has
            // been read, since this runs on a background task.
            using (var db = new ObritiaNoteDataContext(ObritiaNoteDataContext.ConnectionString))
            {
                IEnumerable<NoteItemViewModel> curNotes = null;

                // Sync operation value used with Deleted to separate out trashed notes. Every view
                // except UnSyncNotes excludes notes that have this value or have Deleted set, and
                // TrashNotes shows exactly those notes.
                var hasDeleteOperation = 3;

                switch (this._curPageState.LoadType)
                {
                    case LoadNotesType.DefaultNotes:
                        // Filtering, newest-first ordering, Skip and Take all come before
                        // AsEnumerable, so paging is part of the database query and only the
                        // mapping to view models runs in memory.
                        curNotes = (from n in db.NoteItems
                                   where n.Deleted == false && n.SyncOperation != hasDeleteOperation
                                   orderby n.UpdateTime descending
                                   select n).Skip(skip).Take(take).AsEnumerable()
                                   .Select(note => ViewModelDataAdapter.ToNoteItemViewModel(note));

                        break;
                    case LoadNotesType.CategoryNotes:
                        curNotes = (from n in db.NoteItems
                                   where n.Deleted == false && n.SyncOperation != hasDeleteOperation &&
                                   n.CategoryId == _curPageState.LoadParam
                                   orderby n.UpdateTime descending
                                   select n).Skip(skip).Take(take).AsEnumerable()
                                   .Select(note => ViewModelDataAdapter.ToNoteItemViewModel(note));

                        // SingleOrDefault yields null when no category has this id and throws if
                        // several do.
                        var curCategory = (from c in db.NoteCategories
                                           where c.Id == _curPageState.LoadParam
                                           select c).SingleOrDefault();
                        this.curCategory = ViewModelDataAdapter.ToCategoryViewModel(curCategory);
                        break;
                    case LoadNotesType.TagNotes:
                        curNotes = (from n in db.NoteItems
                                   where (n.Deleted == false && n.SyncOperation != hasDeleteOperation && n.Tags.Contains(_curPageState.LoadParam))
                                   orderby n.UpdateTime descending
                                   select n).Skip(skip).Take(take).AsEnumerable()
                                   .Select(note => ViewModelDataAdapter.ToNoteItemViewModel(note));

                        break;
                    case LoadNotesType.UnSyncNotes:
                        // This view keeps notes whose sync operation is anything other than None.
                        // It does not apply the value-3 exclusion used by the other views.
                        curNotes = (from n in db.NoteItems
                                   where n.Deleted == false && n.SyncOperation != (int)SyncOperationTypes.None
                                   orderby n.UpdateTime descending
                                   select n).Skip(skip).Take(take).AsEnumerable()
                                   .Select(note => ViewModelDataAdapter.ToNoteItemViewModel(note));
                        break;
                    case LoadNotesType.StaredNotes:
                        // Starred means Importance is stored as the string "1".
                        curNotes = (from n in db.NoteItems
                                   where (n.Deleted == false && n.SyncOperation != hasDeleteOperation
                                    && n.Importance == "1")
                                   orderby n.UpdateTime descending
                                   select n).Skip(skip).Take(take).AsEnumerable()
                                   .Select(note => ViewModelDataAdapter.ToNoteItemViewModel(note));
                        break;
                    case LoadNotesType.EncryptedNotes:
                        curNotes = (from n in db.NoteItems
                                   where (n.Deleted == false && n.SyncOperation != hasDeleteOperation
                                   && n.Encrypted == true)
                                   orderby n.UpdateTime descending
                                   select n).Skip(skip).Take(take).AsEnumerable()
                                   .Select(note => ViewModelDataAdapter.ToNoteItemViewModel(note));
                        break;
                    case LoadNotesType.TrashNotes:
                        curNotes = (from n in db.NoteItems
                                   where n.Deleted == true || n.SyncOperation == hasDeleteOperation
                                   orderby n.UpdateTime descending
                                   select n).Skip(skip).Take(take).AsEnumerable()
                                   .Select(note => ViewModelDataAdapter.ToNoteItemViewModel(note));
                        break;
                    default:
                        // An unhandled LoadType yields an empty list, which LoadMoreNotes reports
                        // as having no more data.
                        curNotes = new List<NoteItemViewModel>();
                        break;
                }

                // The Select is lazy, so the list must be built here while the data context is
                // still open.
                var notes = curNotes.ToList();

                return notes;
            }
        }
        /// <summary>
        /// Callers cannot await this async void method; IsLoadingMore is the only guard against
        /// overlapping loads. Skip is the number of notes already shown.
        /// </summary>
        private async void LoadMoreNotes(int skip, int take)
        {
            // A call made while a load is running is dropped rather than queued. A reload dropped
            // that way is taken up by the running load, which then starts from the first page.
            if (!this._curPageState.IsLoadingMore)
            {
                this._curPageState.IsLoadingMore = true;

                this.LoadingMore.Visibility = Visibility.Visible;

                // Cleared so that a non-category view never publishes a category left over from an
                // earlier load.
                this.curCategory = null;

                // The query runs off the page's thread. After the await the method resumes on the
                // page's thread, so LastNotes and the text blocks are changed from the thread that
                // owns them.
                List<NoteItemViewModel> notes = await Task.Run(() => LoadCurCategoryNotes(skip, take));
                // The list was cleared for a reload during this load, so the first page is read.
                if (skip > 0 && this._curPageState.LastNotes.Count == 0)
                    notes = await Task.Run(() => LoadCurCategoryNotes(0, take));

                // An empty result means the end of the data. The message is set either way, but
                // the indicator is collapsed below in both cases.
                if (notes.Count > 0)
                {
                    this.LoadingMoreTextBlock.Text = "正在载入数据...";
                    foreach (var n in notes)
                    {
                        this._curPageState.LastNotes.Add(n);
                    }
                }
                else
                {
                    // 当笔记读取完毕
                    this.LoadingMoreTextBlock.Text = "没有更多数据";
                }

                // Setting CurCategory raises PropertyChanged, so bound elements refresh the
                // category once the page of notes has loaded.
                this._curPageState.CurCategory = this.curCategory;

                // Released only after the notes are appended, so a scroll stop during loading
                // cannot request the same skip again.
                this._curPageState.IsLoadingMore = false;
                this.LoadingMore.Visibility = Visibility.Collapsed;
            }
        }
        #endregion

        #region Hold Alternative
        /// <summary>
        /// Does the same hookup as the Loaded handler in the constructor. The shared
        /// IsScrollViewerHooked flag makes it return at once if that handler already ran.
        /// </summary>
        private void ScrollViewerHookLoaded(object sender, RoutedEventArgs e)
        {
            if (this._curPageState.IsScrollViewerHooked)
            {       // 如果已经 Hook 过，就直接返回
                return;
            }
            else
            {
                this._curPageState.IsScrollViewerHooked = true;
            }

            var scrollViewer = VisualElementsHelper.FindVisualChild<ScrollViewer>(this.CategoryNotesListBox);
            if (scrollViewer == null) return;

            var firstChildOfScrollViewer = VisualTreeHelper.GetChild(scrollViewer, 0) as FrameworkElement;
            if (firstChildOfScrollViewer == null) return;

            VisualStateGroup scrollViewerStateGroup = VisualElementsHelper.FindVisualState(firstChildOfScrollViewer, "ScrollStates");
            if (scrollViewerStateGroup == null) return;
            scrollViewerStateGroup.CurrentStateChanging += (bar, ea) =>
            {
                String newStateName = ea.NewState.Name;
                switch (newStateName)
                {
                    case "NotScrolling":
                        {
                            // 如果滚动条一接近底端就加载更多数据
                            Double remainItemHeight = scrollViewer.ExtentHeight - scrollViewer.VerticalOffset;
                            // Same rule as in the constructor: fewer than 1.5 viewport heights
                            // remaining below the offset triggers the next page.
                            Double loadMoreTreshold = scrollViewer.ViewportHeight * 1.5;
                            if (remainItemHeight < loadMoreTreshold)
                            {
                                LoadMoreNotes(this._curPageState.LastNotes.Count, NotesCountPerPage);
                            }
                        }
                        break;
                }
            };
        }
        #endregion

        #region CurrentPageState ................................
        /// <summary>
        /// Page state used as the DataContext. Only CurCategory raises change notification;
        /// LastNotes updates the view through its collection events, and the flags are plain
        /// properties read by code.
        /// </summary>
        public class ObritiaCurrentPageState : INotifyPropertyChanged
        {
            public ObritiaCurrentPageState()
            {
                LastNotes = new ObservableCollection<NoteItemViewModel>();
            }

            public Boolean IsLoaded { get; set; }

            public Boolean IsLoadingMore { get; set; }

            public Boolean IsScrollViewerHooked { get; set; }

            public LoadNotesType LoadType { get; set; }

            public String LoadParam { get; set; }

            /// <summary>
            /// The setter is private, so the same collection instance stays bound; reloads Clear it
            /// rather than replacing it.
            /// </summary>
            public ObservableCollection<NoteItemViewModel> LastNotes { get; private set; }

            private NoteCategoryViewModel _curCategory;
            public NoteCategoryViewModel CurCategory
            {
                get { return _curCategory; }
                set
                {
                    _curCategory = value;
                    this.OnPropertyChanged(new PropertyChangedEventArgs("CurCategory"));
                }
            }

            // 属性改变 Handle
            public event PropertyChangedEventHandler PropertyChanged;

            public void OnPropertyChanged(PropertyChangedEventArgs e)
            {
                // Copied to a local so a handler removed between the check and the call cannot
                // cause a call through null.
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null) handler(this, e);
            }
        }
        /// <summary>
        /// Readonly and created with the page, so the state survives navigating away from and back
        /// to this page instance.
        /// </summary>
        private readonly ObritiaCurrentPageState _curPageState = new ObritiaCurrentPageState();
        #endregion
    }
}
