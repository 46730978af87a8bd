/*
 * Converts between JSON text and objects with Json.NET as extension methods; when the result is a
 * GetNoteModel, its attachments are tied to the note before it is returned.
 */
using System;
using Newtonsoft.Json;

namespace Obritia.Models.Adapter
{
    public static class ObritiaJsonDataAdapter
    {
        public static T ConvertDataToEntity<T>(this string jsonString)
        {
            T result;
            try
            {
                result = JsonConvert.DeserializeObject<T>(jsonString);

                // Each attachment takes the note's Id, whatever noteId its own JSON held.
                if (result is NetworkModels.GetNoteModel)
                {
                    var noteModel = (result as NetworkModels.GetNoteModel);
                    foreach (var attachmentModel in noteModel.Attachments)
                    {
                        attachmentModel.NoteId = noteModel.Id;
                    }
                }
            }
            catch (Exception)
            {
                // Null or malformed input, or an exception in the attachment loop, ends here with
                // default(T), which is null for reference types such as the models.
                result = default(T);
            }

            return result;
        }

        public static string ConvertEntityToJsonString(this object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }
}
