/*
 * Integration tests that drive the real sync controller against the in-process notes server and
 * then check both the server's view and the local store. Each test seeds data in one of three
 * ways: through HTTP calls made as another device, by writing local rows directly, or through the
 * note writer. It then runs one or more full syncs. Each test instance signs in under a newly
 * generated user name and puts that user's token in the shared configuration. The sync controller
 * is a singleton, so any handler attached to its events is detached in a finally block. Some tests
 * use progress events as hooks to act while a sync is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obritia.Common;
using Obritia.Database;
using Obritia.DataViewer;
using Obritia.Models.NetworkModels;
using Obritia.Models.SyncModels;
using Obritia.Models.ViewModels;
using Obritia.Network;
using Obritia.Sync;
using Xunit;

namespace Obritia.Tests
{
    public class SyncTests : IDisposable
    {
        /// <summary>
        /// Local database wrapper for this test instance. Each check opens it with Open(), and
        /// Dispose releases it when the test ends.
        /// </summary>
        private readonly LocalStore _store = new LocalStore();
        /// <summary>
        /// SignIn with no name generates a random account name, so every test instance talks to the
        /// server as a different user.
        /// </summary>
        private readonly GetUserLoginMetadataModel _user = TestServer.SignIn();

        public SyncTests()
        {
            // Sets the token on the shared configuration singleton, so client code that reads it
            // from there acts as this test's user.
            ObritiaUserConfigs.Instance.ConfigsData.AuthToken = _user.Token;
        }

        public void Dispose()
        {
            _store.Dispose();
        }

        /// <summary>
        /// Sends a request as this test's user. Headers are passed as alternating name and value,
        /// for example "If-Match", "\"version:3\"", and a non-success reply throws
        /// InvalidOperationException from TestServer.Send.
        /// </summary>
        private T Server<T>(string method, string url, object body = null, params string[] headers)
        {
            return TestServer.Send<T>(method, url, _user.Token, body, headers);
        }

        /// <summary>
        /// Reads the note as the server currently holds it. The second format argument of the
        /// get-note URL is always 1 here.
        /// </summary>
        private GetNoteModel ServerNote(string id)
        {
            return Server<GetNoteModel>("GET", string.Format(ObritiaUrl.ObritiaGetNoteUrl, id, 1));
        }

        [Fact]
        public void DownloadsNewChangedAndRemovedServerData()
        {
            // The content is over 1200 characters and includes an image tag. The assertions below
            // expect it to be stored locally as at least two content rows, with a summary and a
            // first-image URL derived from it.
            var category = Server<GetCategoryModel>("POST", ObritiaUrl.ObritiaCreateNoteCategoryUrl, new CreateCategoryModel { Name = "work", AccessLevel = "private" });
            var html = "<p>" + new string('w', 1200) + "<img src=\"http://files.note.example/pic.png\"/></p>";
            var note = Server<GetNoteModel>("POST", ObritiaUrl.ObritiaCreateNoteUrl, new CreateNoteModel { Title = "big", CategoryId = category.Id, Content = html, Tags = new List<string> { "x", "y" } });
            // The assertions expect every local copy of this attachment's URL to end in "?auth="
            // plus the token, both in the note's FirstImageUrl and in its attachment row.
            var attachment = TestServer.UploadAttachment(_user.Token, note.Id, "photo.jpg", new byte[] { 1, 2 });
            var reported = new List<SyncInProgressEventArgs>();
            // Progress events may be raised on another thread, so the list is locked while adding.
            EventHandler<SyncInProgressEventArgs> progress = (sender, e) => { lock (reported) reported.Add(e); };
            ObritiaNoteSyncController.Instance.NotesSyncInProgressEvent += progress;
            try
            {
                TestServer.Sync(_user.Token);
            }
            finally
            {
                // Detached in finally because the controller is a singleton, and a leftover
                // handler would keep collecting events in later syncs.
                ObritiaNoteSyncController.Instance.NotesSyncInProgressEvent -= progress;
            }
            Assert.Contains(reported, e => e.ItemType == SyncItemType.Note && e.OperationType == SyncOperationTypes.Create);
            using (var db = _store.Open())
            {
                var local = db.NoteItems.Single(n => n.Id == note.Id);
                Assert.Equal(category.Id, local.CategoryId);
                Assert.True(local.NoteContents.Count() >= 2);
                // Tags are stored locally as a JSON array string rather than as separate rows.
                Assert.Equal("[\"x\",\"y\"]", local.Tags);
                Assert.StartsWith("ww", local.ContentSummary);
                Assert.Equal(attachment.Url + "?auth=" + _user.Token, local.FirstImageUrl);
                Assert.Equal(attachment.Url + "?auth=" + _user.Token, local.NoteAttachments.Single().Url);
            }

            // Second round: change the title using the note's current version in If-Match, then
            // delete its category using the version returned when the category was created.
            var current = ServerNote(note.Id);
            current.Title = "changed";
            Server<GetNoteModel>("POST", string.Format(ObritiaUrl.ObritiaUpdateNoteUrl, note.Id), current, "If-Match", "\"version:" + current.Version + "\"");
            Server<GetCategoryModel>("DELETE", string.Format(ObritiaUrl.ObritiaDeleteNoteCategoryUrl, category.Id), null, "If-Match", "\"version:" + category.Version + "\"");
            TestServer.Sync(_user.Token);
            using (var db = _store.Open())
            {
                var local = db.NoteItems.Single(n => n.Id == note.Id);
                Assert.Equal("changed", local.Title);
                // Once its category is deleted on the server, the note is expected under the local
                // category whose Type is "default", and the deleted category row is removed.
                Assert.Equal("default", local.NoteCategory.Type);
                Assert.DoesNotContain(db.NoteCategories, c => c.Id == category.Id);
            }
        }

        [Fact]
        public void UploadsLocalCategoryChanges()
        {
            // An initial sync before any local rows are written.
            TestServer.Sync(_user.Token);
            using (var db = _store.Open())
            {
                // Two categories exist only locally under temporary ids and are marked Create, so
                // the next sync uploads them.
                foreach (var id in new[] { "local1", "local2" })
                {
                    var created = LocalStore.Category(id);
                    created.SyncOperation = (int)SyncOperationTypes.Create;
                    db.WriteCategory(created);
                }
                db.SubmitChanges();
            }
            TestServer.Sync(_user.Token);
            var onServer = Server<GetNotesMetadataCategoriesModel>("GET", string.Format(ObritiaUrl.ObritiaGetAllNotesMetadataCategoriesUrl, 1)).Categories;
            // Looked up by name because the server assigns its own id to each uploaded category.
            var uploaded = onServer.Single(c => c.Name == "clocal1");
            Assert.Contains(onServer, c => c.Name == "clocal2");
            using (var db = _store.Open())
            {
                // After the upload no local row keeps a temporary "local" id, and the rows now use
                // the server's ids, which the lookup below depends on.
                Assert.DoesNotContain(db.NoteCategories, c => c.Id.StartsWith("local"));
                var local = db.NoteCategories.Single(c => c.Id == uploaded.Id);
                // Renaming locally only reaches the server because SyncOperation is also set to
                // Update. The Delete step below works the same way.
                local.Name = "renamed";
                local.SyncOperation = (int)SyncOperationTypes.Update;
                db.SubmitChanges();
            }
            TestServer.Sync(_user.Token);
            onServer = Server<GetNotesMetadataCategoriesModel>("GET", string.Format(ObritiaUrl.ObritiaGetAllNotesMetadataCategoriesUrl, 1)).Categories;
            Assert.Equal("renamed", onServer.Single(c => c.Id == uploaded.Id).Name);
            using (var db = _store.Open())
            {
                db.NoteCategories.Single(c => c.Id == uploaded.Id).SyncOperation = (int)SyncOperationTypes.Delete;
                db.SubmitChanges();
            }
            TestServer.Sync(_user.Token);
            onServer = Server<GetNotesMetadataCategoriesModel>("GET", string.Format(ObritiaUrl.ObritiaGetAllNotesMetadataCategoriesUrl, 1)).Categories;
            Assert.DoesNotContain(onServer, c => c.Id == uploaded.Id);
            using (var db = _store.Open())
            {
                // A Delete that succeeded on the server also removes the local row, rather than
                // leaving it flagged.
                Assert.DoesNotContain(db.NoteCategories, c => c.Id == uploaded.Id);
            }
        }

        [Fact]
        public void UploadsEditedAndRemovedNotes()
        {
            var edited = Server<GetNoteModel>("POST", ObritiaUrl.ObritiaCreateNoteUrl, new CreateNoteModel { Title = "e", Content = "old" });
            var removed = Server<GetNoteModel>("POST", ObritiaUrl.ObritiaCreateNoteUrl, new CreateNoteModel { Title = "r", Content = "gone" });
            TestServer.Sync(_user.Token);
            // The edit goes through the note writer and the removal through the database helper,
            // instead of setting SyncOperation by hand as other tests do.
            new ObritiaNoteWriter().UpdateNote(new NoteContentViewModel { Id = edited.Id, Title = "e2", Content = "new" });
            ObritiaDbHelper.RemoveNote(removed.Id);
            TestServer.Sync(_user.Token);

            var editedOnServer = ServerNote(edited.Id);
            Assert.Equal("e2", editedOnServer.Title);
            Assert.Equal("new", editedOnServer.Content);
            var removedOnServer = ServerNote(removed.Id);
            // A removed note is expected to stay on the server flagged Deleted, with its content
            // unchanged.
            Assert.True(removedOnServer.Deleted);
            Assert.Equal("gone", removedOnServer.Content);
            using (var db = _store.Open())
            {
                var local = db.NoteItems.Single(n => n.Id == edited.Id);
                // After a successful upload, the local row takes the server's new version and its
                // SyncOperation goes back to None.
                Assert.Equal(editedOnServer.Version, local.Version);
                Assert.Equal((int)SyncOperationTypes.None, local.SyncOperation);
            }
        }

        [Fact]
        public void StaleVersionLeavesNoteEditedAndServerDeletedNoteGoesToDefaultCategory()
        {
            var category = Server<GetCategoryModel>("POST", ObritiaUrl.ObritiaCreateNoteCategoryUrl, new CreateCategoryModel { Name = "work", AccessLevel = "private" });
            var stale = Server<GetNoteModel>("POST", ObritiaUrl.ObritiaCreateNoteUrl, new CreateNoteModel { Title = "s", Content = "old" });
            var deleted = Server<GetNoteModel>("POST", ObritiaUrl.ObritiaCreateNoteUrl, new CreateNoteModel { Title = "d", CategoryId = category.Id, Content = "x" });
            TestServer.Sync(_user.Token);
            new ObritiaNoteWriter().UpdateNote(new NoteContentViewModel { Id = stale.Id, Title = "mine", Content = "local" });
            deleted.Deleted = true;
            // Marks the second note deleted on the server as another device would, using the
            // version returned when it was created.
            Server<GetNoteModel>("POST", string.Format(ObritiaUrl.ObritiaUpdateNoteUrl, deleted.Id), deleted, "If-Match", "\"version:" + deleted.Version + "\"", "X-Update-Control", "skip-content");
            // Another device edits the note after this sync has read the versions.
            EventHandler<SyncInProgressEventArgs> edit = (sender, e) =>
            {
                // Runs on every progress event and reads the latest version each time, so each of
                // its own updates passes the If-Match check.
                var current = ServerNote(stale.Id);
                current.Title = "theirs";
                Server<GetNoteModel>("POST", string.Format(ObritiaUrl.ObritiaUpdateNoteUrl, stale.Id), current, "If-Match", "\"version:" + current.Version + "\"");
            };
            ObritiaNoteSyncController.Instance.NotesSyncInProgressEvent += edit;
            try
            {
                TestServer.Sync(_user.Token);
            }
            finally
            {
                ObritiaNoteSyncController.Instance.NotesSyncInProgressEvent -= edit;
            }
            // The server keeps the other device's title. The local row keeps "mine" and stays
            // marked Update, so the local edit is neither lost nor overwritten.
            Assert.Equal("theirs", ServerNote(stale.Id).Title);
            using (var db = _store.Open())
            {
                var local = db.NoteItems.Single(n => n.Id == stale.Id);
                Assert.Equal("mine", local.Title);
                Assert.Equal((int)SyncOperationTypes.Update, local.SyncOperation);
                // A note deleted on the server while in a category is kept locally, flagged
                // Deleted, and placed in the default category with private access.
                var moved = db.NoteItems.Single(n => n.Id == deleted.Id);
                Assert.True(moved.Deleted);
                Assert.Equal("default", moved.NoteCategory.Type);
                Assert.Equal("private", moved.NoteCategory.AccessLevel);
            }
        }

        [Fact]
        public void EncryptedNoteSendsItsPassword()
        {
            TestServer.Sync(_user.Token);
            // An encrypted note edited here whose update the server refuses on every sync.
            using (var db = _store.Open())
            {
                // "gone" exists only locally, so its update is never accepted. The final assertion
                // checks that its password survives those failed syncs.
                db.WriteNote(LocalStore.Note("gone", ""));
                var gone = db.NoteItems.Single(n => n.Id == "gone");
                gone.Encrypted = true;
                gone.Password = "kept";
                gone.SyncOperation = (int)SyncOperationTypes.Update;
                db.SubmitChanges();
            }
            // A new encrypted note created through the writer, with password "pw".
            new ObritiaNoteWriter().CreateNote(new NoteContentViewModel { Title = "s", Content = "secret", Encrypted = true, Password = "pw", Tags = new List<string>() });
            TestServer.Sync(_user.Token);
            // Single() relies on the newly uploaded note being the only one the server lists for
            // this fresh user.
            var id = Server<GetNotesMetadataCategoriesModel>("GET", string.Format(ObritiaUrl.ObritiaGetAllNotesMetadataCategoriesUrl, 1)).Metadata.Single().Id;
            var url = string.Format(ObritiaUrl.ObritiaGetNoteUrl, id, 1);
            // An encrypted note's content is read by passing its password in the X-Note-Password
            // header.
            Assert.Equal("secret", Server<GetNoteModel>("GET", url, null, "X-Note-Password", "pw").Content);
            using (var db = _store.Open())
            {
                var local = db.NoteItems.Single(n => n.Id == id);
                // Changing the local password and marking Update makes the server accept "new" and
                // refuse "pw". The refusal surfaces as InvalidOperationException from the
                // non-success reply.
                local.Password = "new";
                local.SyncOperation = (int)SyncOperationTypes.Update;
                db.SubmitChanges();
            }
            TestServer.Sync(_user.Token);
            Assert.Contains("secret", Server<GetNoteModel>("GET", url, null, "X-Note-Password", "new").Content);
            Assert.Throws<InvalidOperationException>(() => Server<GetNoteModel>("GET", url, null, "X-Note-Password", "pw"));
            using (var db = _store.Open())
            {
                Assert.Equal("kept", db.NoteItems.Single(n => n.Id == "gone").Password);
            }
        }

        [Fact]
        public void UploadsLocalAttachmentAndKeepsEditConflictAsCopy()
        {
            var note = Server<GetNoteModel>("POST", ObritiaUrl.ObritiaCreateNoteUrl, new CreateNoteModel { Title = "n", Content = "server" });
            TestServer.Sync(_user.Token);
            // The file is written to isolated storage under the user's database folder, and the
            // attachment row below points at it through LocalFilePath.
            var path = "Database/" + _store.UserId + "/up.bin";
            using (var store = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
            using (var file = store.OpenFile(path, System.IO.FileMode.Create))
                file.Write(new byte[] { 9, 8, 7 }, 0, 3);
            using (var db = _store.Open())
            {
                var local = db.NoteItems.Single(n => n.Id == note.Id);
                // A temporary id with empty URL, checksum and version, marked Create, so the sync
                // uploads the file and replaces these fields.
                local.NoteAttachments.Add(new Obritia.Models.DatabaseModels.NoteAttachment
                {
                    LocalId = "l1", Id = "l1", FileName = "up.bin", Type = "file", UploadTime = "t", Url = "", Checksum = "", Version = "",
                    LocalFilePath = path, SyncOperation = (int)SyncOperationTypes.Create
                });
                db.SubmitChanges();
            }
            TestServer.Sync(_user.Token);
            var uploaded = ServerNote(note.Id).Attachments.Single();
            Assert.Equal("up.bin", uploaded.FileName);
            // 3 is the number of bytes written to the file above.
            Assert.Equal(3, uploaded.FileSize);
            using (var db = _store.Open())
            {
                // The local attachment row now carries the server's id instead of "l1".
                Assert.Equal(uploaded.Id, db.NoteItems.Single(n => n.Id == note.Id).NoteAttachments.Single().Id);
            }

            // Sets up a conflict: edit locally, then change the content on the server with its
            // current version, so the local edit is based on a stale version at the next sync.
            new Obritia.DataViewer.ObritiaNoteWriter().UpdateNote(new NoteContentViewModel { Id = note.Id, Title = "mine", Content = "local" });
            var current = ServerNote(note.Id);
            current.Content = "theirs";
            Server<GetNoteModel>("POST", string.Format(ObritiaUrl.ObritiaUpdateNoteUrl, note.Id), current, "If-Match", "\"version:" + current.Version + "\"");
            TestServer.Sync(_user.Token);
            // Reads every note's title from the server. The local edit is expected back as a
            // separate server note whose title is a prefix followed by "mine".
            var titles = Server<GetNotesMetadataCategoriesModel>("GET", string.Format(ObritiaUrl.ObritiaGetAllNotesMetadataCategoriesUrl, 1))
                .Metadata.Select(m => ServerNote(m.Id).Title).ToList();
            Assert.Contains("副本 mine", titles);
            using (var db = _store.Open())
            {
                var local = db.NoteItems.Single(n => n.Id == note.Id);
                // The original local note takes the server's content, and no local note is left
                // with a pending operation.
                Assert.Equal("theirs", string.Concat(local.NoteContents.Select(c => c.ContentNoHTML)));
                Assert.DoesNotContain(db.NoteItems, n => n.SyncOperation != (int)SyncOperationTypes.None);
            }
        }

        [Fact]
        public void SyncControlRefusesAndAlwaysCompletesOnce()
        {
            var controller = ObritiaNoteSyncController.Instance;
            // With an empty token, BeginSync refuses to start and returns false.
            controller.AuthToken = "";
            Assert.False(controller.BeginSync());

            var completed = 0;
            EventHandler<SyncCompletedEventArgs> count = (sender, e) => System.Threading.Interlocked.Increment(ref completed);
            controller.NotesSyncCompletedEvent += count;
            try
            {
                // A token the server does not know: the sync starts but fails, and TestServer.Sync
                // still returns because a completion event is raised.
                TestServer.Sync("unknown-token");
                // Leaves time for a second completion event to arrive, so the count of exactly 1
                // shows it is raised once.
                System.Threading.Thread.Sleep(300);
            }
            finally
            {
                controller.NotesSyncCompletedEvent -= count;
            }
            Assert.Equal(1, completed);
            Assert.False(controller.IsSyncing);
        }

        [Fact]
        public void StopSyncStopsBeforeTheNextStep()
        {
            Server<GetNoteModel>("POST", ObritiaUrl.ObritiaCreateNoteUrl, new CreateNoteModel { Title = "a", Content = "a" });
            Server<GetNoteModel>("POST", ObritiaUrl.ObritiaCreateNoteUrl, new CreateNoteModel { Title = "b", Content = "b" });
            TestServer.Sync(_user.Token);
            // State before the stopped sync: two notes already synced, one offline note pending
            // Create, and two new notes that exist only on the server.
            new ObritiaNoteWriter().CreateNote(new NoteContentViewModel { Title = "offline", Content = "c", Tags = new List<string>() });
            Server<GetNoteModel>("POST", ObritiaUrl.ObritiaCreateNoteUrl, new CreateNoteModel { Title = "c", Content = "c" });
            Server<GetNoteModel>("POST", ObritiaUrl.ObritiaCreateNoteUrl, new CreateNoteModel { Title = "d", Content = "d" });
            var controller = ObritiaNoteSyncController.Instance;
            var restarted = false;
            // On a progress event the handler stops the sync and tries to start another. |= keeps
            // any true result, so a single successful restart fails the test.
            EventHandler<SyncInProgressEventArgs> stop = (sender, e) => { controller.StopSync(); restarted |= controller.BeginSync(); };
            controller.NotesSyncInProgressEvent += stop;
            try
            {
                TestServer.Sync(_user.Token);
            }
            finally
            {
                controller.NotesSyncInProgressEvent -= stop;
            }
            Assert.False(restarted);
            Assert.False(controller.IsSyncing);
            using (var db = _store.Open())
            {
                // 4 is the two synced notes, the offline note and one more. Not both new server
                // notes arrived, and the offline note still pending Create shows it was never
                // uploaded.
                Assert.Equal(4, db.NoteItems.Count());
                Assert.Equal((int)SyncOperationTypes.Create, db.NoteItems.Single(n => n.Title == "offline").SyncOperation);
            }
        }
    }
}
