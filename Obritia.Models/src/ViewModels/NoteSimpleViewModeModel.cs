/*
 * Holds text pieces and image URLs for a simple note view; both lists are created up front and
 * cannot be replaced from outside.
 */
using System.Collections.Generic;

namespace Obritia.Models.ViewModels
{
    public class NoteSimpleViewModeModel
    {
        public NoteSimpleViewModeModel() {
            ContentCollection = new List<string>();
            ImageUrlCollection = new List<string>();
        }

        public List<string> ContentCollection { get; private set; }

        public List<string> ImageUrlCollection { get; private set; }
    }
}
