/*
 * Row for an attachment list: an open file stream, display strings including a text FileSize, and
 * a selection flag.
 */
using System.IO;

namespace Obritia.Models.ViewModels
{
   public class AttachmentListViewModel
    {
        public Stream FileStream { get; set; }
        
        public string AttachmentName { get; set; }

        public string FileType { get; set; }

        public string FileSize { get; set; }
        
        public bool IsSelected { get; set; }
    }
}
