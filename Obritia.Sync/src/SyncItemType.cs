/*
 * Names the two item kinds that sync handles: categories and notes.
 */
namespace Obritia.Sync
{
    public enum SyncItemType
    {
        Category,
        Note
    }
}
