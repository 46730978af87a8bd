/*
 * Writes notes into the local database, each call in its own data context from Open, which carries
 * the auth token read from the user configs at that moment. Notes from the server are inserted, or
 * merged into the stored row. Notes from the editor are added with SyncOperation Create. Edits
 * rewrite the title, summary, update time and content, and mark the row Update unless it is still
 * pending Create.
 */
using System;
using System.Linq;
using Obritia.Common;
using Obritia.Database.DataAdapter;
using Obritia.Database.DataContext;
using Obritia.Database.Utilities;
using Obritia.Models.ModelExtensions;
using Obritia.Models.NetworkModels;
using Obritia.Models.SyncModels;
using Obritia.Models.ViewModels;
using Obritia.Utilities;

namespace Obritia.DataViewer
{
    /// <summary>
    /// 把服务器返回的笔记或编辑页的笔记写入本地数据库，供下次同步上传。
    /// </summary>
    public class ObritiaNoteWriter
    {
        /// <summary>
        /// The token is read on every call, so a new sign-in applies to the next context opened.
        /// </summary>
        private static string AuthToken
        {
            get { return ObritiaUserConfigs.Instance.ConfigsData.AuthToken; }
        }

        private static ObritiaNoteDataContext Open()
        {
            return new ObritiaNoteDataContext(ObritiaNoteDataContext.ConnectionString) { AuthToken = AuthToken };
        }

        /// <summary>
        /// The server's note, with the password the user typed, replaces the stored one.
        /// </summary>
        public void WriteNote(GetNoteModel noteModel)
        {
            using (var db = Open())
            {
                var note = db.NoteItems.SingleOrDefault(n => n.Id == noteModel.Id);
                // A note not yet stored is written straight from the model and submitted. A stored
                // one is rewritten from the adapter's NoteItem, and the model is then written onto
                // the existing row with the token.
                if (note == null)
                {
                    db.WriteNote(noteModel);
                    db.SubmitChanges();
                    return;
                }
                db.WriteNote(ObritiaDatabaseAdapter.Create().ParseDataToNoteItem(noteModel));
                db.WriteNoteModelToNoteItem(noteModel, note, AuthToken);
            }
        }

        /// <summary>
        /// Stores a note made in the editor in its category (or the default one), to be uploaded by
        /// the next sync; returns its id.
        /// </summary>
        public string CreateNote(NoteContentViewModel noteContentViewModel)
        {
            var createNoteModel = noteContentViewModel.ToCreateNoteModel();
            // A missing create time is filled with the current time as a UTC string.
            if (string.IsNullOrEmpty(createNoteModel.CreateTime))
                createNoteModel.CreateTime = DateTime.Now.ToUtcTimeString();
            var note = createNoteModel.ToNoteItem();
            note.SyncOperation = (int)SyncOperationTypes.Create;
            using (var db = Open())
            {
                db.WriteNote(note);
                db.SubmitChanges();
            }
            return note.Id;
        }

        /// <summary>
        /// The stored note takes the new title and content; attachments stay.
        /// </summary>
        public void UpdateNote(NoteContentViewModel noteContentViewModel)
        {
            using (var db = Open())
            {
                var note = db.NoteItems.SingleOrDefault(n => n.Id == noteContentViewModel.Id);
                // An unknown id saves nothing and raises no error.
                if (note == null)
                    return;
                note.Title = noteContentViewModel.Title;
                // The summary is the first 25 characters of the plain text:
                // "<p>Hello</p><p>world</p>" gives "Hello world".
                note.ContentSummary = noteContentViewModel.Content.SubstringNoHtml(25);
                note.UpdateTime = DateTime.Now.ToUtcTimeString();
                // A note still pending Create keeps that flag, so it stays counted as new. Any
                // other state becomes Update.
                if (note.SyncOperation != (int)SyncOperationTypes.Create)
                    note.SyncOperation = (int)SyncOperationTypes.Update;
                // Only the id and content are passed on, so the row's attachments are left as they
                // are.
                db.WriteContents(new GetNoteModel { Id = note.Id, Content = noteContentViewModel.Content });
                db.SubmitChanges();
            }
        }
    }
}
