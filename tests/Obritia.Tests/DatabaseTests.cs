using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using Obritia.Common;
using Obritia.Database;
using Obritia.Database.DataContext;
using Obritia.Models.DatabaseModels;
using Obritia.Models.ModelExtensions;
using Obritia.Models.NetworkModels;
using Obritia.Models.SyncModels;
using Xunit;

namespace Obritia.Tests
{
    public class DatabaseTests : IDisposable
    {
        private readonly LocalStore _store = new LocalStore();

        public void Dispose()
        {
            _store.Dispose();
        }

        private void Seed(params NoteCategory[] categories)
        {
            using (var db = _store.Open())
            {
                foreach (var category in categories) db.WriteCategory(category);
                db.SubmitChanges();
            }
        }

        [Fact]
        public void WriteNoteStoresServerNoteWithChunksAndTokenLinks()
        {
            Seed(LocalStore.Category("def", "default"));
            var html = "<p><img src=\"http://files.note.example/a.png\"/>" + new string('x', 2400) + "</p>";
            var model = LocalStore.Note("n1", "unknown", html);
            model.Attachments.Add(new GetNoteAttachmentModel { Id = "a1", NoteId = "n1", FileName = "a.png", Url = "http://files.note.example/a1", Version = "1", CheckSum = "c", Type = "image", UploadTime = "t" });
            using (var db = _store.Open("secret"))
            {
                db.WriteNote(model);
                db.SubmitChanges();
            }
            using (var db = _store.Open())
            {
                var note = db.NoteItems.Single(n => n.Id == "n1");
                Assert.Equal("def", note.CategoryId);
                Assert.Equal(new[] { "n1_0", "n1_1", "n1_2" }, note.NoteContents.Select(c => c.Id).OrderBy(i => i));
                var content = string.Concat(note.NoteContents.OrderBy(c => c.Id).Select(c => c.Content));
                Assert.Contains("a.png?auth=secret\"", content);
                Assert.All(note.NoteContents, c => Assert.True(c.Content.Length <= 1000));
                Assert.Equal("http://files.note.example/a1?auth=secret", note.NoteAttachments.Single().Url);
                Assert.Same(note.NoteCategory, db.NoteCategories.Single(c => c.Id == "def"));
            }
        }

        [Fact]
        public void WriteNoteWithoutDefaultCategoryFails()
        {
            Seed(LocalStore.Category("c1"));
            using (var db = _store.Open())
            {
                var error = Assert.Throws<InvalidOperationException>(() => db.WriteNote(LocalStore.Note("n1", "missing")));
                Assert.Equal("No category", error.Message);
            }
        }

        [Fact]
        public void RemoveNoteDropsCreatedRowsAndMarksOthersDeleted()
        {
            Seed(LocalStore.Category("def", "default"));
            using (var db = _store.Open())
            {
                var offline = new CreateNoteModel { Title = "new", CategoryId = "def", Content = "body" }.ToNoteItem();
                offline.Id = "local";
                offline.SyncOperation = (int)SyncOperationTypes.Create;
                db.WriteNote(offline);
                db.WriteNote(LocalStore.Note("synced", "def"));
                db.SubmitChanges();
            }
            ObritiaDbHelper.RemoveNote("local");
            ObritiaDbHelper.RemoveNote("synced");
            ObritiaDbHelper.RemoveNote("nobody");
            using (var db = _store.Open())
            {
                Assert.DoesNotContain(db.NoteItems, n => n.Id == "local");
                Assert.DoesNotContain(db.NoteContents, c => c.NoteId == "local");
                var synced = db.NoteItems.Single(n => n.Id == "synced");
                Assert.True(synced.Deleted);
                Assert.Equal((int)SyncOperationTypes.Delete, synced.SyncOperation);
            }
        }

