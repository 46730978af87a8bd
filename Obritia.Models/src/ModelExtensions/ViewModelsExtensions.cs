/*
 * Converts an edited NoteContentViewModel back into network models: either a create request for a
 * new note, or a full note model with its attachments. Both return null for a null view model and
 * copy values without transforming them.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using Obritia.Models.DatabaseModels;
using Obritia.Models.NetworkModels;
using Obritia.Models.ViewModels;

namespace Obritia.Models.ModelExtensions
{
    public static class ViewModelsExtensions
    {
        /// <summary>
        /// Only the fields a new note needs are copied. Id, Version, Importance, UpdateTime, UserId
        /// and Attachments are left out; CreateNoteModel.ToNoteItem later supplies a fresh offline
        /// Id, Importance "0" and the current time.
        /// </summary>
        public static CreateNoteModel ToCreateNoteModel(this NoteContentViewModel contentViewModel)
        {
            if (contentViewModel == null) return null;
            CreateNoteModel createNoteModel = new CreateNoteModel()
                                              {
                                                  CategoryId = contentViewModel.CategoryId,
                                                  Content =  contentViewModel.Content,
                                                  CreateTime = contentViewModel.CreateTime,
                                                  Deleted = contentViewModel.Deleted,
                                                  Encrypted = contentViewModel.Encrypted,
                                                  Password = contentViewModel.Password,
                                                  PasswordHint = contentViewModel.PasswordHint,
                                                  Tags = contentViewModel.Tags,
                                                  SourceUrl = contentViewModel.SourceUrl,
                                                  Title = contentViewModel.Title
                                              };

            return createNoteModel;
        }

        public static GetNoteModel ToGetNoteModel(this NoteContentViewModel contentViewModel)
        {
            if (contentViewModel == null) return null;
            // Attachments must not be null; each is mapped through ToGetNoteAttachmentModel.
            // Content stays one joined string rather than chunks, Tags passes the same list
            // reference, and CategoryName and CategoryAccessLevel are not carried over.
            List<GetNoteAttachmentModel> attachments = contentViewModel.Attachments.Select(noteAttachment => noteAttachment.ToGetNoteAttachmentModel()).ToList();
            GetNoteModel getNoteModel = new GetNoteModel()
                                        {
                                            CategoryId = contentViewModel.CategoryId,
                                            Content = contentViewModel.Content,
                                            CreateTime = contentViewModel.CreateTime,
                                            Deleted = contentViewModel.Deleted,
                                            Encrypted = contentViewModel.Encrypted,
                                            Id = contentViewModel.Id,
                                            Version = contentViewModel.Version,
                                            Title = contentViewModel.Title,
                                            Importance = contentViewModel.Importance,
                                            PasswordHint = contentViewModel.PasswordHint,
                                            Password =  contentViewModel.Password,
                                            SourceUrl = contentViewModel.SourceUrl,
                                            UpdateTime = contentViewModel.UpdateTime,
                                            UserId = contentViewModel.UserId,
                                            Tags = contentViewModel.Tags,
                                            Attachments = attachments
                                        };
            return getNoteModel;
        }
    }


}
