/*
 * Request body for creating a note on the server, serialized by Json.NET under the camelCase keys
 * given by JsonProperty. The constructor makes every string empty, Tags an empty list and both
 * flags false, so an unset field still serializes as an empty value and not as null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Obritia.Models.NetworkModels
{
    public class CreateNoteModel
    {
        public CreateNoteModel()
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
        }

        [JsonProperty(PropertyName = "title")]
        public string Title { get; set; }

        [JsonProperty(PropertyName = "categoryId")]
        public string CategoryId { get; set; }
        
        [JsonProperty(PropertyName = "sourceUrl")]
        public string SourceUrl { get; set; }
        
        /// <summary>
        /// Sent as a JSON array. ToCreateNoteModel may replace the default list with null when the
        /// stored tags cannot be parsed.
        /// </summary>
        [JsonProperty(PropertyName = "tags")]
        public List<string> Tags { get; set; }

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
    }
}
