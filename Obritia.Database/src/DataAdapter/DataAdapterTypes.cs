/*
 * Enumerations of adapter formats and of the entity kinds that server data maps to.
 */
namespace Obritia.Database.DataAdapter
{
    public enum DataAdapterType
    {
        JsonAdapter
    }

    public enum DataMappingType
    {
        CategoryType,
        NoteItemType,
        NoteAttachmentType
    }
}
