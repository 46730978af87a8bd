/*
 * Attachment metadata as received from the server, mapped by Newtonsoft.Json from camelCase keys,
 * plus a request type that pairs a new note with its attachment descriptions.
 */
using System;
using Newtonsoft.Json;

namespace Obritia.Models.NetworkModels
{
    public class GetNoteAttachmentModel
    {
        /// <summary>
        /// Every string starts empty and FileSize starts at 0, so fields absent from the JSON stay
        /// empty rather than null. ToNoteItem overwrites NoteId, and ToNoteAttachment may rewrite
        /// Url.
        /// </summary>
        public GetNoteAttachmentModel()
        {
            this.NoteId = "";
            this.FileName = "";
            this.Type = "";
            this.UploadTime = "";
            this.Id = "";
            this.FileSize = 0;
            this.Url = "";
            this.CheckSum = "";
            this.Version = "";
            this.PreNoteVersion = "";
            this.NoteVersion = "";
        }

        [JsonProperty(PropertyName = "noteId")]
        public string NoteId { get; set; }
        
        [JsonProperty(PropertyName = "fileName")]
        public string FileName { get; set; }
        
        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }
        
        [JsonProperty(PropertyName = "uploadTime")]
        public string UploadTime { get; set; }
        
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }
        
        [JsonProperty(PropertyName = "fileSize")]
        public long FileSize { get; set; }
        
        [JsonProperty(PropertyName = "url")]
        public string Url { get; set; }
        
        [JsonProperty(PropertyName = "checksum")]
        public string CheckSum { get; set; }
        
        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }

        [JsonProperty(PropertyName = "preNoteVersion")]
        public string PreNoteVersion { get; set; }

        [JsonProperty(PropertyName = "noteVersion")]
        public string NoteVersion { get; set; }
        
    }

    /// <summary>
    /// Groups a note create request with a list of attachment create models; neither property has a
    /// JSON name attribute.
    /// </summary>
    public class CreateBothNoteAndAttachmentsModel
    {
        /// <summary>
        /// Both members are created here, so neither is null until a caller replaces it.
        /// </summary>
        public CreateBothNoteAndAttachmentsModel() {
            this.Content = new CreateNoteModel();
            this.AttachmentsInfo = new System.Collections.Generic.List<CreateNoteAttachmentModel>();
        }

        public CreateNoteModel Content { get; set; }

        public System.Collections.Generic.List<CreateNoteAttachmentModel> AttachmentsInfo { get; set; }    
    
    }
}
