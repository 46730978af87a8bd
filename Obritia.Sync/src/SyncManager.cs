/*
 * Event argument types for sync notifications: one carries the item type, operation type and item
 * in progress, while the completion type carries no data.
 */
using System;

using Obritia.Utilities;
using Obritia.Sync;
using Obritia.Models;
using Obritia.Network;
using Obritia.Database;

namespace Obritia.Sync
{
    public class SyncInProgressEventArgs : EventArgs
    {
        public SyncItemType ItemType { get; set; }
        public Obritia.Models.SyncModels.SyncOperationTypes OperationType { get; set; }
        public object Item { get; set; }
    }

    public class SyncCompletedEventArgs : EventArgs
    {
    }
}
