/*
 * Extension methods on ObritiaNoteDataContext that bring a note's content and attachment rows in
 * line with a server note model, or delete those rows. WriteNoteModelToNoteItem runs in stages,
 * each ending in SubmitChanges: it deletes old content rows, adds the new content pieces to the
 * note, deletes old attachment rows, then updates or adds one attachment per model entry. In that
 * method every submit is wrapped in the static WaitFree and SetFree calls on
 * ObritiaNoteDataContext; the two Delete methods submit without them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Obritia.Database.DataContext;
using Obritia.Models.DatabaseModels;
using Obritia.Models.NetworkModels;
using Obritia.Models.ModelExtensions;
using Obritia.Utilities;

namespace Obritia.Database.Utilities
{
    public static class ObritiaNoteDatabaseUtilities
    {

        public static void WriteNoteModelToNoteItem(this ObritiaNoteDataContext dataContext, GetNoteModel noteModel, NoteItem note, string authToken)
        {
            #region 单线程执行Content
            // Old content rows are deleted and submitted first because the new pieces reuse the
            // same ids, NoteId_00000 upward.
            var delContents = from nc in dataContext.NoteContents
                              where nc.NoteId == noteModel.Id
                              select nc;

            foreach (NoteContents item in delContents)
            {
                dataContext.NoteContents.DeleteOnSubmit(item);
            }
            ObritiaNoteDataContext.WaitFree();
            dataContext.SubmitChanges();
            ObritiaNoteDataContext.SetFree();
            #endregion

            StringBuilder absoluteUri = new StringBuilder("?auth=");
            absoluteUri.Append(authToken);
            // Adds a viewport meta tag before every </head> if the content has one, otherwise at
            // the very start.
            noteModel.Content = noteModel.Content.Contains("</head>") ? noteModel.Content.Replace("</head>", "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0, minimum-scale=1.0, maximum-scale=1.0, user-scalable=no\" /></head>") : noteModel.Content.Insert(0, "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0, minimum-scale=1.0, maximum-scale=1.0, user-scalable=no\" />");
            // Passes the img tag pattern, the src=" prefix, the attachment host and the
            // ?auth=token query to TextHelper.InsertStringToHtmlContent. The result is what gets
            // stored as Content.
            string amendHtml = TextHelper.InsertStringToHtmlContent("<img[^>]+>", noteModel.Content, "src=\"", "attachment-store.example", absoluteUri.ToString());

            // The tag-free text comes from the content after the meta insert, not from amendHtml,
            // so the two strings can differ in length and are cut independently.
            string noHtml = TextHelper.RemoveHtmlTag(noteModel.Content);

            StringBuilder strId = new StringBuilder();
            int i = 0;
            #region 超出1000个字符的部分
            // Cuts 1000-character pieces while more than 1000 characters remain. For example, 2500
            // characters give pieces _00000 and _00001 of 1000 and a final _00002 of 500, while
            // exactly 1000 gives one piece. The text part of a piece is filled only while noHtml
            // exceeds 1000, so with 1200 characters of text, _00000 gets 1000, _00001 gets empty
            // and the final piece gets 200.
            while (amendHtml.Length > 1000)
            {
                strId.Clear();
                strId.Append(noteModel.Id);
                strId.Append("_");
                strId.Append(i.ToString().PadLeft(5, '0'));

                String contentNoHTML = string.Empty;
                if (noHtml.Length > 1000)
                {
                    contentNoHTML = noHtml.Substring(0, 1000);
                    noHtml = noHtml.Remove(0, 1000);
                }

                String contentAmendHTML = amendHtml.Substring(0, 1000);
                amendHtml = amendHtml.Remove(0, 1000);
                NoteContents contents = new NoteContents()
                {
                    NoteId = noteModel.Id,
                    Id = strId.ToString(),
                    Content = contentAmendHTML,
                    ContentNoHTML = contentNoHTML
                };
                i++;
                note.NoteContents.Add(contents);
            }
            #endregion
            // The final piece is always added, even when the remainder is empty.
            strId.Clear();
            strId.Append(noteModel.Id);
            strId.Append("_");
            strId.Append(i.ToString().PadLeft(5, '0'));

            NoteContents nContent = new NoteContents()
            {
                NoteId = noteModel.Id,
                Id = strId.ToString(),
                Content = amendHtml,
                ContentNoHTML = noHtml
            };

            note.NoteContents.Add(nContent);

            #region 单线程

            ObritiaNoteDataContext.WaitFree();
            dataContext.SubmitChanges();
            ObritiaNoteDataContext.SetFree();

            #endregion


            #region 附件解析

            // All attachment rows of the note are removed and submitted before the model's
            // attachments are applied.
            var delAtts = from na in dataContext.NoteAttachments
                          where na.NoteId == noteModel.Id
                          select na;

            foreach (NoteAttachment item in delAtts)
            {
                dataContext.NoteAttachments.DeleteOnSubmit(item);
            }
            ObritiaNoteDataContext.WaitFree();
            dataContext.SubmitChanges();
            ObritiaNoteDataContext.SetFree();
            #endregion

            foreach (GetNoteAttachmentModel getAttach in noteModel.Attachments)
            {

                // The note's id overwrites whatever NoteId the server sent for this attachment.
                getAttach.NoteId = noteModel.Id;

                // Rows for this note were just deleted, so a match is either a row with this Id
                // stored under another note id or one added earlier in this loop. A match is
                // updated in place; otherwise a new entity is built with the auth token and added
                // to the note.
                var attsInDb = (from a in dataContext.NoteAttachments
                                where a.Id == getAttach.Id
                                select a).FirstOrDefault();

                if (attsInDb != null)
                {
                    attsInDb.UpdateFromGetNoteAttachmentModel(getAttach);
                }
                else
                {
                    NoteAttachment attach = getAttach.ToNoteAttachment(authToken);

                    note.NoteAttachments.Add(attach);
                }
                // Submitting after each attachment lets the next lookup see rows inserted in this
                // pass.
                ObritiaNoteDataContext.WaitFree();
                dataContext.SubmitChanges();
                ObritiaNoteDataContext.SetFree();
            }
        }

        /// <summary>
        /// Deletes every content row of the note in one submit.
        /// </summary>
        public static void DeleteContentsEx(this ObritiaNoteDataContext dataContext, NoteItem note)
        {
            foreach (var item in note.NoteContents)
            {
                dataContext.NoteContents.DeleteOnSubmit(item);
            }

            dataContext.SubmitChanges();
        }

        /// <summary>
        /// Deletes every attachment row of the note in one submit.
        /// </summary>
        public static void DeleteAttachmentsEx(this ObritiaNoteDataContext dataContext, NoteItem note)
        {
            foreach (var item in note.NoteAttachments)
            {
                dataContext.NoteAttachments.DeleteOnSubmit(item);
            }

            dataContext.SubmitChanges();
        }
    }
}