        [Fact]
        public void DeleteCategoryAndClearDatabaseRemoveNotesWithThem()
        {
            Seed(LocalStore.Category("def", "default"), LocalStore.Category("c2"));
            using (var db = _store.Open())
            {
                db.WriteNote(LocalStore.Note("n1", "def"));
                db.WriteNote(LocalStore.Note("n2", "c2"));
                db.SubmitChanges();
                db.DeleteCategory("c2");
            }
            using (var db = _store.Open())
            {
                Assert.Equal(new[] { "def" }, db.NoteCategories.Select(c => c.Id));
                Assert.Equal(new[] { "n1" }, db.NoteItems.Select(n => n.Id));
                Assert.All(db.NoteContents, c => Assert.Equal("n1", c.NoteId));
            }
            ObritiaNoteDataContext.ClearDatabase();
            using (var db = _store.Open())
            {
                Assert.Empty(db.NoteCategories);
                Assert.Empty(db.NoteItems);
                Assert.Empty(db.NoteContents);
            }
        }

        [Fact]
        public void UserConfigsAreSavedRestoredAndCleared()
        {
            var userId = "u" + _store.UserId;
            var dir = "Database/" + userId;
            ObritiaUserConfigs.CurUserId = userId;
            var configs = ObritiaUserConfigs.Instance.ConfigsData;
            configs.AuthToken = "tok";
            configs.CurrentUserId = userId;
            ObritiaUserConfigs.Instance.SaveUserConfigs();
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var reader = new StreamReader(store.OpenFile(dir + "/UserPerference.dat", FileMode.Open)))
            {
                Assert.Contains("\"AuthToken\":\"tok\"", reader.ReadToEnd());
            }
            // The next start, with no user in memory, restores the stored user and its preferences.
            typeof(ObritiaUserConfigs).GetField("_userId", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            var restarted = (ObritiaUserConfigs)Activator.CreateInstance(typeof(ObritiaUserConfigs), true);
            Assert.Equal("tok", restarted.ConfigsData.AuthToken);
            Assert.Equal(userId, ObritiaUserConfigs.CurUserId);

            ObritiaUserConfigs.Instance.ClearUserConfigs();
            Assert.Equal("", ObritiaUserConfigs.Instance.ConfigsData.AuthToken);
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                Assert.False(store.FileExists("Database/CurUser.dat"));
                // Signing in again as the same user stores the id again.
                ObritiaUserConfigs.CurUserId = userId;
                Assert.True(store.FileExists("Database/CurUser.dat"));
                store.DeleteFile("Database/CurUser.dat");
                store.DeleteFile(dir + "/UserPerference.dat");
                store.DeleteDirectory(dir);
            }
        }

        [Fact]
        public void AttachmentUploadBodyHoldsBothPartsOrIsNull()
        {
            var attachment = new NoteAttachment { Id = "a", NoteId = "n1", FileName = "f.bin", Type = "file", UploadTime = "t", LocalFilePath = "Database/" + _store.UserId + "/f.bin" };
            Assert.Null(attachment.ToCreateNoteAttachmentModelBytes());
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                store.CreateDirectory("Database/" + _store.UserId);
                using (var file = store.OpenFile(attachment.LocalFilePath, FileMode.Create)) file.Write(new byte[] { 1, 2, 3 }, 0, 3);
            }
            var body = Encoding.UTF8.GetString(attachment.ToCreateNoteAttachmentModelBytes());
            Assert.StartsWith("--*****\r\nContent-Disposition: form-data; name=\"attachment\"\r\n\r\n{", body);
            Assert.Contains("\"noteId\":\"n1\"", body);
            Assert.Contains("\r\n--*****\r\nContent-Disposition: form-data; name=\"file\";", body);
            Assert.EndsWith("\r\n\r\n\u0001\u0002\u0003\r\n--*****--", body);
        }

        [Fact]
        public void ServerNoteConvertsToChunksWithTokenImage()
        {
            var model = LocalStore.Note("n9", "c", "<img src=\"http://filestore.example/i.png\">" + new string('y', 1500));
            var item = model.ToNoteItem("tok");
            Assert.Equal(new[] { "n9_00000", "n9_00001" }, item.NoteContents.Select(c => c.Id));
            Assert.Equal("http://filestore.example/i.png?auth=tok", item.FirstImageUrl);
            Assert.True(item.HasImageAttachment);

            var twice = LocalStore.Note("n9", "c");
            twice.Attachments.Add(new GetNoteAttachmentModel { Id = "a", FileName = "x", Url = "u" });
            twice.Attachments.Add(new GetNoteAttachmentModel { Id = "a", FileName = "y", Url = "v" });
            Assert.Throws<InvalidOperationException>(() => twice.ToNoteItem("tok"));
        }
    }
}
