/*
 * Metadata sent as the "attachment" form field when a file is uploaded; JsonProperty maps each
 * property to its JSON key, and the constructor makes every field an empty string so none
 * serializes as null.
 */
using System;
using Newtonsoft.Json;

namespace Obritia.Models.NetworkModels
{
    public class CreateNoteAttachmentModel
    {
        public CreateNoteAttachmentModel()
        {
            NoteId = "";
            FileName = "";
            Type = "";
            UploadTime = "";
        }

        [JsonProperty(PropertyName = "noteId")]
        public string NoteId { get; set; }

        [JsonProperty(PropertyName = "filename")]
        public string FileName { get; set; }

        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }

        [JsonProperty(PropertyName = "uploadTime")]
        public string UploadTime { get; set; }
    }
}
