/*
 * Converts models received from the server, or built for a new note, into local database entities.
 * A downloaded note becomes a NoteItem whose HTML is cut into 1000-character NoteContents chunks,
 * whose first image URL is taken from its attachments or its content, and whose attachments are
 * converted with ToNoteAttachment. The note, its attachments and any downloaded category start
 * with SyncOperation None. File URLs carry authentication by having "?auth=" and the given token
 * appended. The GetNoteModel conversion also edits its input: Content gains a viewport tag, and
 * each attachment gets the note's Id and possibly a new Url.
 */
using System.Globalization;
using System;
using System.Collections.Generic;
using Obritia.Models.Adapter;
using Obritia.Models.ConfigurationModels;
using Obritia.Models.DatabaseModels;
using Obritia.Models.NetworkModels;
using Obritia.Utilities;
using Obritia.Models.SyncModels;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;

namespace Obritia.Models.ModelExtensions
{
    public static class NetworkModelsExtensions
    {
        /// <summary>
        /// A category downloaded from the server starts with SyncOperation None.
        /// </summary>
        public static NoteCategory ToNoteCategory(this GetCategoryModel getCategoryModel)
        {
            NoteCategory noteCategory = new NoteCategory()
                                        {
                                            AccessLevel = getCategoryModel.AccessLevel,
                                            Id = getCategoryModel.Id,
                                            Name = getCategoryModel.Name,
                                            ParentId = getCategoryModel.ParentId,
                                            SyncOperation = (int)SyncOperationTypes.None,
                                            Type = getCategoryModel.Type,
                                            UserId = getCategoryModel.UserId,
                                            Version = getCategoryModel.Version,
                                        };
            return noteCategory;
        }
        /// <summary>
        /// authToken defaults to empty, and "?auth=" is then still appended with nothing after it.
        /// Attachments, Content and Tags must be non-null.
        /// </summary>
        public static NoteItem ToNoteItem(this GetNoteModel getNoteModel,string authToken="")
        {
            var hasImageAttachment = false;
            var firstImage = "";
            // Images are found by a substring of the lower-cased file name, so "a.JPG" and
            // "b.jpeg" count too.
            var imageAttachments = getNoteModel.Attachments.Where(a => a.FileName.ToLower().Contains(".jpg") || a.FileName.ToLower().Contains(".jpeg") || a.FileName.ToLower().Contains(".png"));
            hasImageAttachment = imageAttachments.Any();
            if (hasImageAttachment)
            {
                GetNoteAttachmentModel firstAttachment = imageAttachments.FirstOrDefault();
                if (firstAttachment != null) {
                    // The first image attachment's Url gets the token without a check for an
                    // existing auth parameter; this reads the model's Url before the attachment
                    // loop below rewrites it.
                    System.Text.StringBuilder modifiedImageUrl = new System.Text.StringBuilder(firstAttachment.Url);
                    modifiedImageUrl.Append("?auth=");
                    modifiedImageUrl.Append(authToken);
                    firstImage = modifiedImageUrl.ToString();
                }
            }
            else {
	            // With no image attachment, the first <img> tag in the content is matched
	            // case-insensitively, whether its src is quoted with either quote or left
	            // unquoted.
	            var regImg = new Regex(@"<img\b[^<>]*?\bsrc[\s\t\r\n]*=[\s\t\r\n]*[""']?[\s\t\r\n]*(?<imgUrl>[^\s\t\r\n""'<>]*)[^<>]*?/?[\s\t\r\n]*>", RegexOptions.IgnoreCase);
	            var matchImgs = regImg.Match(getNoteModel.Content);
	            if(matchImgs.Success) {
		            var src = new Regex(@"src=""http://\S*""",RegexOptions.IgnoreCase);
		            var srcMatch = src.Match(matchImgs.Value);
		            if(srcMatch.Success && !srcMatch.Value.ToLower().Contains(".gif")) {
			            var matchurl = srcMatch.Value.Replace("\"", "");
			            matchurl =matchurl.Replace("src=", "");
			            // The token is added only to file-store URLs that do not already carry an
			            // auth parameter; other http URLs are used as they are.
			            if(matchurl.Contains("filestore.example") && !matchurl.Contains("?auth=")) {
				            StringBuilder appUrlBuilder = new StringBuilder(matchurl);
				            appUrlBuilder.Append("?auth=");
				            appUrlBuilder.Append(authToken);
				            matchurl = appUrlBuilder.ToString();
			            }
			            hasImageAttachment = true;
			            firstImage = matchurl;
					}
	            }
            }



	        // The checksum and the 25-character summary come from Content as downloaded, before
	        // the viewport tag is added below.
	        NoteItem noteItem = new NoteItem()
            {
                CategoryId = getNoteModel.CategoryId,
                ContentChecksum = getNoteModel.Content.GetHashCode().ToString(),
                ContentSummary = getNoteModel.Content.SubstringNoHtml(25),
                CreateTime = getNoteModel.CreateTime,
                Deleted = getNoteModel.Deleted,
                Encrypted = getNoteModel.Encrypted,
                Id = getNoteModel.Id,
                Importance = getNoteModel.Importance,

                Password = getNoteModel.Password,
                PasswordHint = getNoteModel.PasswordHint,
                SourceUrl = getNoteModel.SourceUrl,
                SyncOperation = (int)SyncOperationTypes.None,
                Tags = getNoteModel.Tags.ConvertEntityToJsonString(),
                Title = getNoteModel.Title,
                UpdateTime = getNoteModel.UpdateTime,
                UserId = getNoteModel.UserId,
                Version = getNoteModel.Version,
                HasImageAttachment = hasImageAttachment,
                FirstImageUrl = firstImage
            };

		    // Each </head> is replaced by a viewport meta tag followed by </head>; if there is no
		    // </head>, the tag goes at the very start. This writes to the caller's model.
		    getNoteModel.Content = getNoteModel.Content.Contains("</head>")? getNoteModel.Content.Replace("</head>", "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0, minimum-scale=1.0, maximum-scale=1.0, user-scalable=no\" /></head>"):getNoteModel.Content.Insert(0, "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0, minimum-scale=1.0, maximum-scale=1.0, user-scalable=no\" />");
            System.Text.StringBuilder authTokenStringBuilder = new StringBuilder("?auth=");
            authTokenStringBuilder.Append(authToken);
    		// The result of InsertStringToHtmlContent, not getNoteModel.Content, is what the
    		// chunks store as HTML.
    		var contentHasImage = TextHelper.InsertStringToHtmlContent("<img[^>]+>", getNoteModel.Content, "src=\"", "filestore.example", authTokenStringBuilder.ToString());

		    // The plain text comes from the content with the viewport tag and is cut on its own
		    // below, whatever the HTML's length.
		    var contentNoHtml=getNoteModel.Content.RemoveHtmlTag();


		    System.Text.StringBuilder noteContentIdSb = new StringBuilder();
		    int newContentIdNo = 0;
		    // Example: Id "n1" with 2500 characters gives n1_00000 (characters 0–999) and n1_00001
		    // (1000–1999) here, then n1_00002 with the last 500 after the loop. Content of exactly
		    // 1000 characters skips the loop.
		    while (contentHasImage.Length > 1000)
		    {
			    noteContentIdSb.Clear();
			    noteContentIdSb.Append(getNoteModel.Id);
			    noteContentIdSb.Append("_");
			    noteContentIdSb.Append(newContentIdNo.ToString().PadLeft(5,'0'));

			    string noHtmlContent=String.Empty;
			    // Plain text is sliced only while it exceeds 1000 characters; after that, loop
			    // chunks get an empty ContentNoHTML and the rest goes to the last chunk. HTML 2500
			    // with plain text 800 puts all 800 in n1_00002. HTML 1500 with plain text 2500
			    // gives n1_00000 the first 1000 and n1_00001 the other 1500.
			    if (contentNoHtml.Length > 1000)
			    {
				    noHtmlContent = contentNoHtml.Substring(0, 1000);
				    contentNoHtml = contentNoHtml.Remove(0, 1000);
			    }
			    string hasImgContent = contentHasImage.Substring(0, 1000);
			    contentHasImage = contentHasImage.Remove(0, 1000);
			    
			    NoteContents noteContents = new NoteContents()
			    {
				    NoteId = getNoteModel.Id,
				    Id = noteContentIdSb.ToString(),
				    Content = hasImgContent,
				    ContentNoHTML = noHtmlContent
			    };
			    newContentIdNo++;
			    noteItem.NoteContents.Add(noteContents);
		    }
			    
		    
		    // The final chunk is always added, even when empty, so every note gets at least one
		    // NoteContents and the ids stay consecutive.
		    noteContentIdSb.Clear();
		    noteContentIdSb.Append(getNoteModel.Id);
		    noteContentIdSb.Append("_");
		    noteContentIdSb.Append(newContentIdNo.ToString().PadLeft(5, '0'));

		    NoteContents lastContents = new NoteContents()
		    {
			    NoteId = getNoteModel.Id,
			    Id = noteContentIdSb.ToString(),
			    Content = contentHasImage,
			    ContentNoHTML = contentNoHtml
		    };
		    noteItem.NoteContents.Add(lastContents);
        


            foreach (var attachmentModel in getNoteModel.Attachments)
            {
                var id = attachmentModel.Id;
                // Each attachment is checked against the whole list. A repeated Id throws
                // InvalidOperationException after earlier attachments were already added to a note
                // that is never returned.
                var repeatedIdList = getNoteModel.Attachments.Where(a => a.Id == id).ToList();
                if (repeatedIdList.Count > 1)
                    throw new InvalidOperationException("Duplicate Id");
                // NoteId is set on the input first because ToNoteAttachment builds LocalId from
                // it.
                attachmentModel.NoteId = getNoteModel.Id;
                NoteAttachment noteAttachment = attachmentModel.ToNoteAttachment(authToken);
                noteItem.NoteAttachments.Add(noteAttachment);
            }
            return noteItem;
        }

