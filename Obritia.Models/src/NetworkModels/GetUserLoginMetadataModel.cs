/*
 * Holds login results for a user, including the token and quotas; without JsonProperty attributes,
 * Json.NET uses the property names themselves as keys.
 */
using System;

namespace Obritia.Models.NetworkModels
{
    public class GetUserLoginMetadataModel
    {
        public string Id { get; set; }

        public string Nickname { get; set; }

        public string Token { get; set; }

        public string Status { get; set; }

        public bool IsVip { get; set; }

        public Int64 TotalQuota { get; set; }

        public Int64 UsedQuota { get; set; }
    }
}
