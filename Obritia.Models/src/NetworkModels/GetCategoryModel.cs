/*
 * Category as the server returns it, read and written by Json.NET under the keys in JsonProperty;
 * UpdateFromGetNoteCategoryModel copies it onto a local category. Strings default to empty and
 * UserId to 0.
 */
using System;
using Newtonsoft.Json;

namespace Obritia.Models.NetworkModels
{
    public class GetCategoryModel
    {
        public GetCategoryModel()
        {
            Name = "";
            ParentId = "";
            AccessLevel = "";
            Id = "";
            UserId = 0;
            Type = "";
            Version = "";
        }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "parentId")]
        public string ParentId { get; set; }

        [JsonProperty(PropertyName = "accessLevel")]
        public string AccessLevel { get; set; }

        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        /// <summary>
        /// UserId is a 64-bit number here, while GetNoteModel carries it as a string.
        /// </summary>
        [JsonProperty(PropertyName = "userId")]
        public Int64 UserId { get; set; }

        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }

        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }
    }
}
