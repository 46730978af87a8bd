/*
 * Runs a two-way sync between the local note database and the server for categories, notes and
 * attachments. BeginSync fetches the server's category list and note metadata, then
 * SyncCategories, SyncNotes and SyncAttachments run in that order, each started as the callback of
 * the one before, so a step that returns early also skips every later step. The category and note
 * steps first apply server changes to local rows by comparing Ids and versions, then push local
 * rows marked Create, Delete or Update. Requests go out one at a time, and the thread blocks on a
 * wait handle until each request's completion handler has run. The steps share the singleton's
 * IsSyncing and _stopSynchronize flags, which StopSync sets, and the cached default category.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

using Obritia.Database;
using Obritia.Database.DataContext;
using Obritia.Database.DataAdapter;
using Obritia.Database.Utilities;
using Obritia.Models;
using Obritia.Models.Adapter;
using Obritia.Models.DatabaseModels;
using Obritia.Models.ModelExtensions;
using Obritia.Models.NetworkModels;
using Obritia.Models.SyncModels;
using Obritia.Network;
using Obritia.Network.NetworkCommunicator;
using Obritia.Utilities;

namespace Obritia.Sync {

    /// <summary>
    /// Keeps local categories, notes and attachments in step with the server. SyncOperation marks
    /// local state: None means in step, Create means created locally, Update means modified
    /// locally, and Delete is sent as a deletion.
    /// </summary>
    public sealed class ObritiaNoteSyncController {

        #region Singleton
        /// <summary>
        /// The only instance; the constructor is private, so every caller shares this object's
        /// flags, token and events through Instance.
        /// </summary>
        private static readonly ObritiaNoteSyncController Singleton = new ObritiaNoteSyncController();
        /// <summary>
        /// One adapter shared by the sync steps, used to turn server responses and local rows into
        /// note and category objects or bytes. Static initializers run in textual order, so this is
        /// still null while the singleton's constructor runs; the constructor does not use it.
        /// </summary>
        private static readonly ObritiaDatabaseAdapter DbAdapter = ObritiaDatabaseAdapter.Create(DataAdapterType.JsonAdapter);
        private ObritiaNoteSyncController() {
            // ToString is not overridden in this class, so the log line carries the type name.
            StringBuilder logStr = new StringBuilder("Init Singleton: ");
            logStr.Append(ToString());
            ObritiaDebug.WriteLog(logStr);
        }
        public static ObritiaNoteSyncController Instance {
            get {
                return ObritiaNoteSyncController.Singleton;
            }
        }
        #endregion

        #region Event
        /// <summary>
        /// Raised during a sync for local changes driven by server data: categories added or
        /// removed, notes downloaded, and notes removed. OnNotesSyncInProgressEvent swallows
        /// exceptions thrown by handlers.
        /// </summary>
        public event EventHandler<SyncInProgressEventArgs> NotesSyncInProgressEvent;
        /// <summary>
        /// Raised once at the end of each sync that BeginSync started, whether the fetch failed, a
        /// step returned early after a stop, or all steps ran. The arguments carry no details.
        /// </summary>
        public event EventHandler<SyncCompletedEventArgs> NotesSyncCompletedEvent;
        #endregion    
 
        #region Properties
        /// <summary>
        /// Set by BeginSync before the first request and cleared only when that sync's completion
        /// handler ends, so overlapping syncs cannot start.
        /// </summary>
        public bool IsSyncing { get; private set; }
        private string _authToken;
        /// <summary>
        /// A null value is ignored, so once set the token can be replaced but not cleared.
        /// BeginSync refuses to start while it is null or empty.
        /// </summary>
        public string AuthToken {
            get {
                return _authToken;
            }
            set {
                if (_authToken != value && value != null) {
                    this._authToken = value;
                }
            }
        }

        #endregion

        #region Private members   
        /// <summary>
        /// Stop request read before each loop iteration and between steps. BeginSync resets it so
        /// that a stop from an earlier sync does not carry over.
        /// </summary>
        private bool _stopSynchronize;
        /// <summary>
        /// Filled by GetDefaultCategoryId and kept for the life of the singleton, across syncs.
        /// </summary>
        private NoteCategory _defaultCategory;
        #endregion

        /// <summary>
        /// Returns false without starting anything if a sync is running or the token is null or
        /// empty.
        /// Otherwise it fetches all category and note metadata, then runs categories, notes and
        /// attachments in that order, each as the callback of the one before.
        /// </summary>
        public bool BeginSync() {
            if (IsSyncing || string.IsNullOrEmpty(AuthToken)) {
                return false;
            }

            // Set before the request is sent, so a second BeginSync call made while the metadata
            // is still being fetched already returns false.
            IsSyncing = true;
            _stopSynchronize = false;

            // The current time as a file time fills the URL's placeholder, so each metadata
            // request gets a distinct URL. Invariant culture keeps the number as plain digits.
            string noteAndCategoryUrl = string.Format(ObritiaUrl.ObritiaGetAllNotesMetadataCategoriesUrl, DateTime.Now.ToFileTime().ToString(CultureInfo.InvariantCulture));
            ObritiaDataRequestCommunicator communicator = new ObritiaDataRequestCommunicator(AuthToken, noteAndCategoryUrl);
            // All further work runs in this completion handler. BeginSync returns true before any
            // data arrives, and callers learn the outcome only from NotesSyncCompletedEvent.
            communicator.NetworkCommunicationCompletedEvent += (sender, e) => {
                // Passes both statuses to the handler, which returns at once for an OK response
                // with no web exception.
                NoteSyncWebExceptionHandler(e.StatusCode, e.WebExceptionStatus);
                SyncCompletedEventArgs syncCompletedArgs = new SyncCompletedEventArgs();
                // A failed request ends the sync here with no local change. IsSyncing is cleared
                // before completion is raised, so a completion handler can start the next sync.
                if (!e.Success) {
                    IsSyncing = false;
                    OnNotesSyncCompletedEvent(syncCompletedArgs);
                    return;
                }                
                // A body that does not parse into the combined metadata model ends the sync the
                // same way as a failed request.
                GetNotesMetadataCategoriesModel allNotesAndCategories = ObritiaJsonDataAdapter.ConvertDataToEntity<GetNotesMetadataCategoriesModel>(e.WebRequestData);
                if (allNotesAndCategories == null) {
                    IsSyncing = false;
                    OnNotesSyncCompletedEvent(syncCompletedArgs);
                    return;
                }
                try {
                    var cloudCategories = allNotesAndCategories.Categories;
                    // SyncCategories calls the notes step only when it reaches its end, and the
                    // notes step likewise calls SyncAttachments. Each step blocks until its
                    // requests finish, so the whole chain has run by the time SyncCategories
                    // returns.
                    SyncCategories(cloudCategories, () => {
                        SyncNotes(allNotesAndCategories.Metadata, () => {
                            SyncAttachments();
                        });
                    });
                } finally {
                    // The finally clears IsSyncing and raises completion even when a step returns
                    // early after a stop, returns on a null list, or throws; an exception still
                    // leaves the handler afterwards.
                    IsSyncing = false;
                    OnNotesSyncCompletedEvent(syncCompletedArgs);
                }
            };
            communicator.BeginCommunication();

            return true;
        }

        public void StopSync() {
            // Has no effect when no sync is running, so a stop cannot be queued ahead of the next
            // sync.
            if (!IsSyncing) {
                return;
            }

            // Steps already running see _stopSynchronize at their next check: each loop ends
            // before its next request, and each step returns before the next step. IsSyncing
            // stays set until the stopped sync completes, so no second sync starts alongside it.
            _stopSynchronize = true;
        }

        #region Helper methods
        /// <summary>
        /// The delegate is copied into a local before the null check, so a handler removed on
        /// another thread in between cannot leave a null to invoke. Exceptions from handlers are
        /// swallowed so they cannot break off a sync step.
        /// </summary>
        private void OnNotesSyncInProgressEvent(SyncInProgressEventArgs e) {
            try {
                EventHandler<SyncInProgressEventArgs> tempEvent = NotesSyncInProgressEvent;
                if (tempEvent != null) {
                    tempEvent(this, e);
                }
            } catch {
            }
        }

        /// <summary>
        /// Same pattern as the progress raiser: copy, null check, call, and swallow handler
        /// exceptions.
        /// </summary>
        private void OnNotesSyncCompletedEvent(SyncCompletedEventArgs e) {
            try {
                EventHandler<SyncCompletedEventArgs> tempEvent = NotesSyncCompletedEvent;
                if (tempEvent != null) {
                    tempEvent(this, e);
                }
            } catch {
            }
        }

        /// <summary>
        /// Parameterless continuation used to chain the categories, notes and attachments steps.
        /// </summary>
        private delegate void SyncCompletedCallback();

        private void NoteSyncWebExceptionHandler(HttpStatusCode httpStatusCode, WebExceptionStatus webExceptionStatus) {
            // Returns at once for an OK response with no web exception.
            if (httpStatusCode == HttpStatusCode.OK && webExceptionStatus == WebExceptionStatus.Success) {
                return;
            }
            switch (httpStatusCode) {
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.PaymentRequired:
                case HttpStatusCode.Forbidden:
                    break;
            }
            switch (webExceptionStatus) {
                case WebExceptionStatus.ConnectionClosed:
                    break;
            }
        }

        /// <summary>
        /// Wraps a single SubmitChanges in WaitFree and SetFree, the same pairing the sync steps
        /// use around many of their own queries and submits.
        /// </summary>
        private void SaveNote(ObritiaNoteDataContext datacontext) {
            ObritiaNoteDataContext.WaitFree();
            datacontext.SubmitChanges();
            ObritiaNoteDataContext.SetFree();
        }
        #endregion
        #region Sync categories
        /// <summary>
        /// Reconciles categories on one data context in phases: apply server changes locally
        /// (update, insert, delete), upload local creations, send local deletions, send local
        /// updates, then run the callback. A null list returns at once without calling the
        /// callback, so notes and attachments are skipped for that sync.
        /// </summary>
        private void SyncCategories(IEnumerable<GetCategoryModel> cloudCategories, SyncCompletedCallback syncCallback = null) {
            if (cloudCategories == null) {
                return;
            }
            List<GetCategoryModel> cloudNewCategories = new List<GetCategoryModel>();
            List<GetCategoryModel> cloudModifiedCategories = new List<GetCategoryModel>();
            var cloudCategoriesList = cloudCategories.ToList();
            using (ObritiaNoteDataContext datacontext = new ObritiaNoteDataContext(ObritiaNoteDataContext.ConnectionString)) {
                ObritiaNoteDataContext.WaitFree();
                // Keys local rows by Id for the version check. ToDictionary throws if two local
                // rows share an Id.
                var localCategoriesDic = datacontext.NoteCategories.ToDictionary(c => c.Id);
                ObritiaNoteDataContext.SetFree();
                // Example: local A v1 and B v2, server A v1, B v3 and C v1. A is left alone, B
                // goes to the modified list and C to the new list. Versions are only checked for
                // inequality, so an older server version also counts as modified.
                foreach (var category in cloudCategoriesList) {
                    if (localCategoriesDic.ContainsKey(category.Id)) {
                        if (category.Version != localCategoriesDic[category.Id].Version) {
                            cloudModifiedCategories.Add(category);
                        }
                    } else {
                        cloudNewCategories.Add(category);
                    }
                }

                ObritiaNoteDataContext.WaitFree();
                // Only in-step rows (None) are candidates for removal, so a local row with pending
                // changes survives even when the server no longer lists it.
                var localCategories = datacontext.NoteCategories.Where(c => c.SyncOperation == (int)SyncOperationTypes.None).ToList();
                ObritiaNoteDataContext.SetFree();
                // After this loop, localCategories holds only unchanged local categories
                // (SyncOperation None) that the server no longer lists. Those are deleted locally
                // below. Categories with pending local changes are never removed here.
                foreach (var cloudNewCategory in cloudCategories) {
                    foreach (var localCategory in localCategories) {
                        if (cloudNewCategory.Id == localCategory.Id) {
                            // Removing inside the inner foreach works only because break leaves
                            // that loop at once. Going on over the changed list would throw.
                            localCategories.Remove(localCategory);
                            break;
                        }
                    }
                }
                //put modified
                foreach (var modifiedCategory in cloudModifiedCategories) {
                    // The row exists because its Id was found in the dictionary built above, and
                    // it is overwritten from the server model.
                    var localCategory = datacontext.NoteCategories.SingleOrDefault(c => c.Id == modifiedCategory.Id);
                    localCategory.UpdateFromGetNoteCategoryModel(modifiedCategory);                   
                }

                //create new
                foreach (var cloudNewCategory in cloudNewCategories) {
                    // The insert and its progress event come before SubmitChanges, so a handler
                    // sees items that are not yet saved.
                    datacontext.NoteCategories.InsertOnSubmit(NetworkModelsExtensions.ToNoteCategory(cloudNewCategory));

                    OnNotesSyncInProgressEvent(new SyncInProgressEventArgs { 
                        Item = DbAdapter.ParseDataToNoteCategory(cloudNewCategory),
                        ItemType = SyncItemType.Category,
                        OperationType = SyncOperationTypes.Create
                    });
                }
                //delete the category source
                foreach (var localCategory in localCategories) {
                    // Removes each in-step category the server no longer lists. The progress event
                    // passes the local row itself.
                    datacontext.DeleteCategory(localCategory);

                    OnNotesSyncInProgressEvent(new SyncInProgressEventArgs {
                        Item = localCategory,
                        ItemType = SyncItemType.Category,
                        OperationType = SyncOperationTypes.Delete
                    });
                }
                ObritiaNoteDataContext.WaitFree();
                // One submit commits all server-driven updates, inserts and deletions together,
                // before anything is uploaded.
                datacontext.SubmitChanges();
                ObritiaNoteDataContext.SetFree();
                // Stopping here keeps the server's changes and leaves every local Create, Delete
                // and Update mark for the next sync.
                if (_stopSynchronize) {
                    return;
                }

                ObritiaNoteDataContext.WaitFree();
                // Read after the submit. The Queue constructor enumerates the query at once, so
                // the query runs between WaitFree and SetFree.
                var localNewCategoriesSet = new Queue<NoteCategory>(datacontext.NoteCategories.Where(n => n.SyncOperation == (int)SyncOperationTypes.Create));
                ObritiaNoteDataContext.SetFree();

                #region Upload created category
                // Creation is chained through the completion handler: each success dequeues and
                // sends the next category. This thread waits for the chain to end, because the
                // handler uses this data context, which the steps below use and then dispose. A
                // failed upload ends the chain, and the remaining categories stay marked Create until
                // the next sync.
                if (localNewCategoriesSet.Count > 0) {
                    var creationDone = new ManualResetEvent(false);
                    NoteCategory localNewCategory = localNewCategoriesSet.Dequeue();
                    var networkHelper = new ObritiaDataUploadCommunicator(AuthToken, ObritiaUrl.ObritiaCreateNoteCategoryUrl) {
                        Data = localNewCategory.ToCreateCategoryModelBytes()
                    };
                    // The handler runs once per uploaded category and is re-armed by restarting
                    // the same communicator with new data.
                    networkHelper.NetworkCommunicationCompletedEvent += (sender, e) => {   
                        if (e.Success) {
                            GetCategoryModel uploadedCategoryModel = ObritiaJsonDataAdapter.ConvertDataToEntity<GetCategoryModel>(e.WebRequestData);
                            // The server returns the category under its own Id. Notes pointing at
                            // the local Id are moved to the server Id, the server copy is inserted
                            // and the local row deleted, all in one submit. Example: local row
                            // tmp1 comes back as c42, and each note with CategoryId tmp1 gets c42.
                            localNewCategory.SyncOperation = (int)SyncOperationTypes.None;

                            ObritiaNoteDataContext.WaitFree();
                            var notes = datacontext.NoteItems.Where(n => n.CategoryId == localNewCategory.Id);
                            ObritiaNoteDataContext.SetFree();
                            foreach (var n in notes) {
                                n.CategoryId = uploadedCategoryModel.Id;
                            }
                            datacontext.NoteCategories.InsertOnSubmit(uploadedCategoryModel.ToNoteCategory());
                            datacontext.NoteCategories.DeleteOnSubmit(localNewCategory);
                            ObritiaNoteDataContext.WaitFree();
                            datacontext.SubmitChanges();
                            ObritiaNoteDataContext.SetFree();

                            // On success, with more categories queued and no stop, the next
                            // category's bytes go on the same communicator and the handler returns
                            // without Set, so the waiting thread stays blocked until the chain
                            // ends.
                            if (!_stopSynchronize && localNewCategoriesSet.Count > 0) {
                                localNewCategory = localNewCategoriesSet.Dequeue();
                                networkHelper.Data = DbAdapter.ExtractNoteCategoryToBytes(localNewCategory);
                                networkHelper.BeginCommunication();
                                return;
                            }
                        }
                        // Reached after the last success, after a stop, or after any failure,
                        // releasing the WaitOne below.
                        creationDone.Set();
                    };
                    networkHelper.BeginCommunication();
                    creationDone.WaitOne();
                }
                #endregion

                // One auto-reset event serves both loops below. Each iteration sends a request,
                // then WaitOne blocks until that request's handler calls Set, and the event resets
                // itself for the next iteration.
                var autoEvent = new AutoResetEvent(false);

                if (_stopSynchronize) {
                    return;
                }

                #region Delete category
                ObritiaNoteDataContext.WaitFree();
                // Rows marked Delete locally. Each one is sent to the server and is removed
                // locally only after the server reports success.
                localCategories = datacontext.NoteCategories.Where(c => c.SyncOperation == (int)SyncOperationTypes.Delete).ToList();
                ObritiaNoteDataContext.SetFree();
                if (localCategories.Count > 0) {
                    var deleteCategories = new Queue<NoteCategory>(localCategories);
                    while (deleteCategories.Count > 0 && !_stopSynchronize) {

                        var deleteCategory = deleteCategories.Dequeue();

                        // Example: a category with Version 5 sends If-Match "version:5", which
                        // makes the DELETE conditional on the version last synced.
                        var networkHelper = new ObritiaDataRequestCommunicator(
                            AuthToken,
                            string.Format(ObritiaUrl.ObritiaDeleteNoteCategoryUrl, deleteCategory.Id)) {
                            Headers = { ["If-Match"] = string.Format("\"version:{0}\"", deleteCategory.Version) },
                            Method = "DELETE"
                        };

                        networkHelper.NetworkCommunicationCompletedEvent += (sender, e) =>
                        {
                                if (e.Success) {
                                    datacontext.DeleteCategory(deleteCategory);
                                    ObritiaNoteDataContext.WaitFree();
                                    datacontext.SubmitChanges();
                                    ObritiaNoteDataContext.SetFree();
                                }
                                // Set runs on failure too, so the loop moves on to the next
                                // category. A failed item keeps SyncOperation Delete and is picked up
                                // again on the next sync.
                                autoEvent.Set();
                        };

                        networkHelper.BeginCommunication();
                        autoEvent.WaitOne();
                    }
                }
                #endregion

                if (_stopSynchronize) {
                    return;
                }

                #region Modify category
                ObritiaNoteDataContext.WaitFree();
                // Rows edited locally. Each is uploaded with its version in If-Match and, on
                // success, takes the server's fields.
                localCategories = datacontext.NoteCategories.Where(c => c.SyncOperation == (int)SyncOperationTypes.Update).ToList();
                ObritiaNoteDataContext.SetFree();
                if (localCategories.Count > 0) {
                    var modifiedCategories = new Queue<NoteCategory>(localCategories);
                    while (modifiedCategories.Count > 0 && !_stopSynchronize) {

                        var modifiedCategory = modifiedCategories.Dequeue();

                        var networkHelper = new ObritiaDataUploadCommunicator(
                            AuthToken,
                            string.Format(ObritiaUrl.ObritiaUpdateNoteCategoryUrl, modifiedCategory.Id));                                
                        
                        networkHelper.Headers["If-Match"] = string.Format("\"version:{0}\"", modifiedCategory.Version);
                        // The body uses the same create-model bytes as a new category upload.
                        networkHelper.Data = modifiedCategory.ToCreateCategoryModelBytes();
                        networkHelper.NetworkCommunicationCompletedEvent += (sender, e) => 
                        {

                            if (e.Success) {
                                    // Every field except Id is copied back from the server
                                    // response, including the new Version that the next update
                                    // must send, and the row is marked None.
                                    var uploadedModifiedCategory = DbAdapter.ParseDataToNoteCategory(e.WebRequestData);
                                    modifiedCategory.AccessLevel = uploadedModifiedCategory.AccessLevel;
                                    modifiedCategory.Name = uploadedModifiedCategory.Name;
                                    modifiedCategory.ParentId = uploadedModifiedCategory.ParentId;
                                    modifiedCategory.SyncOperation = (int)SyncOperationTypes.None;
                                    modifiedCategory.Type = uploadedModifiedCategory.Type;
                                    modifiedCategory.UserId = uploadedModifiedCategory.UserId;
                                    modifiedCategory.Version = uploadedModifiedCategory.Version;
                                    ObritiaNoteDataContext.WaitFree();
                                    datacontext.SubmitChanges();
                                    ObritiaNoteDataContext.SetFree();
                                }
                                autoEvent.Set();
                            };
                        networkHelper.BeginCommunication();
                        autoEvent.WaitOne();
                    }
                }
                #endregion

                // The callback runs inside this using block, so this data context stays open until
                // the notes and attachments steps have returned. Early returns above skip it.
                if (syncCallback != null)
                    syncCallback();
            }
        }
        #endregion
        #region Sync notes 
        /// <summary>
        /// Reconciles notes on its own data context. It downloads each new or changed server note,
        /// removes in-step local notes the server no longer lists, uploads local creations, and
        /// pushes local updates and deletions. Then it runs the callback. A null list, or a stop
        /// seen between phases, returns without calling the callback.
        /// </summary>
        private void SyncNotes(IEnumerable<GetNoteMetadataModel> cloudNotes, SyncCompletedCallback syncCallback = null) {
            if (cloudNotes == null) {
                return;
            }
            var cloudNewNotes = new List<GetNoteMetadataModel>();
            var cloudModifiedNotes = new List<GetNoteMetadataModel>();
            var cloudNotesList = cloudNotes.ToList();
            using (ObritiaNoteDataContext datacontext = new ObritiaNoteDataContext(ObritiaNoteDataContext.ConnectionString)) {
                ObritiaNoteDataContext.WaitFree();
                // Same Id and version comparison as for categories: unknown Ids go to
                // cloudNewNotes, and known Ids with a different version go to cloudModifiedNotes.
                var localNotesDic = datacontext.NoteItems.ToDictionary(note => note.Id);
                ObritiaNoteDataContext.SetFree();
                foreach (var note in cloudNotesList) {
                    if (localNotesDic.ContainsKey(note.Id)) {
                        if (localNotesDic[note.Id].Version != note.Version) {
                            cloudModifiedNotes.Add(note);
                        }
                    } else {
                        cloudNewNotes.Add(note);
                    }
                }
                ObritiaNoteDataContext.WaitFree();
                var localNotes = datacontext.NoteItems.Where(n => n.SyncOperation == (int)SyncOperationTypes.None).ToList();
                ObritiaNoteDataContext.SetFree();
                // As with categories, this leaves only in-step local notes that the server list
                // lacks, and the delete phase below removes them.
                foreach (var cloudNewNote in cloudNotes) {
                    foreach (var localNote in localNotes) {
                        if (cloudNewNote.Id == localNote.Id) {
                            // break right after Remove keeps the inner foreach from going on over
                            // the changed list.
                            localNotes.Remove(localNote);
                            break;
                        }
                    }
                }
                var autoEvent = new AutoResetEvent(false);

                #region download new cloud notes
                // New and changed notes are downloaded the same way. cloudModifiedNotes itself is
                // left intact, so the progress event can still tell Update from Create.
                cloudNewNotes.AddRange(cloudModifiedNotes);
                var cloudNewNotesWaitForDownloading = new Queue<GetNoteMetadataModel>(cloudNewNotes);
                while (cloudNewNotesWaitForDownloading.Count > 0 && !_stopSynchronize) {
                    var curNote = cloudNewNotesWaitForDownloading.Dequeue();
                    // Fetches the full note by Id. The time value fills the URL's second
                    // placeholder, as in BeginSync.
                    var networkHelper = new ObritiaDataRequestCommunicator(AuthToken, string.Format(ObritiaUrl.ObritiaGetNoteUrl, curNote.Id, DateTime.Now.ToFileTime().ToString()));
                    networkHelper.NetworkCommunicationCompletedEvent += (sender, e) =>
                        {
                            if (e.Success) {
                                GetNoteModel noteModel = ObritiaJsonDataAdapter.ConvertDataToEntity<GetNoteModel>(e.WebRequestData);
                                // A note the server reports as deleted is stored under the default
                                // category, which GetDefaultCategoryId finds or creates.
                                if (noteModel.Deleted) {
                                    noteModel.CategoryId = GetDefaultCategoryId();
                                }
                                // Three outcomes: an existing local note is refreshed from the
                                // server, a new note is added under its category, or a new note
                                // whose category is not found locally is not stored and so shows
                                // up as new again next sync. The progress event is raised in every
                                // success case.
                                NoteItem localNote = datacontext.NoteItems.SingleOrDefault(n => n.Id == noteModel.Id);
                                NoteCategory noteCategory = datacontext.NoteCategories.SingleOrDefault(ct => ct.Id == noteModel.CategoryId);
                                if (localNote != null) {
                                    if (localNote.SyncOperation == (int)SyncOperationTypes.Update) {
                                        // A locally edited note (SyncOperation Update) whose stored
                                        // ContentChecksum differs from the hash of the server's
                                        // content is in conflict. The local version is kept as a
                                        // new note with a prefixed title and SyncOperation Create, so
                                        // the Create Note step below uploads it. The original row
                                        // is then overwritten with the server copy.
                                        if (localNote.ContentChecksum != noteModel.Content.GetHashCode().ToString()) {
                                            // The conflict copy is built from the local note
                                            // through a create model and saved at once, before the
                                            // original row is overwritten below.
                                            CreateNoteModel copyNoteModel = localNote.ToCreateNoteModel();
                                            NoteItem copyNote = copyNoteModel.ToNoteItem();
                                            copyNote.Title = string.Concat("副本 ", copyNoteModel.Title);
                                            copyNote.SyncOperation = (int)SyncOperationTypes.Create;
                                            datacontext.NoteItems.InsertOnSubmit(copyNote);
                                            datacontext.SubmitChanges();
                                        }
                                    }
                                    ObritiaNoteDatabaseUtilities.DeleteContentsEx(datacontext, localNote);
                                    ObritiaNoteDatabaseUtilities.DeleteAttachmentsEx(datacontext, localNote);
                                    localNote.UpdateFromGetNoteModel(noteModel, AuthToken);
                                } else if (noteCategory != null) {
                                    NoteItem newNote = noteModel.ToNoteItem(AuthToken);
                                    noteCategory.NoteItems.Add(newNote);
                                }
                                // One submit per note saves the refresh or insert, and the
                                // progress event follows the save.
                                ObritiaNoteDataContext.WaitFree();
                                datacontext.SubmitChanges();
                                ObritiaNoteDataContext.SetFree();

                                OnNotesSyncInProgressEvent(new SyncInProgressEventArgs
                                {
                                    Item = DbAdapter.ParseDataToNoteItem(noteModel),
                                    ItemType = SyncItemType.Note,
                                    OperationType = cloudModifiedNotes.Contains(curNote) ? SyncOperationTypes.Update : SyncOperationTypes.Create
                                });
                            }
                            // Set runs whether or not the download succeeded. A failed note keeps
                            // its old local version, or stays missing, so it is picked up again
                            // next sync.
                            autoEvent.Set();
                        };
                    networkHelper.BeginCommunication();
                    autoEvent.WaitOne();
                }
                #endregion

                if (_stopSynchronize) {
                    return;
                }

                #region Delete local notes
                // Each in-step local note the server no longer lists is removed together with its
                // content and attachment rows. The progress event carries the local row.
                foreach (var localNote in localNotes) {                    
                    var noteContents = datacontext.NoteContents.Where(nc => nc.NoteId == localNote.Id);
                    foreach (var noteContent in noteContents) {
                        datacontext.NoteContents.DeleteOnSubmit(noteContent);
                    }
                    var noteAttachments = datacontext.NoteAttachments.Where(na => na.NoteId == localNote.Id);
                    foreach (var noteAttachment in noteAttachments) {
                        datacontext.NoteAttachments.DeleteOnSubmit(noteAttachment);
                    }
                    datacontext.NoteItems.DeleteOnSubmit(localNote);

                    OnNotesSyncInProgressEvent(new SyncInProgressEventArgs
                    {
                        Item = localNote,
                        ItemType = SyncItemType.Note,
                        OperationType = SyncOperationTypes.Delete
                    });
                }
                // A single submit commits every removal in this phase.
                ObritiaNoteDataContext.WaitFree();
                datacontext.SubmitChanges();
                ObritiaNoteDataContext.SetFree();
                #endregion
                if (_stopSynchronize) {
                    return;
                }

    #region Create Note
                ObritiaNoteDataContext.WaitFree();
                // This includes conflict copies made during the download phase, so they are
                // uploaded in this same sync.
                localNotes = datacontext.NoteItems.Where(n => n.SyncOperation == (int)SyncOperationTypes.Create).ToList();
                ObritiaNoteDataContext.SetFree();
                if (localNotes.Count > 0) {
                    var localNewNotes = new Queue<NoteItem>(localNotes);
                    while (localNewNotes.Count > 0 && !_stopSynchronize) {
                        var curNewNote = localNewNotes.Dequeue();
                        var networkHelper = new ObritiaDataUploadCommunicator(AuthToken, ObritiaUrl.ObritiaCreateNoteUrl) {
                            Data = curNewNote.ToCreateNoteModelBytes(),
                        };

                        // For an encrypted note the header carries the stored password as it is,
                        // while the update phase below Base64-encodes it.
                        if (curNewNote.Encrypted) {
                            var xUpdateControl = string.Format("password={0}", curNewNote.Password);
                            networkHelper.Headers["X-Update-Control"] = xUpdateControl;
                        }
                        networkHelper.NetworkCommunicationCompletedEvent += (sender, e) =>
                            {
                                if (e.Success) {
                                    // The server returns the note under a new Id. The server copy
                                    // is added to its category, attachment rows are moved from the
                                    // local Id to the new Id, and then the local note is deleted,
                                    // with a submit after each step.
                                    GetNoteModel createSuccessModel = ObritiaJsonDataAdapter.ConvertDataToEntity<GetNoteModel>(e.WebRequestData);
                                    string preNoteId = curNewNote.Id;
                                    string newNoteId = createSuccessModel.Id;
                                    curNewNote.SyncOperation = (int)SyncOperationTypes.None;
                                    NoteCategory noteCategory = datacontext.NoteCategories.SingleOrDefault(c => c.Id == createSuccessModel.CategoryId);
                                    if (noteCategory != null) {
                                        noteCategory.NoteItems.Add(createSuccessModel.ToNoteItem(AuthToken));
                                    }
                                    datacontext.SubmitChanges();
                                    // This Where is deferred, so the query runs each time it is
                                    // enumerated: once in the loop below and again when the upload
                                    // queue is built.
                                    var noteAttachments = datacontext.NoteAttachments.Where(na => na.NoteId == preNoteId);
                                    foreach (var noteAttachment in noteAttachments) {
                                        noteAttachment.NoteId = newNoteId;
                                    }
                                    datacontext.SubmitChanges();
                                    datacontext.DeleteNote(curNewNote);
                                    datacontext.SubmitChanges();

                                    // Attachments are uploaded one at a time from inside this
                                    // handler with their own wait handle. The outer autoEvent is
                                    // set only after this loop ends, so the next note waits for
                                    // them.
                                    var attachmentsWaitForUploading = new Queue<NoteAttachment>(noteAttachments);
                                    var uploadWaitEvent = new AutoResetEvent(false);
                                    while (attachmentsWaitForUploading.Count > 0 && !_stopSynchronize) {
                                        var curAttachment = attachmentsWaitForUploading.Dequeue();
                                        var attachmentHelper = new ObritiaDataUploadCommunicator(AuthToken, ObritiaUrl.ObritiaCreateNoteAttachmentUrl) {
                                            UploadMode = ObritiaDataUploadMode.AttachmentUploadMode,
                                            Data = curAttachment.ToCreateNoteAttachmentModelBytes()
                                        };
                                        attachmentHelper.NetworkCommunicationCompletedEvent += (uploadSender, uploadEventArgs) => {
                                            if (uploadEventArgs.Success) {
                                                // The server copy is added to the note whose Id the
                                                // server reports, and the local row is removed from
                                                // the old note if that note is still present.
                                                curAttachment.SyncOperation = (int)SyncOperationTypes.None;
                                                GetNoteAttachmentModel attachmentModel = ObritiaJsonDataAdapter.ConvertDataToEntity<GetNoteAttachmentModel>(uploadEventArgs.WebRequestData);
                                                NoteAttachment attachItem = attachmentModel.ToNoteAttachment(AuthToken);
                                                ObritiaNoteDataContext.WaitFree();
                                                NoteItem newNote = datacontext.NoteItems.SingleOrDefault(an => an.Id == attachItem.NoteId);
                                                NoteItem preNote = datacontext.NoteItems.SingleOrDefault(an => an.Id == preNoteId);
                                                ObritiaNoteDataContext.SetFree();
                                                if (newNote != null) {
                                                    newNote.NoteAttachments.Add(attachItem);
                                                }
                                                if (preNote != null) {
                                                    preNote.NoteAttachments.Remove(curAttachment);
                                                }
                                                ObritiaNoteDataContext.WaitFree();
                                                datacontext.SubmitChanges();
                                                ObritiaNoteDataContext.SetFree();
                                            }
                                            uploadWaitEvent.Set();
                                        };
                                        attachmentHelper.BeginCommunication();
                                        uploadWaitEvent.WaitOne();
                                    }
                                    // Disposed here because this handle serves only this note's
                                    // uploads.
                                    uploadWaitEvent.Dispose();
                                }
                                // Set after success or failure, releasing the wait so the next
                                // local note can go.
                                autoEvent.Set();
                            };

                        networkHelper.BeginCommunication();
                        autoEvent.WaitOne();
                    }
                }
    #endregion
                if (_stopSynchronize) {
                    return;
                }
                
                #region Update Note 
                ObritiaNoteDataContext.WaitFree();
                // Both locally deleted (Delete) and locally modified (Update) notes are pushed
                // through the update endpoint.
                localNotes = datacontext.NoteItems.Where(n => n.SyncOperation == (int)SyncOperationTypes.Delete || n.SyncOperation == (int)SyncOperationTypes.Update).ToList();
                ObritiaNoteDataContext.SetFree();
                if (localNotes.Count > 0) {

                    var localModifiedNotes = new Queue<NoteItem>(localNotes);
                    while (localModifiedNotes.Count > 0 && !_stopSynchronize) {
                        var curModifiedNote = localModifiedNotes.Dequeue();
                        // If-Match carries the version last synced, formatted as for categories.
                        var networkHelper = new ObritiaDataUploadCommunicator(
                            AuthToken, 
                            string.Format(ObritiaUrl.ObritiaUpdateNoteUrl, curModifiedNote.Id)) {
                                Headers = {
                                    ["If-Match"] = string.Format("\"version:{0}\"", curModifiedNote.Version)
                                }
                            };

                        // The password header is sent only for live, encrypted notes that are not
                        // marked Delete and have a password. Only the header carries the Base64 value;
                        // the stored password stays as typed, so a retried update encodes it once.
                        if (!curModifiedNote.Deleted && curModifiedNote.SyncOperation != (int)SyncOperationTypes.Delete && curModifiedNote.Encrypted && !string.IsNullOrEmpty(curModifiedNote.Password)) {
                            var xUpdateControl = string.Format("password={0}", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(curModifiedNote.Password)));
                            networkHelper.Headers["X-Update-Control"] = xUpdateControl;
                        }

                        // Notes marked Delete are not sent as DELETE. They go through the same update
                        // request with the content left out.
                        if (curModifiedNote.SyncOperation == (int)SyncOperationTypes.Delete) {
                            networkHelper.Headers["X-Update-Control"] = "skip-content";
                        }
                        // The body is the whole note serialized as a get-note model, for deletions
                        // as well as edits.
                        networkHelper.Data = curModifiedNote.ToGetNoteModelBytes();
                        networkHelper.NetworkCommunicationCompletedEvent += (sender, e) => {

                            if (e.Success) {
                                // On success the local row matched by the returned Id is cleared
                                // of contents and attachments and refreshed from the server model.
                                // If no row has that Id, nothing is saved.
                                GetNoteModel updatedNoteModel = ObritiaJsonDataAdapter.ConvertDataToEntity<GetNoteModel>(e.WebRequestData);
                                NoteItem localNote = datacontext.NoteItems.SingleOrDefault(n => n.Id == updatedNoteModel.Id);
                                if (localNote != null) {
                                    ObritiaNoteDatabaseUtilities.DeleteContentsEx(datacontext, localNote);
                                    ObritiaNoteDatabaseUtilities.DeleteAttachmentsEx(datacontext, localNote);
                                    localNote.UpdateFromGetNoteModel(updatedNoteModel, AuthToken);
                                    ObritiaNoteDataContext.WaitFree();
                                    datacontext.SubmitChanges();
                                    ObritiaNoteDataContext.SetFree();
                                }
                            }
                            // Set on failure too. A failed note keeps its Delete or Update mark
                            // and is sent again next sync.
                            autoEvent.Set();
                        };
                        networkHelper.BeginCommunication();
                        autoEvent.WaitOne();
                    }
                }                
                #endregion
            }

            // Reached when the using block ends normally, including when the update loop ended on
            // a stop. In that case the attachments step sees the flag and returns at once.
            if (syncCallback != null) {
                syncCallback();
            }
        }
     #endregion

        /// <summary>
        /// Uploads locally added attachments (Create), then sends deletions (Delete), one request
        /// at a time.
        /// </summary>
        private void SyncAttachments(string noteId = "", SyncCompletedCallback completedCallback = null) {
            using (ObritiaNoteDataContext datacontext = new ObritiaNoteDataContext(ObritiaNoteDataContext.ConnectionString)) {
                Queue<NoteAttachment> localNewAttachments;
                Queue<NoteAttachment> localDeleteAttachments;

                // Empty noteId, the default used by BeginSync, selects rows of every note. Any
                // other value limits both queues to that note.
                if (noteId.Length != 0) {
                    ObritiaNoteDataContext.WaitFree();
                    // The Queue constructors enumerate the queries immediately, so both lists are
                    // read between WaitFree and SetFree and later changes do not affect them.
                    localNewAttachments = new Queue<NoteAttachment>(datacontext.NoteAttachments.Where(a => a.NoteId == noteId && a.SyncOperation == (int)SyncOperationTypes.Create));
                    localDeleteAttachments = new Queue<NoteAttachment>(datacontext.NoteAttachments.Where(ldna => ldna.NoteId == noteId && ldna.SyncOperation == (int)SyncOperationTypes.Delete));
                    ObritiaNoteDataContext.SetFree();
                } else {
                    ObritiaNoteDataContext.WaitFree();
                    localNewAttachments = new Queue<NoteAttachment>(datacontext.NoteAttachments.Where(a => a.SyncOperation == (int)SyncOperationTypes.Create));
                    localDeleteAttachments = new Queue<NoteAttachment>(datacontext.NoteAttachments.Where(ldna => ldna.SyncOperation == (int)SyncOperationTypes.Delete));
                    ObritiaNoteDataContext.SetFree();
                }

                // A stop returns before any request is sent, without calling completedCallback.
                if (_stopSynchronize) {
                    return;
                }

                // One auto-reset event paces both loops. Each request is sent, then WaitOne blocks
                // until its handler calls Set.
                var autoEvent = new AutoResetEvent(false);
                while (localNewAttachments.Count > 0 && !_stopSynchronize) {
                    var curAttachment = localNewAttachments.Dequeue();
                    var networkHelper = new ObritiaDataUploadCommunicator(AuthToken, ObritiaUrl.ObritiaCreateNoteAttachmentUrl) {
                        UploadMode = ObritiaDataUploadMode.AttachmentUploadMode,
                        Data = curAttachment.ToCreateNoteAttachmentModelBytes()
                    };
                    networkHelper.NetworkCommunicationCompletedEvent += (uploadSender, uploadEventArgs) => 
                        {
                            if (uploadEventArgs.Success) {
                                // The response describes the attachment under its server Id. It is
                                // turned into a local row for the note the server names.
                                GetNoteAttachmentModel createSuccessModel = ObritiaJsonDataAdapter.ConvertDataToEntity<GetNoteAttachmentModel>(uploadEventArgs.WebRequestData);
                                curAttachment.SyncOperation = (int)SyncOperationTypes.None;

                                var attachItem = NetworkModelsExtensions.ToNoteAttachment(createSuccessModel, AuthToken);
                                NoteItem note = datacontext.NoteItems.SingleOrDefault(n => n.Id == attachItem.NoteId);
                                // The local attachment row is replaced by the server copy only
                                // when its note is found. Otherwise the local row stays, with
                                // SyncOperation now None.
                                if (note != null) {
                                    note.NoteAttachments.Add(attachItem);
                                    datacontext.NoteAttachments.DeleteOnSubmit(curAttachment);
                                }

                                ObritiaNoteDataContext.WaitFree();
                                datacontext.SubmitChanges();
                                ObritiaNoteDataContext.SetFree();
                            }

                            // Set whatever the outcome, so a failed upload keeps its Create mark
                            // for the next sync.
                            autoEvent.Set();
                        };
                    networkHelper.BeginCommunication();
                    autoEvent.WaitOne();
                }

                if (_stopSynchronize) {
                    return;
                }

                #region Delete Attachments
                while (localDeleteAttachments.Count > 0 && !_stopSynchronize) {
                    var curDeleteAttach = localDeleteAttachments.Dequeue();
                    // The attachment's Id goes in the URL and its last synced version in If-Match.
                    var networkHelper = new ObritiaDataRequestCommunicator(
                        AuthToken,
                        string.Format(ObritiaUrl.ObritiaDeleteNoteAttachmentUrl, curDeleteAttach.Id)) {
                            Headers = { ["If-Match"] = string.Format("\"version:{0}\"", curDeleteAttach.Version) }
                       };
                    networkHelper.NetworkCommunicationCompletedEvent += (sender, e) => {
                        if (e.Success) {

                            // The response is read as an attachment model whose PreNoteVersion and
                            // NoteVersion give the note's version before and after the delete.
                            // Example: the local note at version 7 with PreNoteVersion 7 and
                            // NoteVersion 8 becomes version 8 and loses the attachment.
                            GetNoteAttachmentModel createSuccessModel = ObritiaJsonDataAdapter.ConvertDataToEntity<GetNoteAttachmentModel>(e.WebRequestData);
                                // The local removal is applied only if the note's version matches
                                // the version the server reports from before the delete. The note
                                // then takes the server's new version. On a mismatch the row stays
                                // marked Delete.
                                if (curDeleteAttach.NoteItem.Version == createSuccessModel.PreNoteVersion) {
                                    NoteItem note = curDeleteAttach.NoteItem;
                                    note.Version = createSuccessModel.NoteVersion;
                                    note.NoteAttachments.Remove(curDeleteAttach);

                                    ObritiaNoteDataContext.WaitFree();
                                    datacontext.SubmitChanges();
                                    ObritiaNoteDataContext.SetFree();
                                }
                            }
                            // Set whatever the outcome. A failed or mismatched delete stays marked
                            // Delete for the next sync.
                            autoEvent.Set();
                        };

                    networkHelper.BeginCommunication();
                    autoEvent.WaitOne();
                }
                #endregion
            }

            // Runs only when the using block ends normally. BeginSync passes no callback.
            if (completedCallback != null) {
                completedCallback();
            }
        } 	

		/// <summary>
		/// Returns the Id of the default category and looks it up only once per singleton. It first
		/// looks for a row with Type default and AccessLevel private, and if none exists it inserts
		/// and saves a new row with Id defaultCategory. Later calls return the cached Id without a
		/// query. It opens its own data context, separate from the caller's.
		/// </summary>
		private string GetDefaultCategoryId() {
            if (_defaultCategory == null) {
                using (ObritiaNoteDataContext datacontext = new ObritiaNoteDataContext(ObritiaNoteDataContext.ConnectionString)) {
                    _defaultCategory = datacontext.NoteCategories.FirstOrDefault(c => c.Type == "default" && c.AccessLevel == "private");

                    if (_defaultCategory == null) {
                        _defaultCategory = new NoteCategory {
                            AccessLevel = "private",
                            Id = "defaultCategory",
                            Name = "Recycle",
                            ParentId = "",
                            SyncOperation = (int)SyncOperationTypes.None,
                            Type = "default",
                            UserId = 0,
                            Version = ""
                        };
                        // Saved at once so the row is in the database before the caller looks the
                        // category up by Id.
                        datacontext.NoteCategories.InsertOnSubmit(_defaultCategory);
                        ObritiaNoteDataContext.WaitFree();
                        datacontext.SubmitChanges();
                        ObritiaNoteDataContext.SetFree();
                    }
                }
            }
			// Only the Id is returned, and callers assign it to a note's CategoryId.
			return _defaultCategory.Id;
        } 
    }
}
