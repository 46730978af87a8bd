/*
 * Declares the set of note kinds a load can select.
 */
namespace Obritia.BelnoVio
{
    public enum LoadNotesType
    {
        /// <summary>
        /// Value zero, so an uninitialized LoadNotesType equals this member.
        /// </summary>
        DefaultNotes,
        CategoryNotes,
        TagNotes,
        UnSyncNotes,
        StaredNotes,
        EncryptedNotes,
        TrashNotes,
    }
}
