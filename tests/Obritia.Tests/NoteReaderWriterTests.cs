using System;
using System.Linq;
using Obritia.Common;
using Obritia.DataViewer;
using Obritia.Models;
using Obritia.Models.DatabaseModels;
using Obritia.Models.NetworkModels;
using Obritia.Models.SyncModels;
using Obritia.Models.ViewModels;
using Obritia.Network;
using Obritia.Utilities;
using Xunit;

namespace Obritia.Tests
{
    /// <summary>
    /// Each test gets a fresh LocalStore, disposed afterwards, with a default-type category "def"
    /// and a plain "work" category already written.
    /// </summary>
    public class NoteReaderWriterTests : IDisposable
    {
        private readonly LocalStore _store = new LocalStore();

        public NoteReaderWriterTests()
        {
            using (var db = _store.Open())
            {
                // The "default" type is where a note created with no CategoryId ends up (see the
                // loose note below).
                db.WriteCategory(LocalStore.Category("def", "default"));
                db.WriteCategory(LocalStore.Category("work"));
                db.SubmitChanges();
            }
            // The reader appends this token as "?auth=tok" to attachment and image URLs, which the
            // second test asserts.
            ObritiaUserConfigs.Instance.ConfigsData.AuthToken = "tok";
        }

        public void Dispose()
        {
            _store.Dispose();
        }

        [Fact]
        public void ReadsStoredNoteForViewAndDetailPages()
        {
            // Longer than the 1200-character note that SyncTests expects to take at least two
            // chunks, so reading has to join stored chunks back together.
            var model = LocalStore.Note("n1", "work", "<p>" + new string('a', 1500) + "</p>");
            model.Tags.Add("t1");
            new ObritiaNoteWriter().WriteNote(model);

            NoteContentViewModel view;
            new ObritiaNoteReader("n1").ReadNote(out view);
            // The "c" and "t" prefixes are what LocalStore's helpers give a category name and a
            // note title.
            Assert.Equal("cwork", view.CategoryName);
            Assert.Equal("<p>" + new string('a', 1500) + "</p>", view.Content);
            Assert.Equal(new[] { "t1" }, view.Tags);
            NoteItem item;
            new ObritiaNoteReader("n1").ReadNote(out item);
            Assert.Equal("tn1", item.Title);

            // An unknown id yields null from both overloads rather than an exception.
            new ObritiaNoteReader("missing").ReadNote(out view);
            new ObritiaNoteReader("missing").ReadNote(out item);
            Assert.Null(view);
            Assert.Null(item);
        }

        [Fact]
        public void NoteFromServerKeepsTypedPasswordAndReplacesStoredContent()
        {
            var writer = new ObritiaNoteWriter();
            var locked = LocalStore.Note("n2", "work", "");
            locked.Encrypted = true;
            // Writing the same id twice: the second write replaces the stored content of this
            // empty encrypted note.
            writer.WriteNote(locked);

            var accepted = LocalStore.Note("n2", "work", "<p>secret <img src=\"http://attachment-store.example/i.png\"></p>");
            accepted.Encrypted = true;
            accepted.Password = "pw";
            accepted.Attachments.Add(new GetNoteAttachmentModel { Id = "a1", FileName = "i.png", Url = "http://files.note.example/a1", Version = "1", CheckSum = "c", Type = "image", UploadTime = "t" });
            writer.WriteNote(accepted);

            NoteContentViewModel view;
            new ObritiaNoteReader("n2").ReadNote(out view);
            Assert.Equal("pw", view.Password);
            Assert.Contains("secret", view.Content);
            // The img src inside the HTML gets the auth token appended too, not just the
            // attachment list.
            Assert.Contains("i.png?auth=tok\"", view.Content);
            Assert.Equal("http://files.note.example/a1?auth=tok", view.Attachments.Single().Url);
        }

