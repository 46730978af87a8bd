/*
 * Static helpers that turn stored note, category and account models into view models.
 * ToNoteItemViewModel builds a list entry with a short preview, and ToNoteContentViewModel
 * rebuilds a whole note by joining its stored content chunks. ToCategoryViewModel counts a
 * category's live notes, and ToAccountViewModel copies account metadata from the network model.
 * None of the methods write back to their inputs, but several dereference related data
 * (NoteAttachments, NoteContents, NoteCategory, NoteItems), which must therefore be non-null.
 */
using System;
using Obritia.Models.ConfigurationModels;
using Obritia.Models.DatabaseModels;
using Obritia.Models.NetworkModels;
using Obritia.Models.SyncModels;
using Obritia.Models.ViewModels;
using Obritia.Utilities;
using System.Linq;

namespace Obritia.Models.Adapter
{
    public static class ViewModelDataAdapter
    {
        /// <summary>
        /// noteItem, its ContentSummary and its NoteAttachments are dereferenced here, so none of
        /// them may be null.
        /// </summary>
        public static NoteItemViewModel ToNoteItemViewModel(this NoteItem noteItem)
        {

            // An encrypted note shows a fixed placeholder whatever its summary holds; otherwise
            // the stored summary is shown, or a second placeholder when it is empty. HasAttachment
            // counts only attachments whose Type is exactly "attachment". IsImportant is true for
            // any Importance other than "0", such as "1", "" or null.
            NoteItemViewModel noteViewModel = new NoteItemViewModel
            {
                Id = noteItem.Id,
                CategoryId = noteItem.CategoryId,

                ContentSummary = noteItem.Encrypted
                                     ? "该笔记已加密"
                                     : (noteItem.ContentSummary.Length > 0
                                            ? noteItem.ContentSummary
                                            : "无预览内容"),
                HasAttachment =
                    noteItem.NoteAttachments.Count(a => a.Type == "attachment") > 0,
                IsSecreted = noteItem.Encrypted,
                Title = noteItem.Title,
                UpdateTime = noteItem.UpdateTime,
                CreateTime = noteItem.UpdateTime.ToFriendlyTime(),
                IsImportant = noteItem.Importance != "0",
                HasImageAttachment = noteItem.HasImageAttachment,
                FirstImageAttachmentUrl = noteItem.FirstImageUrl,
            };
            return noteViewModel;
        }


        /// <summary>
        /// Returns null for a null note; otherwise NoteCategory, Tags, NoteAttachments and
        /// NoteContents must be non-null. Tags is stored as a string and converted back to a list
        /// of strings here.
        /// </summary>
        public static NoteContentViewModel ToNoteContentViewModel(NoteItem noteItem)
        {
            if (noteItem == null) return null;

            NoteContentViewModel contentViewModel = new NoteContentViewModel()
                                                    {
                                                        CategoryId = noteItem.CategoryId,
                                                        Id = noteItem.Id,
                                                        Attachments = noteItem.NoteAttachments.ToList(),
                                                        Title = noteItem.Title,
                                                        Tags =
                                                            noteItem.Tags.ConvertDataToEntity
                                                            <System.Collections.Generic.List<string>>(),
                                                        CategoryName = noteItem.NoteCategory.Name,
                                                        CategoryAccessLevel = noteItem.NoteCategory.AccessLevel,
                                                        Encrypted = noteItem.Encrypted,
                                                        Password = noteItem.Password,
                                                        CreateTime = noteItem.CreateTime,
                                                        Deleted = noteItem.Deleted,
                                                        PasswordHint = noteItem.PasswordHint,
                                                        SourceUrl = noteItem.SourceUrl,
                                                        Version = noteItem.Version,
                                                        Importance = noteItem.Importance,
                                                        UpdateTime = noteItem.UpdateTime,
                                                        UserId = noteItem.UserId
                                                    };

            // The full HTML is rebuilt by appending the chunks in the order NoteContents
            // enumerates them; for example, chunks of 1000, 1000 and 500 characters give 2500.
            // Only Content is joined, and ContentNoHTML is not used.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (NoteContents noteContents in noteItem.NoteContents)
            {
                sb.Append(noteContents.Content);
            }
            contentViewModel.Content = sb.ToString();
            return contentViewModel;
        }


        /// <summary>
        /// A category with an empty ParentId is treated as top level, and ParentId must not be
        /// null. NotesCount leaves out deleted notes and notes marked Delete.
        /// </summary>
        public static NoteCategoryViewModel ToCategoryViewModel(NoteCategory category)
        {
            NoteCategoryViewModel categoryViewModel = new NoteCategoryViewModel()
                                                      {
                                                          Id = category.Id,
                                                          AccessLevel = category.AccessLevel,
                                                          ParentId = category.ParentId,
                                                          IsParentCategory = category.ParentId.Length <= 0,
                                                          Name = category.Name,
                                                          NotesCount =
                                                              category.NoteItems.Where(
                                                                  n => !n.Deleted && n.SyncOperation != (int)SyncOperationTypes.Delete).Count()
                                                      };
            return categoryViewModel;
        }
        /// <summary>
        /// Returns null for null input; otherwise six fields are copied unchanged.
        /// </summary>
        public static UserAccountInfoViewModel ToAccountViewModel(GetAccountMetadataModel accountModel)
        {
            if (accountModel == null) return null;
            UserAccountInfoViewModel accountViewModel = new UserAccountInfoViewModel()
                                                        {
                                                            CanLogin = accountModel.CanLogin,
                                                            IsVip = accountModel.IsVip,
                                                            NickName = accountModel.NickName,
                                                            TotalQuota = accountModel.TotalQuota,
                                                            UsedQuota = accountModel.UsedQuota,
                                                            UserId = accountModel.UserId
                                                        };
            return accountViewModel;
        }
    }
}