        /// <summary>
        /// Appends the token to the attachment Url and stores that Url back on the input. It then
        /// builds LocalId from the note Id, the attachment Id, a hash of the final Url and the
        /// current time.
        /// </summary>
        public static NoteAttachment ToNoteAttachment(this GetNoteAttachmentModel getAttachmentModel,string authToken)
        {
            System.Text.StringBuilder appendedUrlBuilder = new StringBuilder(getAttachmentModel.Url);
            if (!getAttachmentModel.Url.Contains("?auth=")) {
                appendedUrlBuilder.Append("?auth=");
                appendedUrlBuilder.Append(authToken);
                // If adding the token pushes the URL past 4000 characters, the original is kept; a
                // 3996-character URL plus "?auth=" exceeds the limit even with an empty token.
                if (appendedUrlBuilder.Length > 4000) {
                    appendedUrlBuilder.Clear();
                    appendedUrlBuilder.Append(getAttachmentModel.Url);
                }
                // Because the new Url is stored on the model, a later call sees "?auth=" and
                // leaves it alone.
                getAttachmentModel.Url = appendedUrlBuilder.ToString();
            }
            StringBuilder localIdStringBuilder = new StringBuilder(getAttachmentModel.NoteId);
            localIdStringBuilder.Append("_");
            localIdStringBuilder.Append(getAttachmentModel.Id);
            localIdStringBuilder.Append("_");
            localIdStringBuilder.Append(getAttachmentModel.Url.GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture));
            localIdStringBuilder.Append("_");
            // The current time makes LocalId differ when the same attachment is converted twice.
            localIdStringBuilder.Append(DateTime.Now.ToFileTimeUtc());
            NoteAttachment noteAttachment = new NoteAttachment()
            {
                Checksum = getAttachmentModel.CheckSum,
                FileName = getAttachmentModel.FileName,
                FileSize = getAttachmentModel.FileSize,
                Id = getAttachmentModel.Id,
                LocalFilePath = "",
                NoteId = getAttachmentModel.NoteId,
                NoteVersion = getAttachmentModel.NoteVersion,
                PreNoteVersion = getAttachmentModel.PreNoteVersion,
                SyncOperation = (int)SyncOperationTypes.None,
                Type = getAttachmentModel.Type,
                UploadTime = getAttachmentModel.UploadTime,
                Url = getAttachmentModel.Url,
                Version = getAttachmentModel.Version,
                LocalId = localIdStringBuilder.ToString()
            };
            return noteAttachment;
        }

