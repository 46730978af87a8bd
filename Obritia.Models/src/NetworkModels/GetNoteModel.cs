/*
 * Full note as exchanged with the server, using the camelCase JSON keys from JsonProperty.
 * Deserializing it through ConvertDataToEntity sets each attachment's NoteId to Id.
 * UpdateFromGetNoteModel turns it into a local note, splitting Content into chunks and editing
 * Content and the attachments in place. The constructor gives empty strings and empty Tags and
 * Attachments lists, so code that walks these lists works on a freshly made model.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Obritia.Models.NetworkModels
{
    public class GetNoteModel
    {
        public GetNoteModel()
        {
            Title = "";
            CategoryId = "";
            SourceUrl = "";
            Tags = new List<string>();
            Content = "";
            CreateTime = "";
            Deleted = false;
            Encrypted = false;
            Password = "";
            PasswordHint = "";
            Id = "";
            UserId = "";
            Version = "";
            UpdateTime= "";
            Importance = "";
            Attachments = new List<GetNoteAttachmentModel>();
        }

        [JsonProperty(PropertyName = "title")]
        public string Title { get; set; }

        [JsonProperty(PropertyName = "categoryId")]
        public string CategoryId { get; set; }

        [JsonProperty(PropertyName = "sourceUrl")]
        public string SourceUrl { get; set; }

        [JsonProperty(PropertyName = "tags")]
        public List<string> Tags { get; set; }

        /// <summary>
        /// The whole HTML body in one string; locally it is stored split into chunks of at most
        /// 1000 characters.
        /// </summary>
        [JsonProperty(PropertyName = "content")]
        public string Content { get; set; }

        [JsonProperty(PropertyName = "createTime")]
        public string CreateTime { get; set; }

        [JsonProperty(PropertyName = "deleted")]
        public bool Deleted { get; set; }

        [JsonProperty(PropertyName = "encrypted")]
        public bool Encrypted { get; set; }

        [JsonProperty(PropertyName = "password")]
        public string Password { get; set; }

        [JsonProperty(PropertyName = "passwordHint")]
        public string PasswordHint { get; set; }

        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "userId")]
        public string UserId { get; set; }

        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }

        [JsonProperty(PropertyName = "updateTime")]
        public string UpdateTime { get; set; }

        [JsonProperty(PropertyName = "importance")]
        public string Importance { get; set; }

        /// <summary>
        /// Each entry's NoteId is overwritten with this note's Id on deserialization and again in
        /// UpdateFromGetNoteModel.
        /// </summary>
        [JsonProperty(PropertyName = "attachments")]
        public List<GetNoteAttachmentModel> Attachments { get; set; }
    }
}
