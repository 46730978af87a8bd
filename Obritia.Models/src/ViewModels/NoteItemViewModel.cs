/*
 * One row of a note list: a content summary instead of the full text, flags for attachments,
 * secrecy and importance, and the URL of the first image attachment.
 */
namespace Obritia.Models.ViewModels
{
    public class NoteItemViewModel
    {
        public string Id { get; set; }

        public string CategoryId { get; set; }

        public string Title { get; set; }

        public string ContentSummary { get; set; }

        public bool HasAttachment { get; set; }

        public bool IsSecreted { get; set; }

        public bool IsImportant { get; set; }

        public string UpdateTime { get; set; }

        public string CreateTime { get; set; }

        public bool HasImageAttachment { get; set; }

        public string FirstImageAttachmentUrl { get; set; }
    }
}