        /// <summary>
        /// Builds a NoteItem for a note created on the device. The Id comes from MakeOfflineNoteId,
        /// Importance is "0", UserId, Version and ContentChecksum are empty, UpdateTime is now, and
        /// no image is recorded. Content must be non-null, and null Tags becomes "[]".
        /// </summary>
        public static NoteItem ToNoteItem(this CreateNoteModel createNoteModel)
        {
            string newId = ObritiaSyncUtilities.MakeOfflineNoteId();
            NoteItem noteItem = new NoteItem
            {
                CategoryId = createNoteModel.CategoryId,
                ContentChecksum = "",
                ContentSummary = createNoteModel.Content.SubstringNoHtml(25),
                CreateTime = createNoteModel.CreateTime,
                Deleted = createNoteModel.Deleted,
                Encrypted = createNoteModel.Encrypted,
                Id = newId,
                Importance = "0",
                Password = createNoteModel.Password,
                PasswordHint = createNoteModel.PasswordHint,
                SourceUrl = createNoteModel.SourceUrl,
                SyncOperation = (int)SyncOperationTypes.None,
                Tags = createNoteModel.Tags == null ? "[]" : createNoteModel.Tags.ConvertEntityToJsonString(),
                Title = createNoteModel.Title,
                UpdateTime = DateTime.Now.ToUtcTimeString(),
                UserId = "",
                Version = "",
                FirstImageUrl = "",
                HasImageAttachment = false
            };


            var contentHtml = createNoteModel.Content;
            // The plain text is cut separately, as for server notes.
            var plainText = createNoteModel.Content.RemoveHtmlTag();

            System.Text.StringBuilder noteContentIdSb = new StringBuilder();
            int newContentIdNo = 0;

            // Same 1000-character cut as above, but chunk ids are not zero-padded ("x_0" up to
            // "x_9", then "x_10"). ContentNoHTML receives the content without its tags.
            while (contentHtml.Length > 1000)
            {
                // Example: Id "x" with 2500 characters gives x_0 and x_1 here, then x_2 with the
                // last 500 after the loop.
                noteContentIdSb.Clear();
                noteContentIdSb.Append(newId);
                noteContentIdSb.Append("_");
                noteContentIdSb.Append(newContentIdNo.ToString());

                string noHtmlContent = String.Empty;
                // As in the server path, plain text is sliced only while it exceeds 1000
                // characters.
                if (plainText.Length > 1000)
                {
                    noHtmlContent = plainText.Substring(0, 1000);
                    plainText = plainText.Remove(0, 1000);
                }
                string htmlContent = contentHtml.Substring(0, 1000);
                contentHtml = contentHtml.Remove(0, 1000);
                
                NoteContents noteContents = new NoteContents()
                {
                    NoteId = newId,
                    Id = noteContentIdSb.ToString(),
                    Content = htmlContent,
                    ContentNoHTML = noHtmlContent
                };
                newContentIdNo++;
                noteItem.NoteContents.Add(noteContents);
            }


            // The last chunk is always added, even when the content is empty.
            noteContentIdSb.Clear();
            noteContentIdSb.Append(newId);
            noteContentIdSb.Append("_");
            noteContentIdSb.Append(newContentIdNo.ToString());

            NoteContents lastContents = new NoteContents()
            {
                NoteId = newId,
                Id = noteContentIdSb.ToString(),
                Content = contentHtml,
                ContentNoHTML = plainText
            };
            noteItem.NoteContents.Add(lastContents);

            return noteItem;
        }
    }
}