        [Fact]
        public void CreatedNotesAreStoredForUploadAndTheNextSyncUploadsThem()
        {
            var user = TestServer.SignIn();
            ObritiaUserConfigs.Instance.ConfigsData.AuthToken = user.Token;
            // The category must exist on the server and, after this sync, locally before a note
            // can be created in it.
            var work = TestServer.Send<GetCategoryModel>("POST", ObritiaUrl.ObritiaCreateNoteCategoryUrl, user.Token, new CreateCategoryModel { Name = "work", AccessLevel = "private" });
            TestServer.Sync(user.Token);
            var writer = new ObritiaNoteWriter();
            var inCategory = writer.CreateNote(new NoteContentViewModel { Title = "mine", Content = "<p>eggs &amp; bread</p><p>a &lt; b</p>", CategoryId = work.Id });
            var loose = writer.CreateNote(new NoteContentViewModel { Title = "loose", Content = "x" });
            using (var db = _store.Open())
            {
                Assert.Equal(work.Id, db.NoteItems.Single(n => n.Id == inCategory).CategoryId);
                // The summary strips tags, decodes entities and joins paragraphs with a single
                // space.
                Assert.Equal("eggs & bread a < b", db.NoteItems.Single(n => n.Id == inCategory).ContentSummary);
                Assert.Equal("default", db.NoteItems.Single(n => n.Id == loose).NoteCategory.Type);
                // Both notes wait for upload as creates; nothing else is stored, because the first
                // sync ran on an empty account.
                Assert.All(db.NoteItems, n => Assert.Equal((int)SyncOperationTypes.Create, n.SyncOperation));
            }

            TestServer.Sync(user.Token);
            var server = TestServer.Send<GetNotesMetadataCategoriesModel>("GET", string.Format(ObritiaUrl.ObritiaGetAllNotesMetadataCategoriesUrl, 1), user.Token, null);
            var titles = server.Metadata.Select(m => TestServer.Send<GetNoteModel>("GET", string.Format(ObritiaUrl.ObritiaGetNoteUrl, m.Id, 1), user.Token, null).Title);
            Assert.Contains("mine", titles);
            Assert.Contains("loose", titles);
        }

        [Fact]
        public void EditedNoteTakesNewTitleAndChunksKeepingAttachments()
        {
            var model = LocalStore.Note("n3", "work", new string('a', 2500));
            model.Attachments.Add(new GetNoteAttachmentModel { Id = "a3", NoteId = "n3", FileName = "f", Url = "u", Version = "1", CheckSum = "c", Type = "file", UploadTime = "t" });
            var writer = new ObritiaNoteWriter();
            writer.WriteNote(model);
            // The short content must replace all three old chunks, and the update must leave
            // attachments alone.
            writer.UpdateNote(new NoteContentViewModel { Id = "n3", Title = "edited", Content = "<p>short</p>" });

            NoteContentViewModel view;
            new ObritiaNoteReader("n3").ReadNote(out view);
            Assert.Equal("edited", view.Title);
            Assert.Equal("<p>short</p>", view.Content);
            Assert.Single(view.Attachments);
            using (var db = _store.Open())
            {
                Assert.Equal((int)SyncOperationTypes.Update, db.NoteItems.Single(n => n.Id == "n3").SyncOperation);
                // Chunk ids are the note id plus an index, so one chunk left means the stale
                // "n3_1" and "n3_2" rows were removed.
                Assert.Equal(new[] { "n3_0" }, db.NoteContents.Where(c => c.NoteId == "n3").Select(c => c.Id));
            }

            var created = writer.CreateNote(new NoteContentViewModel { Title = "new", Content = "x" });
            // A note never uploaded keeps its Create mark after an edit, so the next sync creates
            // it rather than updating a server note that does not exist.
            writer.UpdateNote(new NoteContentViewModel { Id = created, Title = "new2", Content = "y" });
            using (var db = _store.Open())
            {
                Assert.Equal((int)SyncOperationTypes.Create, db.NoteItems.Single(n => n.Id == created).SyncOperation);
            }
        }

        [Fact]
        public void SimpleTextModeSplitsBlocksIntoTextAndImages()
        {
            // The empty paragraph gives no block, an image opens a block that also holds the text
            // after it, and a br starts a new block.
            var blocks = ObritiaSimpleTextViewModeParser.ParseHtmlToSimpleViewMode(
                "<div>first &amp; <b>bold</b></div><p></p><p><img src=\"http://x/i.png\"/>caption<br/>next</p>");
            Assert.Equal(3, blocks.Count);
            Assert.Equal(new[] { "first & bold" }, blocks[0].ContentCollection);
            Assert.Equal(new[] { "http://x/i.png" }, blocks[1].ImageUrlCollection);
            Assert.Equal(new[] { "caption" }, blocks[1].ContentCollection);
            Assert.Equal(new[] { "next" }, blocks[2].ContentCollection);
        }

        [Fact]
        public void TagNameSurvivesNavigationUri()
        {
            // Holds every character that would otherwise end or split a query value: &, #, ?, =,
            // %, +, a space and non-ASCII text.
            const string tag = "a&b#c?d=e%f+g h 标签";
            var uri = ObritiaNavigationUriHelper.RepairIllegalUri("/CategoryNotes.xaml?CurTagName=" + tag);
            var parsed = new Uri(new Uri("app://host"), uri);
            // A raw '#' would have turned the tail of the tag into a fragment.
            Assert.Equal("", parsed.Fragment);
            var value = parsed.Query.Substring("?CurTagName=".Length);
            // Escaping the value again changes nothing, so every character is already
            // percent-encoded.
            Assert.Equal(Uri.EscapeDataString(value), value);
            Assert.Equal(tag, ObritiaNavigationUriHelper.RecoverFromProcessedUri(value));
        }
    }
}
