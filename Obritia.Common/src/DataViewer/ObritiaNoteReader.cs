/*
 * Reads one note by id from the local database in a fresh data context per call. The type of the
 * out argument picks the overload, which gives either the stored NoteItem or a
 * NoteContentViewModel built from it.
 */
using System.Linq;
using Obritia.Database.DataContext;
using Obritia.Models.Adapter;
using Obritia.Models.DatabaseModels;
using Obritia.Models.ViewModels;

namespace Obritia.DataViewer
{
    /// <summary>
    /// 读取本地数据库中的一条笔记；不存在时得到null。
    /// </summary>
    public class ObritiaNoteReader
    {
        private readonly string _noteId;

        public ObritiaNoteReader(string noteId)
        {
            _noteId = noteId;
        }

        public void ReadNote(out NoteItem noteItem)
        {
            using (var db = new ObritiaNoteDataContext(ObritiaNoteDataContext.ConnectionString))
            {
                // SingleOrDefault gives null when no row has the id and throws when more than one
                // does.
                noteItem = db.NoteItems.SingleOrDefault(n => n.Id == _noteId);
            }
        }

        public void ReadNote(out NoteContentViewModel noteContentViewModel)
        {
            using (var db = new ObritiaNoteDataContext(ObritiaNoteDataContext.ConnectionString))
            {
                // Built while the context is open: the view model reads the note's category,
                // contents and attachments.
                noteContentViewModel = ViewModelDataAdapter.ToNoteContentViewModel(db.NoteItems.SingleOrDefault(n => n.Id == _noteId));
            }
        }
    }
}
