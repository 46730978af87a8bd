/*
 * Chooses a list template per item: notes with an image attachment get ImageNoteDataTemplate,
 * other notes NormalNoteDataTemplate, and non-note items go to the base selector.
 */
using System.Windows;
using System.Windows.Controls;
using Obritia.Utilities;
using Obritia.Models.ViewModels;

namespace Obritia.BelnoVio.Utilities
{
    public class ObritiaLastNotesDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate NormalNoteDataTemplate { get; set; }
        public DataTemplate ImageNoteDataTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // A null item also fails this test and goes to the base selector.
            if (!(item is NoteItemViewModel))
            {
                return base.SelectTemplate(item, container);
            }

            NoteItemViewModel n = item as NoteItemViewModel;

            // If the matching template property was never set, null is returned.
            if (n.HasImageAttachment)
                return ImageNoteDataTemplate;

            return NormalNoteDataTemplate;
        }
    }
}
