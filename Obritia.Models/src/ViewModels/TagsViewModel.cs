/*
 * Pairs a tag name with a count for display.
 */
namespace Obritia.Models.ViewModels
{
    public class TagsViewModel
    {
        public string Name { get; set; }

        public int Count { get; set; }
    }
}
