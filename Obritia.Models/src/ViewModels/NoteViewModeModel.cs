/*
 * Pairs a display title with the NoteContentViewMode value it selects.
 */
using Obritia.Models.ConfigurationModels;

namespace Obritia.Models.ViewModels
{
    public class NoteViewModeModel
    {
        public string ModeTitle { get; set; }
        public NoteContentViewMode ViewMode { get; set; }
    }
}
