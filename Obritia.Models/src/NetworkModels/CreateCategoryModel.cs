/*
 * Request body for creating a category, serialized with camelCase JSON keys; the constructor sets
 * each string to empty so an unset field serializes as "" rather than null.
 */
using Newtonsoft.Json;

namespace Obritia.Models.NetworkModels
{
    public class CreateCategoryModel
    {
        public CreateCategoryModel()
        {
            Name = "";
            ParentId = "";
            AccessLevel = "";
        }

        [JsonProperty(PropertyName = "accessLevel")]
        public string AccessLevel { get; set; }
        
        [JsonProperty(PropertyName = "parentId")]
        public string ParentId { get; set; }
        
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
    }
}
