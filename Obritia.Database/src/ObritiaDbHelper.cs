/*
 * Marks one note as deleted in the local note database and records how that deletion should sync;
 * unknown ids leave the database unchanged.
 */
using System.Data.Linq;
using System.Linq;
using Obritia.Models.DatabaseModels;
using Obritia.Utilities;
using Obritia.Models.SyncModels;
using Obritia.Database.DataAdapter;
using Obritia.Models.NetworkModels;
using Newtonsoft.Json.Linq;

namespace Obritia.Database
{
    public class ObritiaDbHelper
    {
        public static void RemoveNote(string noteId)
        {
            using (var context = new DataContext.ObritiaNoteDataContext(DataContext.ObritiaNoteDataContext.ConnectionString))
            {
                var deleteNote = context.NoteItems.SingleOrDefault(n => n.Id == noteId);

                if (deleteNote == null)
                {
                    return;
                }

                deleteNote.Deleted = true;

                // Any note not pending a Create is queued as a Delete for sync; a pending Create
                // keeps its operation and is passed to DeleteNote instead.
                if (deleteNote.SyncOperation != (int)SyncOperationTypes.Create)
                {
                    deleteNote.SyncOperation = (int)SyncOperationTypes.Delete;
                }
                else
                {
                    context.DeleteNote(noteId);
                }

                // Nothing is written until here, so the Deleted flag and the sync operation are
                // saved together.
                context.SubmitChanges();

            }
        }
    }
}
