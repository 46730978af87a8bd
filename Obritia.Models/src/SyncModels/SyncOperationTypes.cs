using Newtonsoft.Json;

using Obritia.Models.DatabaseModels;
using System.Data.Linq;

namespace Obritia.Models.SyncModels
{
    /// <summary>
    /// Represents the operation types of the synchronizing.
    /// </summary>
    public enum SyncOperationTypes
    {
        /// <summary>
        /// Zero, so an unset field reads as no operation.
        /// </summary>
        None = 0,
        Create = 1,
        Update = 2,
        Delete = 3
    }
}
