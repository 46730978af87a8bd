/*
 * Category as shown in a list, adding a parent flag and a note count to the stored category
 * fields.
 */
namespace Obritia.Models.ViewModels
{
    public class NoteCategoryViewModel
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string ParentId { get; set; }

        public bool IsParentCategory { get; set; }

        public int NotesCount { get; set; }

        public string AccessLevel { get; set; }
    }
}
