/*
 * Maps local database entities (categories, notes, content chunks, attachments) to and from the
 * network models, serializes request bodies as UTF-8 JSON or multipart form data, and makes deep
 * copies. Outgoing conversions join a note's content chunks into one Content string and parse its
 * Tags from stored JSON text. The UpdateFrom methods do the reverse: they split server content
 * into chunks of at most 1000 characters with zero-padded keys and store Tags back as JSON text.
 * Copy orders chunks by those keys, so the padding keeps the text in sequence. The update methods
 * also set SyncOperation to None, marking the entity as matching the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obritia.Models.Adapter;
using Obritia.Models.DatabaseModels;
using Obritia.Models.NetworkModels;
using System.IO.IsolatedStorage;
using System.Text;
using Obritia.Utilities;
using Obritia.Models.SyncModels;

namespace Obritia.Models.ModelExtensions
{
    public static class DatabaseModelsExtensions
    {

        /// <summary>
        /// Only name, parent and access level go into the create request; Id, Version and sync
        /// state are not sent.
        /// </summary>
        public static CreateCategoryModel ToCreateCategoryModel(this NoteCategory category)
        {
            CreateCategoryModel modelCreateNoteCategory = new CreateCategoryModel
                                                              {
                                                                  Name = category.Name,
                                                                  ParentId = category.ParentId,
                                                                  AccessLevel = category.AccessLevel
                                                              };

            return modelCreateNoteCategory;
        }

        /// <summary>
        /// Create-category JSON encoded as UTF-8 bytes, ready to be used as a request body.
        /// </summary>
        public static byte[] ToCreateCategoryModelBytes(this NoteCategory category)
        {
            CreateCategoryModel model = category.ToCreateCategoryModel();
            string s = ObritiaJsonDataAdapter.ConvertEntityToJsonString(model);

            return Encoding.UTF8.GetBytes(s);
        }

        /// <summary>
        /// Deep copy: scalar fields are copied, and each note is copied with NoteItem.Copy rather
        /// than shared, so edits to the copy's notes leave the original's untouched. NoteItems on
        /// the new category must already exist after construction, because items are added to it
        /// directly.
        /// </summary>
        public static NoteCategory Copy(this NoteCategory category)
        {
            NoteCategory newNoteCategory = new NoteCategory
                                               {
                                                   AccessLevel = category.AccessLevel,
                                                   Id = category.Id,
                                                   Name = category.Name,
                                                   ParentId = category.ParentId,
                                                   SyncOperation = category.SyncOperation,
                                                   Type = category.Type,
                                                   UserId = category.UserId,
                                                   Version = category.Version
                                               };

            foreach(NoteItem noteItem in category.NoteItems)
            {
                newNoteCategory.NoteItems.Add(noteItem.Copy());
            }

            return newNoteCategory;
        }

        /// <summary>
        /// Chunks are joined in the order the NoteContents collection yields them, with no sorting,
        /// so that order decides the text; only Copy sorts by Id. Tags are stored as a JSON array
        /// string and parsed back to a list here; unparseable or null text gives null from the
        /// adapter, which replaces the model's default empty list.
        /// </summary>
        public static CreateNoteModel ToCreateNoteModel(this NoteItem note)
        {
            StringBuilder s = new StringBuilder();
            foreach(NoteContents content in note.NoteContents)
            {
                s.Append(content.Content);
            }

            CreateNoteModel modelCreateNote = new CreateNoteModel
                                                  {
                                                      CategoryId = note.CategoryId,
                                                      Content = s.ToString(),
                                                      CreateTime = note.CreateTime,
                                                      Deleted = note.Deleted,
                                                      Encrypted = note.Encrypted,
                                                      PasswordHint = note.PasswordHint,
                                                      Password = note.Password,
                                                      SourceUrl = note.SourceUrl,
                                                      Tags = ObritiaJsonDataAdapter.ConvertDataToEntity<List<string>>(note.Tags),
                                                      Title = note.Title
                                                  };

            return modelCreateNote;
        }

        /// <summary>
        /// UTF-8 bytes of the create-note JSON, including the joined content.
        /// </summary>
        public static byte[] ToCreateNoteModelBytes(this NoteItem note)
        {
            CreateNoteModel model = note.ToCreateNoteModel();
            string s = ObritiaJsonDataAdapter.ConvertEntityToJsonString(model);

            return Encoding.UTF8.GetBytes(s);
        }

        /// <summary>
        /// Unlike ToCreateNoteModel, this also carries Id, UserId, Version, Importance, UpdateTime
        /// and the attachments, each converted by ToGetNoteAttachmentModel. Chunks are joined in
        /// collection order, the same way ToCreateNoteModel joins them.
        /// </summary>
        public static GetNoteModel ToGetNoteModel(this NoteItem note)
        {
            StringBuilder s = new StringBuilder();
            foreach (NoteContents content in note.NoteContents)
            {
                s.Append(content.Content);
            }

            List<GetNoteAttachmentModel> attachments = note.NoteAttachments
                .Select(noteAttachment => noteAttachment.ToGetNoteAttachmentModel()).ToList();

            GetNoteModel modelGetNote = new GetNoteModel
            {
                CategoryId = note.CategoryId,
                Content = s.ToString(),
                CreateTime = note.CreateTime,
                Deleted = note.Deleted,
                Encrypted = note.Encrypted,
                Id = note.Id,
                Importance = note.Importance,
                Password = note.Password,
                PasswordHint = note.PasswordHint,
                SourceUrl = note.SourceUrl,
                Title = note.Title,
                UpdateTime = note.UpdateTime,
                UserId = note.UserId,
                Tags = ObritiaJsonDataAdapter.ConvertDataToEntity<List<string>>(note.Tags),
                Attachments = attachments,
                Version = note.Version
            };

            return modelGetNote;
        }

        /// <summary>
        /// Serialized form of ToGetNoteModel; the attachments list is embedded in the same JSON.
        /// </summary>
        public static byte[] ToGetNoteModelBytes(this NoteItem note)
        {
            GetNoteModel model = note.ToGetNoteModel();
            string s = ObritiaJsonDataAdapter.ConvertEntityToJsonString(model);

            return Encoding.UTF8.GetBytes(s);
        }

        /// <summary>
        /// Deep copy of the note: attachments and content chunks are copied one by one, while Tags
        /// keeps the same JSON string.
        /// </summary>
        public static NoteItem Copy(this NoteItem note)
        {
            NoteItem newNote = new NoteItem
                                   {
                                       CategoryId = note.CategoryId,
                                       ContentChecksum = note.ContentChecksum,
                                       ContentSummary = note.ContentSummary,
                                       CreateTime = note.CreateTime,
                                       Deleted = note.Deleted,
                                       Encrypted = note.Encrypted,
                                       Id = note.Id,
                                       Importance = note.Importance,
                                       Password = note.Password,
                                       PasswordHint = note.PasswordHint,
                                       SourceUrl = note.SourceUrl,
                                       SyncOperation = note.SyncOperation,
                                       Tags = note.Tags,
                                       Title = note.Title,
                                       UpdateTime = note.UpdateTime,
                                       UserId = note.UserId,
                                       Version = note.Version
                                   };

            foreach(NoteAttachment attachment in note.NoteAttachments)
            {
                newNote.NoteAttachments.Add(attachment.Copy());
            }

            // Chunks are re-added sorted by Id. Keys from UpdateFromGetNoteModel end in a
            // five-digit zero-padded index, so abc_00002 sorts before abc_00010, string order
            // matches chunk order, and joining the copy rebuilds the text in sequence.
            IOrderedEnumerable<NoteContents> orderedContents = note.NoteContents.OrderBy(co => co.Id);
            foreach (NoteContents noteContents in orderedContents)
            {
                newNote.NoteContents.Add(noteContents.Copy());
            }

            return newNote;
        }

        /// <summary>
        /// Keeps the same Id and NoteId, so the copied chunk holds its place in the note's
        /// sequence.
        /// </summary>
        public static NoteContents Copy(this NoteContents contents)
        {
            NoteContents newContents = new NoteContents
                                           {
                                               Content = contents.Content,
                                               ContentNoHTML = contents.ContentNoHTML,
                                               Id = contents.Id,
                                               NoteId = contents.NoteId
                                           };

            return newContents;
        }

        /// <summary>
        /// Metadata part of an attachment upload (file name, owning note, type, upload time), with
        /// no file bytes, size or checksum.
        /// </summary>
        public static CreateNoteAttachmentModel ToCreateNoteAttachmentModel(this NoteAttachment attachment)
        {
            CreateNoteAttachmentModel modelCreateAttachment = new CreateNoteAttachmentModel
                                                                  {
                                                                      FileName = attachment.FileName,
                                                                      NoteId = attachment.NoteId,
                                                                      Type = attachment.Type,
                                                                      UploadTime = attachment.UploadTime
                                                                  };

            return modelCreateAttachment;
        }

        /// <summary>
        /// Builds a multipart form body for an attachment upload: first an "attachment" field
        /// holding the metadata JSON, then the file from isolated storage as the "file" part with
        /// type application/octet-stream. It returns null when LocalFilePath does not name an
        /// existing file, so callers must check the result before sending.
        /// </summary>
        public static byte[] ToCreateNoteAttachmentModelBytes(this NoteAttachment attachment)
        {
            CreateNoteAttachmentModel modelCreateAttachment = attachment.ToCreateNoteAttachmentModel();

            using (IsolatedStorageFile storageFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!storageFile.FileExists(attachment.LocalFilePath))
                    return null;

                using (var fileStream = storageFile.OpenFile(attachment.LocalFilePath, System.IO.FileMode.Open))
                {
                    var formStream = new System.IO.MemoryStream();

                    var formItems = new Dictionary<string, string>();
                    formItems.Add("attachment", Newtonsoft.Json.JsonConvert.SerializeObject(modelCreateAttachment));

                    // Both parts must use the same boundary string, and the request's multipart
                    // Content-Type has to declare it for the server to split the parts; the
                    // metadata field is written before the file.
                    formItems.WriteMultipartFormData(formStream, "*****");
                    fileStream.WriteMultipartFormData(formStream, "*****", "application/octet-stream", "file");

                    // Position is reset to 0 so Read starts at the beginning of the written data
                    // rather than where the writes left it; the array is sized to the whole
                    // stream.
                    var bytesAll = new byte[formStream.Length];
                    formStream.Position = 0;
                    //将 formStream 写入 bytesAll
                    formStream.Read(bytesAll, 0, bytesAll.Length);

                    return bytesAll;
                }
            }
        }

        /// <summary>
        /// The model's property is CheckSum while the entity's is Checksum; LocalFilePath is not
        /// sent.
        /// </summary>
        public static GetNoteAttachmentModel ToGetNoteAttachmentModel(this NoteAttachment attachment)
        {
            GetNoteAttachmentModel getNoteAttachmentModel = new GetNoteAttachmentModel
                                                                {
                                                                    CheckSum = attachment.Checksum,
                                                                    FileName = attachment.FileName,
                                                                    FileSize = attachment.FileSize,
                                                                    Id = attachment.Id,
                                                                    NoteId = attachment.NoteId,
                                                                    NoteVersion = attachment.NoteVersion,
                                                                    PreNoteVersion = attachment.PreNoteVersion,
                                                                    Type = attachment.Type,
                                                                    UploadTime = attachment.UploadTime,
                                                                    Url = attachment.Url,
                                                                    Version = attachment.Version
                                                                };

            return getNoteAttachmentModel;
        }

        /// <summary>
        /// Copies LocalFilePath and SyncOperation too, so the copy points at the same local file
        /// and keeps the same pending sync state.
        /// </summary>
        public static NoteAttachment Copy(this NoteAttachment attachment)
        {
            NoteAttachment newNoteAttachment = new NoteAttachment
                                                   {
                                                       Checksum = attachment.Checksum,
                                                       FileName = attachment.FileName,
                                                       FileSize = attachment.FileSize,
                                                       Id = attachment.Id,
                                                       LocalFilePath = attachment.LocalFilePath,
                                                       NoteId = attachment.NoteId,
                                                       Version = attachment.Version,
                                                       NoteVersion = attachment.NoteVersion,
                                                       PreNoteVersion = attachment.PreNoteVersion,
                                                       SyncOperation = attachment.SyncOperation,
                                                       Type = attachment.Type,
                                                       UploadTime = attachment.UploadTime,
                                                       Url = attachment.Url
                                                   };

            return newNoteAttachment;
        }

        /// <summary>
        /// UTF-8 JSON of the attachment as the server describes it.
        /// </summary>
        public static byte[] ToGetNoteAttachmentModelBytes(this NoteAttachment attachment)
        {
            GetNoteAttachmentModel model = attachment.ToGetNoteAttachmentModel();
            string s = ObritiaJsonDataAdapter.ConvertEntityToJsonString(model);

            return Encoding.UTF8.GetBytes(s);
        }


        /// <summary>
        /// Overwrites the note's fields from a server note, marks it synced, rebuilds its content
        /// as chunks and adds its attachments. It also changes getNoteModel: a viewport meta tag is
        /// added to Content, and every attachment's NoteId is set to the note's Id. Chunks and
        /// attachments are appended to the note's existing collections, and nothing is removed
        /// first. authToken defaults to empty, which still gives the suffix "?auth=" with no value.
        /// </summary>
        public static void UpdateFromGetNoteModel(this NoteItem note, GetNoteModel getNoteModel, string authToken = "")
        {
            note.CategoryId = getNoteModel.CategoryId;
            // The checksum is cleared. The summary comes from the server content before the
            // viewport tag below is added, with a length argument of 25.
            note.ContentChecksum = "";
            note.ContentSummary = TextHelper.SubstringNoHtml(getNoteModel.Content, 25);
            note.CreateTime = getNoteModel.CreateTime;
            note.Deleted = getNoteModel.Deleted;
            note.Encrypted = getNoteModel.Encrypted;
            note.Importance = getNoteModel.Importance;
            note.Password = getNoteModel.Password;
            note.PasswordHint = getNoteModel.PasswordHint;
            note.SourceUrl = getNoteModel.SourceUrl;
            note.SyncOperation = (int)SyncOperationTypes.None;
            // Tags go back to their stored form, a JSON array string, the inverse of the parse in
            // ToCreateNoteModel.
            note.Tags = ObritiaJsonDataAdapter.ConvertEntityToJsonString(getNoteModel.Tags);
            note.Title = getNoteModel.Title;
            note.UpdateTime = getNoteModel.UpdateTime;
            note.UserId = getNoteModel.UserId;
            note.Version = getNoteModel.Version;

            // The viewport tag goes just before </head> when the content has one, otherwise at the
            // very start; string.Replace rewrites every occurrence of </head>, not only the first.
            getNoteModel.Content = getNoteModel.Content.Contains("</head>") ?
                                                 getNoteModel.Content.Replace("</head>", "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0, minimum-scale=1.0, maximum-scale=1.0, user-scalable=no\" /></head>") :
                                                 getNoteModel.Content.Insert(0, "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0, minimum-scale=1.0, maximum-scale=1.0, user-scalable=no\" />");

            var builder = new StringBuilder("?auth=");
            builder.Append(authToken);

            // The text that gets chunked is this result: the content, with the img-tag pattern,
            // the src=" marker, the host string and the ?auth= token suffix passed along. The
            // plain-text copy below comes from the content before this step.
            string tempParseContentStr = TextHelper.InsertStringToHtmlContent(@"<img[^>]+>", getNoteModel.Content, "src=\"", "files.note.example", builder.ToString());

            string tempNoHtmlStr = TextHelper.RemoveHtmlTag(getNoteModel.Content);

            StringBuilder builderKey = new StringBuilder();
            
            // Splits into 1000-character chunks keyed Id_00000, Id_00001 and so on. Example: 2500
            // characters of parsed content and 1200 of plain text give Id_00000 (content 0–999,
            // plain 0–999), then Id_00001 (content 1000–1999, plain empty because the 200 plain
            // characters left are not over 1000). The final chunk is Id_00002, with 500 content
            // characters and the remaining 200 plain ones. Content of exactly 1000 characters
            // skips the loop and becomes the single chunk Id_00000.
            int index = 0;
            while (tempParseContentStr.Length > 1000)
            {
                builderKey.Clear();
                builderKey.Append(getNoteModel.Id);
                builderKey.Append("_");
                builderKey.Append(index.ToString().PadLeft(5, '0'));

                string tempNoHtmlItemStr = string.Empty;
                if (tempNoHtmlStr.Length > 1000)
                {
                    tempNoHtmlItemStr = tempNoHtmlStr.Substring(0, 1000);
                    tempNoHtmlStr = tempNoHtmlStr.Remove(0, 1000);
                }

                string tempItemStr = tempParseContentStr.Substring(0, 1000);
                tempParseContentStr = tempParseContentStr.Remove(0, 1000);

                NoteContents noteContents = new NoteContents
                                                      {
                                                          NoteId = getNoteModel.Id,
                                                          Id = builderKey.ToString(),
                                                          Content = tempItemStr,
                                                          ContentNoHTML = tempNoHtmlItemStr
                                                      };

                index++;

                note.NoteContents.Add(noteContents);
            }

            // The remainder, at most 1000 characters, always becomes the last chunk, using the
            // index where the loop stopped.
            builderKey.Clear();
            builderKey.Append(getNoteModel.Id);
            builderKey.Append("_");
            builderKey.Append(index.ToString().PadLeft(5, '0'));

            NoteContents lastContents = new NoteContents
            {
                NoteId = getNoteModel.Id,
                Id = builderKey.ToString(),
                Content = tempParseContentStr,
                ContentNoHTML = tempNoHtmlStr
            };

            note.NoteContents.Add(lastContents);
            // Each server attachment is tagged with the note's Id, converted with the auth token
            // and appended.
            foreach (var item in getNoteModel.Attachments)
            {
                item.NoteId = getNoteModel.Id;
                NoteAttachment attachment = item.ToNoteAttachment(authToken);
                note.NoteAttachments.Add(attachment);
            }
        }

        /// <summary>
        /// Reuses the server-model path: the new note is converted to a GetNoteModel and applied,
        /// so its content is re-chunked and its attachments are appended again. No token is passed,
        /// so the suffix handed along is "?auth=" with nothing after it.
        /// </summary>
        public static void UpdateFromNoteItem(this NoteItem note, NoteItem newNote)
        {
            GetNoteModel getNoteModel = newNote.ToGetNoteModel();
            note.UpdateFromGetNoteModel(getNoteModel);
        }

        /// <summary>
        /// Copies every server field including Id and marks the category synced; NoteItems is left
        /// as it is.
        /// </summary>
        public static void UpdateFromGetNoteCategoryModel(this NoteCategory category, GetCategoryModel getCategoryModel)
        {
            category.AccessLevel = getCategoryModel.AccessLevel;
            category.Name = getCategoryModel.Name;
            category.Id = getCategoryModel.Id;
            category.ParentId = getCategoryModel.ParentId;
            category.SyncOperation = (int)SyncOperationTypes.None;
            category.Type = getCategoryModel.Type;
            category.UserId = getCategoryModel.UserId;
            category.Version = getCategoryModel.Version;
        }

        /// <summary>
        /// Refreshes attachment metadata from the server and marks it synced. LocalFilePath is
        /// cleared, so no local file stays linked, while Id and NoteId keep their current values.
        /// </summary>
        public static void UpdateFromGetNoteAttachmentModel(this NoteAttachment attachment, GetNoteAttachmentModel getNoteAttachmentModel)
        {
            attachment.Checksum = getNoteAttachmentModel.CheckSum;
            attachment.FileName = getNoteAttachmentModel.FileName;
            attachment.FileSize = getNoteAttachmentModel.FileSize;
            attachment.LocalFilePath = string.Empty;
            attachment.NoteVersion = getNoteAttachmentModel.NoteVersion;
            attachment.PreNoteVersion = getNoteAttachmentModel.PreNoteVersion;
            attachment.SyncOperation = (int)SyncOperationTypes.None;
            attachment.Type = getNoteAttachmentModel.Type;
            attachment.UploadTime = getNoteAttachmentModel.UploadTime;
            attachment.Url = getNoteAttachmentModel.Url;
            attachment.Version = getNoteAttachmentModel.Version;
        }
    }
}
