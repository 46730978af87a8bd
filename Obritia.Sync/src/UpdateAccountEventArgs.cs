/*
 * Carries the outcome of an account update to AccountUpdatedEvent listeners.
 */
namespace Obritia.Sync
{
    using System;
    using Obritia.Models.NetworkModels;

    public class UpdateAccountEventArgs : EventArgs
    {
        public bool Success { get; set; }
        public GetAccountMetadataModel AccountMetadata { get; set; }
    }
}
