using System;
using System.Linq;
using Obritia.Models.DatabaseModels;
using Obritia.Models.NetworkModels;

namespace Obritia.Database.DataAdapter
{
    /// <summary>
    /// Converts categories, notes and attachments between local database models and server network
    /// models, as objects or raw string and byte data. Get an instance through Create.
    /// </summary>
    public abstract class ObritiaDatabaseAdapter
    {
        /// <summary>
        /// Parse the raw data to NoteCategory
        /// </summary>
        /// <param name="data">Raw Data</param>
        /// <returns>The NoteCategory</returns>
        public abstract NoteCategory ParseDataToNoteCategory(byte[] data);

        /// <summary>
        /// Parse the raw data to NoteCategory
        /// </summary>
        /// <param name="data">Raw Data</param>
        /// <returns>The NoteCategory</returns>
        public abstract NoteCategory ParseDataToNoteCategory(string data);
        
        /// <summary>
        /// Get a NoteCategory from category model
        /// </summary>
        public abstract NoteCategory ParseDataToNoteCategory(GetCategoryModel category);
        
        /// <summary>
        /// Extract NoteCategory to server create category model
        /// </summary>
        /// <param name="category">NoteCategory</param>
        /// <returns>Create category model extract by category</returns>
        public abstract CreateCategoryModel ExtractDataToCreateCategoryModel(NoteCategory category);

        /// <summary>
        /// Extract NoteCategory raw bytes data
        /// </summary>
        /// <param name="category">NoteCategory</param>
        /// <returns>Byte array extract by category</returns>
        public abstract byte[] ExtractNoteCategoryToBytes(NoteCategory category);

        /// <summary>
        /// Parse data to note item
        /// </summary>
        /// <param name="data">Raw Data</param>
        /// <returns>Note item</returns>
        public abstract NoteItem ParseDataToNoteItem(string data);

        /// <summary>
        /// Builds a local note item from a server get-note model.
        /// </summary>
        public abstract NoteItem ParseDataToNoteItem(GetNoteModel noteModel);

        /// <summary>
        /// Extract a note item to server create notemodel
        /// </summary>
        /// <param name="noteItem">noteitem</param>
        /// <returns>create notemodel</returns>
        public abstract CreateNoteModel ExtractDataToCreateNoteModel(NoteItem noteItem);

        /// <summary>
        /// Extract a note item to server create notemodel
        /// </summary>
        /// <param name="noteItem">noteitem</param>
        /// <returns>create notemodel bytes</returns>
        public abstract byte[] ExtractDataToCreateNoteModelBytes(NoteItem noteItem);


        /// <summary>
        /// Extract a note item to server get notemodel
        /// </summary>
        /// <param name="noteItem">noteitem</param>
        /// <returns>get notemodel</returns>
        public abstract  GetNoteModel ExtractDataToGetNoteModel(NoteItem noteItem);

        /// <summary>
        /// Extract a note item to server get notemodel
        /// </summary>
        /// <param name="noteItem">noteitem</param>
        /// <returns>get notemodel bytes</returns>
        public abstract byte[] ExtractDataToGetNoteModelBytes(NoteItem noteItem);

        /// <summary>
        /// Parses raw string data to a note attachment.
        /// </summary>
        public abstract NoteAttachment ParseDataToNoteAttachment(string data);

        /// <summary>
        /// Builds a local note attachment from a server get-attachment model.
        /// </summary>
        public abstract NoteAttachment ParseDataToNoteAttachment(GetNoteAttachmentModel attachmentModel);

        /// <summary>
        /// Extracts an attachment to the server create-attachment model.
        /// </summary>
        public abstract CreateNoteAttachmentModel ExtractDataToCreateNoteAttachmentModel(NoteAttachment attachment);

        /// <summary>
        /// Same as the create-attachment model, returned as bytes.
        /// </summary>
        public abstract byte[] ExtractDataToCreateNoteAttachmentModelBytes(NoteAttachment attachment);

        /// <summary>
        /// Extracts an attachment to the server get-attachment model.
        /// </summary>
        public abstract GetNoteAttachmentModel ExtractDataToGetNoteAttachmentModel(NoteAttachment attachment);

        /// <summary>
        /// Same as the get-attachment model, returned as bytes.
        /// </summary>
        public abstract byte[] ExtractDataToGetNoteAttachmentModelBytes(NoteAttachment attachment);

        /// <summary>
        /// Always returns a new ObritiaDatabaseJsonAdapter.
        /// </summary>
        public static ObritiaDatabaseAdapter Create(DataAdapterType adapterType = DataAdapterType.JsonAdapter)
        {
            return new ObritiaDatabaseJsonAdapter();
        }
    }
}
