/*
 * Describes a new attachment, including the local path of the file to upload.
 */
namespace Obritia.Models.ViewModels
{
    public class CreateAttachmentViewModel
    {
        public string UploadTime { get; set; }

        public string FileName { get; set; }

        public string NoteId { get; set; }

        public string LocalFilePath { get; set; }
    }
}
