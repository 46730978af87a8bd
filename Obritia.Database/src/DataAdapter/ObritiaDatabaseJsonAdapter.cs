/*
 * Converts between server JSON models (the Get and Create models) and local database entities for
 * categories, notes and attachments, in both directions. Parse methods decode UTF-8 bytes or JSON
 * text with Json.NET, then copy model fields onto a new entity whose SyncOperation is None.
 * Extract methods copy entity fields onto a request or response model, then serialize it to UTF-8
 * JSON bytes. Byte and string overloads hand off to a model overload, so each entity's field
 * mapping sits in one method. Tags travel as a JSON string on entities and as a list on models;
 * note bodies are rebuilt from NoteContents pieces, and attachment uploads become a multipart body
 * read from isolated storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Obritia.Models.DatabaseModels;
using System.IO.IsolatedStorage;
using System.IO;
using Obritia.Models.NetworkModels;
using Obritia.Models.SyncModels;
using Newtonsoft.Json;
using Obritia.Utilities;

namespace Obritia.Database.DataAdapter
{
    public class ObritiaDatabaseJsonAdapter:ObritiaDatabaseAdapter
    {
        #region 旧代码
        /// <summary>
        /// Maps raw UTF-8 JSON to an entity chosen by type. CategoryType yields a NoteCategory,
        /// NoteItemType a NoteItem and NoteAttachmentType a NoteAttachment, all returned as object,
        /// so the caller must cast. It copies fewer fields than the typed Parse methods below:
        /// notes get no ContentSummary or ContentChecksum, and attachments get no Checksum.
        /// </summary>
        public object ParseDataToDbInstance(byte[] data, DataMappingType type)
        {
            object obj = null;
            string jsData = Encoding.UTF8.GetString(data,0,data.Length);
            // This first pass only deserializes into the wire model for the type. A value outside
            // the three cases leaves obj null.
            switch (type)
            {
                case DataMappingType.CategoryType:
                    obj = JsonConvert.DeserializeObject<GetCategoryModel>(jsData);
                    break;
                case DataMappingType.NoteItemType:
                    obj = JsonConvert.DeserializeObject<GetNoteModel>(jsData);
                    break;
                case DataMappingType.NoteAttachmentType:
                    obj = JsonConvert.DeserializeObject<GetNoteAttachmentModel>(jsData);
                    break;
                default:
                    obj = null;
                    break;
            }

            // This second pass maps the model to an entity. If deserialization produced null, the
            // as-cast gives null, the case breaks and the method returns null.
            switch (type)
            {
                case DataMappingType.NoteItemType:
                    NoteItem noteItem = new NoteItem();
                    GetNoteModel getNoteModel = obj as GetNoteModel;
                    if (getNoteModel != null)
                    {
                        noteItem.CategoryId = getNoteModel.CategoryId;
                        noteItem.CreateTime = getNoteModel.CreateTime;
                        noteItem.Deleted = getNoteModel.Deleted;
                        noteItem.Encrypted = getNoteModel.Encrypted;
                        noteItem.Id = getNoteModel.Id;
                        noteItem.Importance = getNoteModel.Importance;
                        noteItem.Password = getNoteModel.Password;
                        noteItem.PasswordHint = getNoteModel.PasswordHint;
                        noteItem.SourceUrl = getNoteModel.SourceUrl;
                        // Entities built from server data always get SyncOperation None, here and in
                        // every Parse method below.
                        noteItem.SyncOperation = (int)SyncOperationTypes.None;
                        // Tags are kept on the entity as a JSON string; for example, a list of a
                        // and b becomes ["a","b"]. The Extract methods for notes parse it back
                        // into a list.
                        noteItem.Tags = JsonConvert.SerializeObject(getNoteModel.Tags);
                        noteItem.Title = getNoteModel.Title;
                        noteItem.UpdateTime = getNoteModel.UpdateTime;
                        noteItem.UserId = getNoteModel.UserId;
                        noteItem.Version = getNoteModel.Version;
                        return noteItem;
                    }
                    break;
                case DataMappingType.CategoryType:
                    NoteCategory noteCategory = new NoteCategory();
                    GetCategoryModel getCategoryModel = obj as GetCategoryModel;
                    if (getCategoryModel != null)
                    {
                        noteCategory.AccessLevel = getCategoryModel.AccessLevel;
                        noteCategory.Id = getCategoryModel.Id;
                        noteCategory.Name = getCategoryModel.Name;
                        noteCategory.ParentId = getCategoryModel.ParentId;
                        noteCategory.SyncOperation = (int)SyncOperationTypes.None;
                        noteCategory.Type = getCategoryModel.Type;
                        noteCategory.UserId = getCategoryModel.UserId;
                        noteCategory.Version = getCategoryModel.Version;
                        return noteCategory;
                    }
                    break;
                case DataMappingType.NoteAttachmentType:
                    NoteAttachment noteAttachment = new NoteAttachment();
                    GetNoteAttachmentModel getAttachmentModel = obj as GetNoteAttachmentModel;
                    if (getAttachmentModel != null)
                    {
                        noteAttachment.FileName = getAttachmentModel.FileName;
                        noteAttachment.FileSize = getAttachmentModel.FileSize;
                        noteAttachment.Id = getAttachmentModel.Id;
                        noteAttachment.NoteId = getAttachmentModel.NoteId;
                        noteAttachment.NoteVersion = getAttachmentModel.NoteVersion;
                        noteAttachment.PreNoteVersion = getAttachmentModel.PreNoteVersion;
                        noteAttachment.Type = getAttachmentModel.Type;
                        noteAttachment.UploadTime = getAttachmentModel.UploadTime;
                        noteAttachment.Url = getAttachmentModel.Url;
                        noteAttachment.Version = getAttachmentModel.Version;
                        noteAttachment.SyncOperation = (int)SyncOperationTypes.None;
                        return noteAttachment;
                    }
                    break;
            }
            return null;
        }

        public object EntityToObject(NoteItem entity,string name)
        {
            return null;
        }
        #endregion


        #region Parse Different entities from data  格式化数据

        /// <summary>
        /// Decodes the whole array as UTF-8 and returns null when the JSON yields no model, before
        /// any field is read. Otherwise the model overload does the mapping.
        /// </summary>
        public override NoteCategory ParseDataToNoteCategory(byte[] data)
        {
            string jsData = Encoding.UTF8.GetString(data, 0, data.Length);
            GetCategoryModel categoryModel = JsonConvert.DeserializeObject<GetCategoryModel>(jsData);
            if (categoryModel == null)
            {
                return null;
            }
            return ParseDataToNoteCategory(categoryModel);
        }

        /// <summary>
        /// The byte and string overloads both end in this mapping from category model to entity.
        /// </summary>
        public override NoteCategory ParseDataToNoteCategory(GetCategoryModel category)
        {
            NoteCategory noteCategory = new NoteCategory
            {
                AccessLevel = category.AccessLevel,
                Id = category.Id,
                Name = category.Name,
                ParentId = category.ParentId,
                SyncOperation = (int)SyncOperationTypes.None,
                Type = category.Type,
                UserId = category.UserId,
                Version = category.Version
            };
            return noteCategory;
        }

        /// <summary>
        /// Takes JSON that is already text and passes the deserialized model straight to the model
        /// overload.
        /// </summary>
        public override NoteCategory ParseDataToNoteCategory(String data)
        {
            GetCategoryModel categoryModel = JsonConvert.DeserializeObject<GetCategoryModel>(data);

            return ParseDataToNoteCategory(categoryModel);
        }

        /// <summary>
        /// A create request carries only Name, ParentId and AccessLevel; Id, Version, UserId and
        /// Type are left out.
        /// </summary>
        public override CreateCategoryModel ExtractDataToCreateCategoryModel(NoteCategory category)
        {
            CreateCategoryModel createCategory = new CreateCategoryModel
            {
                Name = category.Name,
                ParentId = category.ParentId,
                AccessLevel = category.AccessLevel
            };
            return createCategory;
        }

        /// <summary>
        /// Produces the UTF-8 JSON body of a category create request.
        /// </summary>
        public override byte[] ExtractNoteCategoryToBytes(NoteCategory category)
        {
            CreateCategoryModel createCategory = ExtractDataToCreateCategoryModel(category);
            string strData = JsonConvert.SerializeObject(createCategory);
            return Encoding.UTF8.GetBytes(strData);
        }

        /// <summary>
        /// Rebuilds the note body by joining the Content of every NoteContents row in enumeration
        /// order, which undoes the 1000-character split made by WriteNoteModelToNoteItem. Id,
        /// Version, UserId, Importance and UpdateTime are not part of a create request.
        /// </summary>
        public override CreateNoteModel ExtractDataToCreateNoteModel(NoteItem noteItem)
        {
            StringBuilder builder = new StringBuilder();

            foreach (NoteContents content in noteItem.NoteContents)
            {
                builder.Append(content.Content);
            }

            // Tags are parsed from the entity's JSON string back into a list of strings.
            CreateNoteModel createNote = new CreateNoteModel()
            {
                CategoryId = noteItem.CategoryId,
                CreateTime = noteItem.CreateTime,
                Content = builder.ToString(),
                Deleted = noteItem.Deleted,
                Encrypted = noteItem.Encrypted,
                Password = noteItem.Password,
                PasswordHint = noteItem.PasswordHint,
                SourceUrl = noteItem.SourceUrl,
                Title = noteItem.Title,
                Tags = JsonConvert.DeserializeObject<List<String>>(noteItem.Tags)
            };
            return createNote;
        }

        /// <summary>
        /// Produces the UTF-8 JSON body of a note create request.
        /// </summary>
        public override byte[] ExtractDataToCreateNoteModelBytes(NoteItem noteItem)
        {
            CreateNoteModel createNote = ExtractDataToCreateNoteModel(noteItem);

            string strData = JsonConvert.SerializeObject(createNote);
            return Encoding.UTF8.GetBytes(strData);
        }

        /// <summary>
        /// Builds the full note model. Unlike the create model, it keeps Id, Version, UserId,
        /// Importance and UpdateTime, and it converts each attachment through
        /// ExtractDataToGetNoteAttachmentModel in collection order.
        /// </summary>
        public override GetNoteModel ExtractDataToGetNoteModel(NoteItem noteItem)
        {
            // Joins the content pieces the same way as ExtractDataToCreateNoteModel.
            StringBuilder builder = new StringBuilder();

            foreach (NoteContents content in noteItem.NoteContents)
            {
                builder.Append(content.Content);
            }
            List<GetNoteAttachmentModel> attachs = new List<GetNoteAttachmentModel>();

            foreach (NoteAttachment attach in noteItem.NoteAttachments)
            {
                GetNoteAttachmentModel model = ExtractDataToGetNoteAttachmentModel(attach);

                attachs.Add(model);
            }

            GetNoteModel getNote = new GetNoteModel()
            {
                CategoryId = noteItem.CategoryId,
                Content = builder.ToString(),
                CreateTime = noteItem.CreateTime,
                Deleted = noteItem.Deleted,
                Encrypted = noteItem.Encrypted,
                Id = noteItem.Id,
                Importance = noteItem.Importance,
                Password = noteItem.Password,
                PasswordHint = noteItem.PasswordHint,
                SourceUrl = noteItem.SourceUrl,
                Title = noteItem.Title,
                UpdateTime = noteItem.UpdateTime,
                UserId = noteItem.UserId,
                Tags = JsonConvert.DeserializeObject<List<String>>(noteItem.Tags),
                Attachments = attachs,
                Version = noteItem.Version
            };
            return getNote;
        }

        /// <summary>
        /// Produces the UTF-8 JSON of the full note model.
        /// </summary>
        public override byte[] ExtractDataToGetNoteModelBytes(NoteItem noteItem)
        {
            GetNoteModel getNote = ExtractDataToGetNoteModel(noteItem);
            string strData = JsonConvert.SerializeObject(getNote);
            return Encoding.UTF8.GetBytes(strData);
        }

        /// <summary>
        /// Deserializes note JSON text and hands the model to the model overload.
        /// </summary>
        public override NoteItem ParseDataToNoteItem(String data)
        {
            GetNoteModel noteModel = JsonConvert.DeserializeObject<GetNoteModel>(data);

            return ParseDataToNoteItem(noteModel);
        }

        /// <summary>
        /// Maps only note metadata; the body and attachment list in the model are not stored on
        /// NoteItem here, and WriteNoteModelToNoteItem writes those into NoteContents and
        /// NoteAttachments rows. ContentChecksum starts empty, and ContentSummary comes from
        /// TextHelper.SubstringNoHtml over the content with 20 as its length argument.
        /// </summary>
        public override Models.DatabaseModels.NoteItem ParseDataToNoteItem(GetNoteModel noteModel)
        {
            NoteItem noteItem = new NoteItem
            {
                CategoryId = noteModel.CategoryId,
                ContentChecksum = string.Empty,
                ContentSummary = TextHelper.SubstringNoHtml(noteModel.Content, 20),
                CreateTime = noteModel.CreateTime,
                Deleted = noteModel.Deleted,
                Encrypted = noteModel.Encrypted,
                Id = noteModel.Id,
                Importance = noteModel.Importance,
                Password = noteModel.Password,
                PasswordHint = noteModel.PasswordHint,
                SourceUrl = noteModel.SourceUrl,
                SyncOperation = (int)SyncOperationTypes.None,
                Tags = JsonConvert.SerializeObject(noteModel.Tags),
                Title = noteModel.Title,
                UpdateTime = noteModel.UpdateTime,
                UserId = noteModel.UserId,
                Version = noteModel.Version
            };
            return noteItem;
        }

        /// <summary>
        /// Deserializes attachment JSON text and hands the model to the model overload.
        /// </summary>
        public override NoteAttachment ParseDataToNoteAttachment(string data)
        {
            GetNoteAttachmentModel attachmentModel = JsonConvert.DeserializeObject<GetNoteAttachmentModel>(data);

            return ParseDataToNoteAttachment(attachmentModel);
        }

        /// <summary>
        /// The model's CheckSum maps to the entity's Checksum. LocalFilePath starts empty because
        /// the server model carries no local path, and this is the path from which
        /// ExtractDataToCreateNoteAttachmentModelBytes later reads the file.
        /// </summary>
        public override NoteAttachment ParseDataToNoteAttachment(GetNoteAttachmentModel attachmentModel)
        {
            NoteAttachment attachment = new NoteAttachment
            {
                Checksum = attachmentModel.CheckSum,
                FileName = attachmentModel.FileName,
                FileSize = attachmentModel.FileSize,
                Id = attachmentModel.Id,
                LocalFilePath = string.Empty,
                NoteId = attachmentModel.NoteId,
                NoteVersion = attachmentModel.NoteVersion,
                PreNoteVersion = attachmentModel.PreNoteVersion,
                SyncOperation = (int)SyncOperationTypes.None,
                Type  = attachmentModel.Type,
                UploadTime = attachmentModel.UploadTime,
                Url = attachmentModel.Url,
                Version = attachmentModel.Version
            };

            return attachment;
        }

        /// <summary>
        /// Upload metadata holds only FileName, NoteId, Type and UploadTime; size, checksum, URL
        /// and versions are not sent.
        /// </summary>
        public override CreateNoteAttachmentModel ExtractDataToCreateNoteAttachmentModel(NoteAttachment attachment)
        {
            CreateNoteAttachmentModel attachModel = new CreateNoteAttachmentModel()
                {
                     FileName = attachment.FileName,
                      NoteId = attachment.NoteId,
                       Type = attachment.Type,
                        UploadTime = attachment.UploadTime
                };

            return attachModel;
        }

        /// <summary>
        /// Builds a multipart form body for an attachment upload. It writes a text part named
        /// attachment holding the create model as JSON, then the file at LocalFilePath as a part
        /// named file of type application/octet-stream, both with the boundary string *****.
        /// Returns null when that file is not in the application's isolated storage.
        /// </summary>
        public override byte[] ExtractDataToCreateNoteAttachmentModelBytes(NoteAttachment attachment)
        {
            CreateNoteAttachmentModel model = ExtractDataToCreateNoteAttachmentModel(attachment);

            byte[] data = null;

            using (IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!isolatedStorageFile.FileExists(attachment.LocalFilePath))
                {
                    return data;
                }

                using (IsolatedStorageFileStream fileStream = isolatedStorageFile.OpenFile(attachment.LocalFilePath, FileMode.Open))
                {
                    MemoryStream memStream = new MemoryStream();

                    Dictionary<string, string> textPostData = new Dictionary<string, string>()
                    {
                        {"attachment",JsonConvert.SerializeObject(model)},
                    };
                    // The text part is written before the file part, so the metadata comes ahead
                    // of the file bytes in the body.
                    textPostData.WriteMultipartFormData(memStream, "*****");
                    fileStream.WriteMultipartFormData(memStream, "*****", "application/octet-stream", "file");

                    // Writing leaves the stream position at the end, so it is reset to 0 before
                    // the whole Length is copied into the array. Without the reset, Read would
                    // copy nothing.
                    data = new Byte[memStream.Length];
                    memStream.Position = 0;
                    memStream.Read(data, 0, data.Length);
                }
            }
            return data;
        }

        /// <summary>
        /// Copies the full attachment model, including Id, Url, versions and checksum;
        /// LocalFilePath and SyncOperation are not part of it.
        /// </summary>
        public override GetNoteAttachmentModel ExtractDataToGetNoteAttachmentModel(NoteAttachment attachment)
        {
            GetNoteAttachmentModel model = new GetNoteAttachmentModel()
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
            return model;
        }

        /// <summary>
        /// Produces the UTF-8 JSON of the full attachment model.
        /// </summary>
        public override byte[] ExtractDataToGetNoteAttachmentModelBytes(NoteAttachment attachment)
        {
            GetNoteAttachmentModel model = ExtractDataToGetNoteAttachmentModel(attachment);
            string strData = JsonConvert.SerializeObject(model);
            return Encoding.UTF8.GetBytes(strData);
        }
        #endregion
    }
}
