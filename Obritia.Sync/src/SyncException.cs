/*
 * Lists sync failure kinds; its single value covers authorization problems.
 */
namespace Obritia.Sync
{
    internal enum SyncException
    {
        Unauthorization
    }
}
