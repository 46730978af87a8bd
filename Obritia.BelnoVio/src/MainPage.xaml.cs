/*
 * Shows the signed-in user's notes, categories, tags and overview counts, all read from the local
 * note database. Each loader runs its query on a background task with its own data context and
 * then hands the results to the UI thread, where they go into the collections and counts of the
 * page-state object. The note list is paged 25 at a time: InitUIData loads the first page, and
 * each scroll that stops near the bottom asks LoadMoreNotes for the next one. The page also
 * listens to the sync controller singleton to add notes as they sync, reload once a sync completes
 * and show a status tray while a sync runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Collections.ObjectModel;
using Obritia.Models.ViewModels;
using Obritia.Models.Adapter;
using System.IO.IsolatedStorage;
using Obritia.Common;
using Obritia.Sync;
using Microsoft.Phone.Shell;
using Microsoft.Devices;
using Obritia.Database;
using Obritia.Database.DataContext;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Obritia.Models.SyncModels;
using System.Linq.Expressions;
using Obritia.Network;
using Obritia.Utilities;
using System.Windows.Threading;
using Obritia.Models.DatabaseModels;
using System.ComponentModel;
using System.Windows.Interop;
using System.Collections.Generic;
using System.Windows.Navigation;
using System.Linq;
using Obritia.DataViewer;
using System.Text;


namespace Obritia.BelnoVio
{
	public partial class MainPage : PhoneApplicationPage
	{      
//----------------------------------------------------------------Constructor--------------------------------------------------------

        private readonly ObritiaCurrentPageState    _curPageState;
        /// <summary>
        /// The shared user configuration. Its ConfigsData flags decide whether sync-completion
        /// vibration and automatic sync happen, and it supplies the auth token passed to the sync
        /// controller.
        /// </summary>
        private readonly ObritiaUserConfigs        _obritiaConfigs;
        // Handlers this page adds to the sync controller singleton, removed when the page leaves
        // the back stack.
        private readonly EventHandler<SyncCompletedEventArgs>   _syncCompletedHandler;
        private readonly EventHandler<SyncInProgressEventArgs>  _syncInProgressHandler;
        /// <summary>
        /// These two are not readonly because DynamicStatesTrayLoaded creates them later. A null
        /// value tells that method the tray handlers have not been added yet.
        /// </summary>
        private EventHandler<SyncInProgressEventArgs>           _trayInProgressHandler;
        private EventHandler<SyncCompletedEventArgs>            _trayCompletedHandler;
        // Constructor
		public MainPage()
		{
            _obritiaConfigs  = ObritiaUserConfigs.Instance;
			// The state object is built before the XAML loads so that it is ready when it is
			// assigned as the DataContext just below.
			_curPageState = new ObritiaCurrentPageState(this);

			InitializeComponent();

			// Every binding in the page's XAML resolves against this object, so the collections
			// and counts it exposes are what the lists and overview show.
			this.DataContext = _curPageState;           
            
            // A completed sync reloads all page data. InitUIData sends its UI changes through the
            // dispatcher, which lets it be called from this event.
            _syncCompletedHandler = (sender , e)=>
            {
                InitUIData();
                if (_obritiaConfigs.ConfigsData.EnableSyncCompletionTips)
                {
                    var vibrate = VibrateController.Default;

                    vibrate.Start(TimeSpan.FromMilliseconds(300));
                    // The second 300 ms pulse starts 200 ms after the first one ends, on a timer,
                    // so the thread that raised the event is not blocked.
                    Task.Delay(500).ContinueWith(t => vibrate.Start(TimeSpan.FromMilliseconds(300)));
                }
            };
            // This subscribes to a singleton, so the controller keeps this page reachable through
            // the lambda until OnRemovedFromJournal removes it.
            ObritiaNoteSyncController.Instance.NotesSyncCompletedEvent += _syncCompletedHandler;

            // Only NoteItem payloads are used, and any other item type is ignored. The conversion
            // to a view model runs on the thread that raised the event, and only the collection
            // change is posted to the UI thread.
            _syncInProgressHandler = (sender , e)=>
            {
                var noteItem = e.Item as NoteItem;
                if (noteItem == null)
                    return;

                var noteView = noteItem.ToNoteItemViewModel();

                Dispatcher.BeginInvoke(()=>
                    {
                        // Notes reported during sync are appended only while fewer than 25 are
                        // shown, which matches the first page size. The count is read here, on the
                        // UI thread, after the adds queued before this one.
                        if (this._curPageState.AllNotes.Count < 25)
                            this._curPageState.AllNotes.Add(noteView);
                    });
            };
            ObritiaNoteSyncController.Instance.NotesSyncInProgressEvent += _syncInProgressHandler;

            // Loaded can fire more than once. The flag is set before the visual-tree lookups, so
            // if any of them fails the hookup is not tried again on a later Loaded.
            this.Loaded += (sender , e)=>
                {
                    if (_curPageState.IsScrollViewerHooked)
                        return;

                    _curPageState.IsScrollViewerHooked  =  true;

                    // The ListBox's internal ScrollViewer only exists once its template has been
                    // applied, which is why it is looked up in Loaded rather than in the
                    // constructor.
                    var scrollViewer = VisualElementsHelper.FindVisualChild<ScrollViewer>(LastNotesListBox);
                    if (scrollViewer == null)
                        return ;

                    // The first visual child of the ScrollViewer is its template root, and that
                    // root holds the "ScrollStates" visual state group.
                    var templateRoot = VisualTreeHelper.GetChild(scrollViewer , 0) as FrameworkElement;
                    if (templateRoot == null)
                        return ;

                    var visualState = VisualElementsHelper.FindVisualState(  templateRoot ,  "ScrollStates");
                    if (visualState == null)
                        return ;

                    // This is the paging trigger. It is checked each time the scroll state group
                    // changes, and it acts only when the new state is "NotScrolling", meaning a
                    // scroll has just ended.
                    visualState.CurrentStateChanging +=  new EventHandler<VisualStateChangedEventArgs>((stateGroup , ea)=>
                        {
                            if (ea.NewState.Name == "NotScrolling")
                            {
                                // This loads more when less than one and a half screens of content
                                // remain below the top of the viewport. For example, with extent
                                // 3000, viewport 800 and offset 1900, the remaining 1100 is less
                                // than 1200, so it loads. At offset 1700 the remaining 1300 is too
                                // much, so it does not.
                                if ((scrollViewer.ExtentHeight - scrollViewer.VerticalOffset) < (scrollViewer.ViewportHeight * 1.5))
                                {
                                    // Skip is the current list count, so the next page starts
                                    // right after what is shown. Notes added by the sync
                                    // in-progress handler also count toward this offset.
                                    this.LoadMoreNotes(_curPageState.AllNotes.Count , 25);
                                }
                            }
                        });
                };
		}
//----------------------------------------------------------------Load Data Method------------------------------------------

        private async void LoadMoreNotes(int skip , int take)
        {
            // IsLoadingNotes is shared with InitUIData. A trigger that arrives while either load
            // is running is dropped, not queued.
            if (_curPageState.IsLoadingNotes)
                return ;

            _curPageState.IsLoadingNotes  = true;
            this.LoadingMore.Visibility = Visibility.Visible;

            // The query runs on a thread-pool thread with its own data context, which is disposed
            // when the query ends. After the await, the method continues on the UI thread's
            // context, so the list and indicator updates below run there.
            var lastNotes = await Task.Run (()=>{
                using (var db = new ObritiaNoteDataContext(ObritiaNoteDataContext.ConnectionString))
                {
                    // This leaves out notes flagged Deleted and notes waiting for a delete sync,
                    // and orders the rest newest update first before paging. For example, skip 25
                    // with take 25 returns rows 26 to 50.
                    return
                    (from n in db.NoteItems
                    where n.Deleted != true && n.SyncOperation != (int)SyncOperationTypes.Delete
                    orderby n.UpdateTime descending
                    select n).Skip(skip).Take(take).Select<NoteItem, NoteItemViewModel>(ViewModelDataAdapter.ToNoteItemViewModel).ToList();
                };
            });

            // An empty batch switches the text to the no-more-data message. Any other batch keeps
            // the loading text for the next round.
            if (lastNotes.Count == 0)
                this.LoadingMoreTextBlock.Text = "没有更多数据";
            else
                this.LoadingMoreTextBlock.Text = "正在载入数据...";

            foreach(var note in lastNotes)
            {
                this._curPageState.AllNotes.Add(note);
            }
            this.LoadingMore.Visibility = Visibility.Collapsed;
            // The flag is cleared only after the batch has been added, so the next scroll trigger
            // computes its skip from the full count.
            this._curPageState.IsLoadingNotes  = false;

        }

        /// <summary>
        /// The three loaders are async void, so they are started here and not awaited. They run
        /// alongside the note query, and each posts its own result to the UI thread when its query
        /// finishes.
        /// </summary>
        private async void InitUIData()
        {
            List<NoteItemViewModel> lastNotes  = null;
                
            // The flag is set before the query so a scroll trigger cannot start a page load
            // against a list that is about to be cleared.
            this._curPageState.IsLoadingNotes = true;
            // The visibility change goes through the dispatcher so it works from whichever thread
            // calls this method, such as the sync completion handler.
            this.LoadingMore.Dispatcher.BeginInvoke(()=>{
                                                                
                                                            this.LoadingMore.Visibility = Visibility.Visible;
                                                        });

            // Load Categories and Tags 
            this.LoadCategories();
                  
            this.LoadTags();

            // DataStatistics
            this.LoadOverviewData();

            // lastNotes is assigned inside the task through the closure and is read only after the
            // await has finished.
            await Task.Run(()=>{
                using (var db = new ObritiaNoteDataContext(ObritiaNoteDataContext.ConnectionString))
                {
                    lastNotes =
                    (from n in db.NoteItems
                    where n.Deleted != true && n.SyncOperation != (int)SyncOperationTypes.Delete
                    orderby n.UpdateTime descending
                    select n).Skip(0).Take(25).Select<NoteItem, NoteItemViewModel>(ViewModelDataAdapter.ToNoteItemViewModel).ToList();
                };
            });

            // The clear and the refill happen in one UI-thread callback, so the list never shows a
            // mix of old and new rows.
            this.Dispatcher.BeginInvoke(()=>{
                    this._curPageState.AllNotes.Clear();
                     // Load Notes
                            this.LoadingMore.Visibility = Visibility.Collapsed;

                            foreach(var note in lastNotes)
                            {
                                this._curPageState.AllNotes.Add(note);        
                            }
            // Cleared only after the refill, so a scroll-triggered load meanwhile is not started
            // at the old offset.
            this._curPageState.IsLoadingNotes = false;
            });
                                                        
        }

        /// <summary>
        /// Counts how many notes carry each tag. For example, notes tagged ["a","b"] and ["a"]
        /// produce a:2 and b:1.
        /// </summary>
        private async void LoadTags()
        {
            List<TagsViewModel>   tagsInfo = new List<TagsViewModel>();
            await Task.Run(()=>{
                using (var db = new ObritiaNoteDataContext(ObritiaNoteDataContext.ConnectionString))
                {
                    var tagsDictionary = new  Dictionary<string , int>();

                    // Notes with a null or "[]" Tags value are filtered out in the database.
                    // Unlike the note-list queries, this one does not filter on SyncOperation.
                    var tagsQuery = 
                        (from n in db.NoteItems
                         where n.Deleted != true && n.Tags != null && n.Tags != "[]"
                         select n);


                    // ToArray brings the matching rows into memory, because parsing the JSON tag
                    // list cannot run inside the database query. Each note's list is then
                    // flattened into one sequence of tag names.
                    var tagsArr   =
                        from noteItem     in tagsQuery.ToArray()
                        let tags          =     ObritiaJsonDataAdapter.ConvertDataToEntity<List<string>>(noteItem.Tags)
                        from tagItem      in    tags
                        select                  tagItem;
                    ;

                    // The dictionary uses the default string comparer, so tags that differ only in
                    // letter case are counted separately.
                    foreach(var tag in tagsArr)
                    {
                        if (!tagsDictionary.ContainsKey(tag))
                            tagsDictionary.Add(tag , 0);
                        tagsDictionary[tag]++;
                    }
                    tagsInfo = tagsDictionary.Select(item=> new TagsViewModel(){Name=item.Key , Count=item.Value}).ToList();
                };
            });
            // Tags is cleared and refilled in one UI-thread callback once the counting has
            // finished.
            this.Dispatcher.BeginInvoke(()=>{
                this._curPageState.Tags.Clear();
                foreach(var tag in tagsInfo)
                {
                    this._curPageState.Tags.Add(tag);
                }
            });

        }

        /// <summary>
        /// Builds a two-level category list in which each top-level category is directly followed
        /// by its own children. Top-level categories are the ones whose ParentId is the empty
        /// string.
        /// </summary>
        private async void LoadCategories()
        {
            // Load Categories
            Dictionary<string , List<string>>    parentChildCategoryMapping = new Dictionary<string , List<string>>();
            List<NoteCategoryViewModel>          categories                 = null;

            await Task.Run(()=>{
                using (var db = new ObritiaNoteDataContext(ObritiaNoteDataContext.ConnectionString))
                {
                    // Categories waiting for a delete sync are left out here and in every category
                    // query below.
                    var parentCategoriesArr = db.NoteCategories.Where(c => c.ParentId == "" && c.SyncOperation != (int)SyncOperationTypes.Delete).ToArray();

                    // add parents to dictionary for traverse purpose
                    foreach(var pc in parentCategoriesArr)
                    {
                        // Dictionary.Add throws ArgumentException on a repeated key, so each
                        // top-level Id must be unique.
                        parentChildCategoryMapping.Add(pc.Id , new List<string>());
                    }
                    foreach(var pc in parentCategoriesArr)
                    {
                        // This runs one query per parent. Categories deeper than two levels, or
                        // whose parent is not a live top-level category, never enter the mapping,
                        // so they are not shown.
                        var childCategories = db.NoteCategories.Where(c => c.ParentId == pc.Id && c.SyncOperation != (int)SyncOperationTypes.Delete).ToArray();
                        foreach(var subc in childCategories)
                        {
                            parentChildCategoryMapping[pc.Id].Add(subc.Id);
                        }
                    }

                    // Every live category is converted to a view model, parents first and then
                    // children. This list is only a lookup pool, and the order shown comes from
                    // the mapping.
                    categories        =   db.NoteCategories.Where(c=> c.ParentId == "" && c.SyncOperation != (int)SyncOperationTypes.Delete).ToList().Select(ViewModelDataAdapter.ToCategoryViewModel)
                                                        .Concat(db.NoteCategories.Where(c=> c.ParentId != "" && c.SyncOperation != (int)SyncOperationTypes.Delete).ToList().Select(ViewModelDataAdapter.ToCategoryViewModel)).ToList();
                };
            });

            this.Dispatcher.BeginInvoke(()=>{
                this._curPageState.Categories.Clear();
                // For each parent, its view model is added and then its children's view models in
                // the order of its child query, for example P1, C1, C2.
                foreach(var item in parentChildCategoryMapping)
                {
                    foreach(var category in categories)
                    {
                        // This is a linear search, and break keeps only the first view model with
                        // a matching Id.
                        if (category.Id == item.Key)
                        {
                            this._curPageState.Categories.Add(category);
                            break;
                        }
                    }
                    foreach(var subc in item.Value)
                    {
                        foreach(var category in categories)
                        {
                            if (category.Id == subc)
                            {
                                this._curPageState.Categories.Add(category);
                                break;
                            }
                        }
                    }
                }
            });

                                                        
        }

        /// <summary>
        /// Importance is compared as the string "1". The unsynced and favourite counts exclude
        /// deleted notes.
        /// </summary>
        private async void LoadOverviewData()
        {
            // These start at zero and are overwritten inside the task through the closure.
            var    unSyncNotesCount   = 0;
            var    encryptedNotesCount = 0;
            var    favNotesCount       = 0;
            var    recycledNotesCount  = 0;
            await Task.Run(()=>{
                using (var db = new ObritiaNoteDataContext(ObritiaNoteDataContext.ConnectionString))
                {
                    // A note counts as unsynced when it is not deleted and its SyncOperation is
                    // anything other than None.
                    unSyncNotesCount   =    (from n in db.NoteItems where n.Deleted != true && n.SyncOperation != (int)SyncOperationTypes.None select n).Count();
                    encryptedNotesCount =   (from n in db.NoteItems where n.Encrypted == true  && n.Deleted != true select n).Count();
                    favNotesCount       =   (from n in db.NoteItems where n.Importance == "1"  && n.Deleted != true select n).Count();
                    // The recycled count includes every Deleted note, whatever its sync state.
                    recycledNotesCount  =   (from n in db.NoteItems where           n.Deleted == true select n).Count();
                };
            });

            // Each setter raises PropertyChanged, and doing the assignments here raises those
            // events on the UI thread.
            this.Dispatcher.BeginInvoke(()=>{
                this._curPageState.UnSyncNotesCount     =    unSyncNotesCount;
                this._curPageState.EncryptedNotesCount  =    encryptedNotesCount;
                this._curPageState.FavNotesCount        =    favNotesCount;
                this._curPageState.RecycledNotesCount   =    recycledNotesCount; 
            });       

                                                        
        }

//-------------------------------------------------MVVM State Object--------------------------------------------------------------

        public class ObritiaCurrentPageState : INotifyPropertyChanged
        {
            /// <summary>
            /// The three collections are created once and their setters are private, so bindings to
            /// them stay valid. The loaders clear and refill them rather than replacing them.
            /// </summary>
            public ObritiaCurrentPageState(MainPage parentPage)
            {
                AllNotes 			= 		new ObservableCollection<NoteItemViewModel>();
            	Categories 			= 		new ObservableCollection<NoteCategoryViewModel>();
                Tags                =       new ObservableCollection<TagsViewModel>();
            }

            /// <summary>
            /// This is set on the first OnNavigatedTo, so the automatic sync and the full initial
            /// load happen once per page instance.
            /// </summary>
            public bool                                                    IsLoaded                     {get;set;}
            public bool                                                    IsScrollViewerHooked         {get;set;}
            public bool                                                    IsLoadMore                   {get;set;}
            /// <summary>
            /// This is the busy flag shared by InitUIData and LoadMoreNotes. It is a plain property
            /// and raises no change notification.
            /// </summary>
            public bool                                                    IsLoadingNotes               {get;set;}

            /// <summary>
            /// This list is filled by InitUIData, LoadMoreNotes and the sync in-progress handler,
            /// and RemoveNote takes items out of it. Its Count is the skip offset for the next
            /// page.
            /// </summary>
            public ObservableCollection<NoteItemViewModel>                 AllNotes                     {get; private set;}


            public ObservableCollection<NoteCategoryViewModel>            Categories                   {get; private set;}
            public ObservableCollection<TagsViewModel>                    Tags                         {get; private set;}

            private int                _unSyncNotesCount;
            /// <summary>
            /// All four count setters raise PropertyChanged on every assignment, even when the
            /// value has not changed.
            /// </summary>
            public int                UnSyncNotesCount
            {
                get{ return this._unSyncNotesCount;}
                set{
                    this._unSyncNotesCount = value;
                    this.OnPropertyChanged(new PropertyChangedEventArgs("UnSyncNotesCount"));
                }
            }

            private int                _favNotesCount;
            public int                FavNotesCount
            {
                get{ return this._favNotesCount;}
                set{
                    this._favNotesCount = value;
                    this.OnPropertyChanged(new PropertyChangedEventArgs("FavNotesCount"));
                }
            }

            private int                _encryptedNotesCount;
            public int                EncryptedNotesCount
            {
                get{ return this._encryptedNotesCount;}
                set{
                    this._encryptedNotesCount = value;
                    this.OnPropertyChanged(new PropertyChangedEventArgs("EncryptedNotesCount"));
                }
            }

            private int                _recycledNotesCount;
            public int                RecycledNotesCount
            {
                get{ return this._recycledNotesCount;}
                set{
                    this._recycledNotesCount = value;
                    this.OnPropertyChanged(new PropertyChangedEventArgs("RecycledNotesCount"));
                }
            }
            public event PropertyChangedEventHandler  PropertyChanged;
            public void OnPropertyChanged(PropertyChangedEventArgs e)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, e);
            }
        }

//----------------------------------------------About Behavior--------------------------------------------------------------

        protected override  void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            
            // Arriving from the login page or from a tile-launched edit page removes the entry
            // below this one, so Back from here does not return to that page.
            if (this.NavigationContext.QueryString.ContainsKey("From"))
            {
                var from = this.NavigationContext.QueryString["From"];
                if (from == "LoginPage" || from == "NoteEditPageFromTile")
                {
                    this.NavigationService.RemoveBackEntry();
                }
            }

            // Fetch Data from in Process Database
            LoadOverviewData();

            // On the first arrival the auth token is copied onto the controller before BeginSync,
            // but only when automatic sync is enabled. The full load then starts whether or not a
            // sync was started.
            if (!_curPageState.IsLoaded)
            {
                _curPageState.IsLoaded = true;
                // Do Synchronize
                if (_obritiaConfigs.ConfigsData.EnableAutomaticSync)
                {
                    ObritiaNoteSyncController.Instance.AuthToken = _obritiaConfigs.ConfigsData.AuthToken;
                    ObritiaNoteSyncController.Instance.BeginSync();
                }

                InitUIData();

            }
            else
            {
                // Later arrivals reload the lists only when another page has stored ReloadNotes as
                // true. The overview counts are refreshed on every arrival.
                if (PhoneApplicationService.Current.State.ContainsKey("ReloadNotes"))
                {
                    // The stored value is cast directly, which throws if something other than a
                    // bool was stored under this key.
                    var reloadNotes = (bool)PhoneApplicationService.Current.State["ReloadNotes"];
                    if (reloadNotes)
                    {
                        // The flag is reset before reloading, so one request causes exactly one
                        // reload.
                        PhoneApplicationService.Current.State["ReloadNotes"] = false;

                        InitUIData();
                    }
                }
            }
        }

        protected override void OnRemovedFromJournal(JournalEntryRemovedEventArgs e)
        {
            base.OnRemovedFromJournal(e);

            // The page is gone for good (back out of it, or removed after logging out), so it
            // stops listening to the sync controller singleton.
            ObritiaNoteSyncController.Instance.NotesSyncCompletedEvent -= _syncCompletedHandler;
            ObritiaNoteSyncController.Instance.NotesSyncInProgressEvent -= _syncInProgressHandler;
            // The tray handlers are still null if the tray never loaded, and removing a null
            // delegate from an event has no effect.
            ObritiaNoteSyncController.Instance.NotesSyncInProgressEvent -= _trayInProgressHandler;
            ObritiaNoteSyncController.Instance.NotesSyncCompletedEvent -= _trayCompletedHandler;
        }
//----------------------------------------------UI Element Event--------------------------------------------------------------
        
        // sync button
        private void AppBarSyncBtnClick(object sender , EventArgs e)
        {

            // A manual sync calls BeginSync directly. Its progress and completion reach the page
            // through the handlers added in the constructor and the tray.
            ObritiaNoteSyncController.Instance.BeginSync();
        }

        // delete note menu item
        private void DeleteNoteMenuItemClick(object sender, RoutedEventArgs e)
        {
            var deleteNoteResult =  MessageBox.Show("确定删除笔记？","记事本",MessageBoxButton.OKCancel);
            if(deleteNoteResult == MessageBoxResult.Cancel)
                return;

            var menuItem = sender as MenuItem;
            if (menuItem == null)
                return ;

            // The delete menu item's Tag holds the whole note view model, while the detail item's
            // Tag holds only the Id.
            var noteViewModel = menuItem.Tag as NoteItemViewModel;
            
            if (noteViewModel != null)
            {
                RemoveNote(noteViewModel);
            }
        }

        private void RemoveNote(NoteItemViewModel noteViewModel)
        {
            // The note leaves the list first, then it is removed through ObritiaDbHelper, and then
            // the overview counts are reloaded to reflect the change.
            _curPageState.AllNotes.Remove(noteViewModel);
            ObritiaDbHelper.RemoveNote(noteViewModel.Id);

            
            LoadOverviewData();
        }

        private void ViewNoteDetailMenuItemClick(object sender, RoutedEventArgs e)
        {
            var    menuItem   = sender as MenuItem;
            if (menuItem == null)
                return ;

            // The Id is appended unescaped. A null Tag appends nothing, which leaves the NoteId
            // value empty.
            var    noteId     = menuItem.Tag as string;
            var    sbuilder   = new StringBuilder("/NoteDetailPage.xaml?NoteId=");

            sbuilder.Append(noteId);

            this.NavigationService.Navigate(new Uri(sbuilder.ToString(),UriKind.Relative));
        }


        /// <summary>
        /// Tapping a note opens the view page, while the context menu's detail item opens the
        /// detail page.
        /// </summary>
        private void NoteItemGridTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            var ele = sender as Grid;
            if (ele == null)
                return;

            var noteId = ele.Tag as string;
            StringBuilder       sbuilder = new StringBuilder("/NoteViewPage.xaml?NoteId=");
            sbuilder.Append(noteId);

            this.NavigationService.Navigate(new Uri(sbuilder.ToString(), UriKind.Relative));
        }

        /// <summary>
        /// Each in-progress event posts a Visible assignment for the status panel, and the
        /// completion event posts a Collapsed one. The panel is captured by both lambdas.
        /// </summary>
        private void DynamicStatesTrayLoaded(object sender, RoutedEventArgs e)
        {
            var stackPanel = sender as StackPanel;
            if (stackPanel == null)
                return ;

            // Loaded fires again on each return to the page; the tray handlers are added once.
            if (_trayInProgressHandler != null)
                return ;

            _trayInProgressHandler = (controller , args)=>
            {
                stackPanel.Dispatcher.BeginInvoke(()=> { stackPanel.Visibility =  Visibility.Visible;});
            };
            ObritiaNoteSyncController.Instance.NotesSyncInProgressEvent += _trayInProgressHandler;


            _trayCompletedHandler = (controller , args)=>{

                stackPanel.Dispatcher.BeginInvoke(()=> 
                                        {
                                            stackPanel.Visibility =  Visibility.Collapsed;
                                        });
            };
            ObritiaNoteSyncController.Instance.NotesSyncCompletedEvent += _trayCompletedHandler;
        }

        /// <summary>
        /// CategoryNotes.xaml serves categories, tags and overview filters, and the query key
        /// chooses which. Here the grid's Tag is a category Id.
        /// </summary>
        private void CategoryGridTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            var ele = sender as Grid;
            if (ele == null)
                return;

            var notebookId = ele.Tag as string;
            StringBuilder sbuilder = new StringBuilder("/CategoryNotes.xaml?CategoryId=");
            sbuilder.Append(notebookId);

            this.NavigationService.Navigate(new Uri(sbuilder.ToString(), UriKind.Relative));
        }

        private void TagGridTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            var ele = sender as Grid;
            if (ele == null)
                return;

            // Tag names are user text, so the URI string passes through RepairIllegalUri before
            // the Uri is built, unlike the Id-based links.
            var curTagName = ele.Tag as string;
            StringBuilder        sbuilder    = new StringBuilder("/CategoryNotes.xaml?CurTagName=");
            sbuilder.Append(curTagName);

            this.NavigationService.Navigate(   new Uri(
                ObritiaNavigationUriHelper.RepairIllegalUri(sbuilder.ToString()), UriKind.Relative));
        }

        /// <summary>
        /// Sync is stopped before the stored configs are cleared, and only then does the app
        /// navigate to the login page marked with From=MainPage.
        /// </summary>
        private void AppMenuLogoutClick(object sender, EventArgs e)
        {
            var confirmLogout =  MessageBox.Show("确定切换帐号？","记事本",MessageBoxButton.OKCancel);
            if (confirmLogout == MessageBoxResult.OK)
            {
                ObritiaNoteSyncController.Instance.StopSync();
                _obritiaConfigs.ClearUserConfigs();
                this.NavigationService.Navigate(new Uri("/LoginPage.xaml?From=MainPage", UriKind.Relative));
            }
        }

        /// <summary>
        /// The three collections are emptied at once so the screen clears immediately. InitUIData
        /// then reloads them along with the overview counts.
        /// </summary>
        private void AppMenuRefreshClick(object sender, EventArgs e)
        {
            this._curPageState.AllNotes.Clear();
            this._curPageState.Categories.Clear();
            this._curPageState.Tags.Clear();
            InitUIData();
        }

        private void AppBarNewNoteBtnClick(object sender, EventArgs e)
        {
            // From=MainPage tells the edit page where the user came from.
            this.NavigationService.Navigate(new Uri("/NoteEditPage.xaml?From=MainPage",UriKind.Relative));
        }

        private void AppMenuSettingsClick(object sender, EventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/ConfigsCenterPage.xaml", UriKind.Relative));
        }


        /// <summary>
        /// The grid's Tag holds a complete query fragment that is appended after "?". A missing Tag
        /// means no navigation happens.
        /// </summary>
        private void OverviewGridTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            var ele = sender as Grid;
            if (ele == null)
                return;

            var queryStr = ele.Tag as string;
            if (queryStr == null)
                return ;

            StringBuilder sbuilder = new StringBuilder("/CategoryNotes.xaml?");
            sbuilder.Append(queryStr);

            this.NavigationService.Navigate(new Uri(sbuilder.ToString(), UriKind.Relative));
        }
	}
}
