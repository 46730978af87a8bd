/*
 * Stores one user's notebooks, notes, attachments and note text in a local SQL Server Compact file
 * in isolated storage, through LINQ to SQL tables. Setting the static UserId builds the file path
 * and connection string that later instances share, and the constructor creates the folders and
 * database file when they are missing. Network models are turned into rows by a shared JSON
 * adapter and then written as insert-or-update by Id, with child rows linked through their parent
 * note or category. Note HTML is split into chunks of at most 1000 characters keyed by note Id and
 * index, and attachment and image links get the AuthToken appended.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using Obritia.Models.DatabaseModels;
using Obritia.Models.NetworkModels;
using Obritia.Utilities;
using Obritia.Database.DataAdapter;

namespace Obritia.Database.DataContext
{
    /// <summary>
    /// LINQ to SQL context over one user's .sdf file. The file path and connection string are
    /// static, so every instance uses the user last assigned to UserId. Write and delete methods
    /// only queue changes. Apart from DeleteCategory, WriteNote(GetNoteModel) storing the note row
    /// before its contents, and WriteContents storing the removal of old chunks, nothing here
    /// calls SubmitChanges, so callers must submit themselves.
    /// </summary>
    public sealed class ObritiaNoteDataContext : System.Data.Linq.DataContext
    {
        //数据库文件夹
        private const string DbDir = "Database";
        //数据文件名
        private const string DbName = "NotesDb.sdf";
        //数据文件资源路径
        private const string DbResPath = "Resources/NotesDb.sdf";
        //连接文件格式
        private const string ConnectDbStringFormat = "Data Source=isostore:{0}; Max Database Size = 512;";
        /// <summary>
        /// Relative isolated-storage path of the current user's .sdf, set by SetConnectionString;
        /// the existence check and folder creation read it, so it follows whatever UserId was last
        /// assigned.
        /// </summary>
        private static string _dbFilePath;

        /// <summary>
        /// One adapter shared by all instances; each Get*Model overload goes through it to become a
        /// database row before the row-level overload runs.
        /// </summary>
        private static readonly ObritiaDatabaseAdapter DbAdapter = ObritiaDatabaseAdapter.Create(
            DataAdapterType.JsonAdapter
            );
        private static string _userId;
        /// <summary>
        /// Guards the existence check and database creation; C# lock is re-entrant, so
        /// InitDbEnvironment can call IsDatabaseFileExists while already holding it.
        /// </summary>
        private static readonly object EnvironmentLock = new object();
        private static readonly object MonitorLock = new object();
        #region ObritiaNoteDataContext Client API
        #region Argument Operator
        /// <summary>
        /// 连接字符串
        /// </summary>
        public static string ConnectionString { get; private set; }
        /// <summary>
        /// 设置或获取数据库对象是哪个用户的，设置UserId则其ConnectionString属性也同时设置为对应的值
        /// </summary>
        public static string UserId
        {
            get { return _userId; }
            set
            {
                // Assigning UserId recomputes both the path and ConnectionString, so it has to
                // happen before a context is constructed, or the new context checks and creates
                // the previous user's file.
                _userId = value;
                ConnectionString = SetConnectionString(_userId);
            }
        }
        /// <summary>
        ///  获取一个连接属性
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public static string SetConnectionString(string userId = null)
        {
            // The path comes from the static UserId joined by Path.Combine; for example UserId
            // "42" gives Database, 42, NotesDb.sdf and a connection string to that isostore path
            // with a 512 MB size limit.
            string userDir = Path.Combine(DbDir, UserId);
            string filePath = Path.Combine(userDir, DbName);
            // Stored as a side effect so that IsDatabaseFileExists and InitDbEnvironment work on
            // the same file the connection string points to.
            _dbFilePath = filePath;
            string connectionString = string.Format(ConnectDbStringFormat, filePath);
            return connectionString;
        }
        #endregion
        #region Constructor
        /// <summary>
        /// 构造函数。源用户Id为UserId，创建一个属于这个用户的DataContext对象,并在其userId目录下创建一个该用户的数据库。
        /// </summary>
        /// <param name="connection">连接字符串(数据连接对象ConnectionString属性)</param>
        public ObritiaNoteDataContext(string connection)
            : base(connection)
        {
            // Runs on every construction; once the file exists this costs only an isolated-storage
            // lookup.
            InitDbEnvironment();
        }
        #endregion
        #region Get User Table
        /// <summary>
        /// 获取供操作的NoteCategory数据
        /// </summary>
        public Table<NoteCategory> NoteCategories
        {
            // Each table property returns the context's table for that entity; queries on it read
            // stored rows, while inserts and deletes stay pending until SubmitChanges.
            get { return GetTable<NoteCategory>(); }
        }
        /// <summary>
        /// 获取供操作的NoteItem数据
        /// </summary>
        public Table<NoteItem> NoteItems
        {
            get { return GetTable<NoteItem>(); }
        }
        /// <summary>
        /// 获取供操作的Attachment数据
        /// </summary>
        public Table<NoteAttachment> NoteAttachments
        {
            get { return GetTable<NoteAttachment>(); }
        }
        /// <summary>
        /// 获取供操作的NoteContents数据
        /// </summary>
        public Table<NoteContents> NoteContents
        {
            get { return GetTable<NoteContents>(); }
        }
        #endregion
        #region Database File
        /// <summary>
        /// 判断数据库文件（.sdf）是否存在
        /// </summary>
        /// <returns></returns>
        public static bool IsDatabaseFileExists()
        {
            bool isDatabaseExists;
            lock (EnvironmentLock)
            {
                // The store handle is opened and disposed for each check, so no handle is kept
                // between calls.
                using (IsolatedStorageFile destination = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    //判断数据库文件.sdf是否存在
                    isDatabaseExists = destination.FileExists(_dbFilePath);
                }
            }
            return isDatabaseExists;
        }
        /// <summary>
        /// 初始化数据库
        /// </summary>
        public void InitDbEnvironment()
        {
            // Fast path outside the lock, so the common case of an existing file returns without
            // waiting.
            if (IsDatabaseFileExists())
            {
                return;
            }
            lock (EnvironmentLock)
            {
                // Checked again under the lock: another context may have created the file since.
                if (IsDatabaseFileExists())
                {
                    return;
                }
                using (IsolatedStorageFile destination = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // 创建数据库私有存储文件夹（如果不存在的话）
                    if (!destination.DirectoryExists(DbDir))
                    {
                        // The shared root folder is created before the per-user subfolder, which
                        // lives inside it.
                        destination.CreateDirectory(DbDir);
                    }
                    
                    // Directory part of the user's path, for example the Database and 42 folders
                    // for a file at Database, 42, NotesDb.sdf.
                    string path = Path.GetDirectoryName(_dbFilePath);
                    // CreateDatabase below writes the file into this folder, so the folder is
                    // created first when missing.
                    if(path != null && !destination.DirectoryExists(path))
                        destination.CreateDirectory(path);
                    // 创建数据库
                    CreateDatabase();
                }
            }
        }
        /// <summary>
        /// 清空当前用户的本地缓存文件
        /// </summary>
        public static void ClearDatabase()
        {
            // Uses the static ConnectionString, so it clears whichever user UserId currently
            // names; each DeleteCategory call submits its own changes.
            using (ObritiaNoteDataContext dataContext = new ObritiaNoteDataContext(ConnectionString))
            {
                #region 清空所有类别及笔记
                foreach (var category in dataContext.NoteCategories)
                {
                    // Deleting a category also removes each note linked to it, along with that
                    // note's contents and attachments.
                    dataContext.DeleteCategory(category);
                }
                #endregion
            }
        }
        #endregion
        #endregion

        #region WriteNoteCategory NoteCategory表中写入数据
        /// <summary>
        /// 将GetCategoryModel解析后写入NoteCategory表
        /// </summary>
        /// <param name="categoryModel">文件夹笔记本(解析前)</param>
        public void WriteCategory(GetCategoryModel categoryModel)
        {
            // Converts the network model, then reuses the row-level insert-or-update below.
            NoteCategory category = DbAdapter.ParseDataToNoteCategory(categoryModel);
            WriteCategory(category);
        }
        /// <summary>
        /// 将文件夹笔记本添加(更新)到NoteCategory文件夹笔记本表中
        /// </summary>
        /// <param name="categoryModel">文件夹笔记</param>
        public void WriteCategory(NoteCategory categoryModel)
        {
            //判断NoteCategory中是否存在相同Id的记录
            NoteCategory categoryItem;
            WaitFree();
            // SingleOrDefault returns null when no row matches and throws if more than one row
            // shares the Id, so Ids are expected to be unique.
            categoryItem = NoteCategories.SingleOrDefault(c => c.Id == categoryModel.Id);
            SetFree();
            //并更新间。
            if (categoryItem != null)
            {
                // The existing tracked row is updated field by field instead of replaced; Id is
                // left as stored, and a new category is queued with InsertOnSubmit; both are saved
                // on the caller's next SubmitChanges.
                categoryItem.AccessLevel = categoryModel.AccessLevel;
                categoryItem.Name = categoryModel.Name;
                categoryItem.ParentId = categoryModel.ParentId;
                categoryItem.SyncOperation = categoryModel.SyncOperation;
                categoryItem.Type = categoryModel.Type;
                categoryItem.UserId = categoryModel.UserId;
                categoryItem.Version = categoryModel.Version;
            }
            else
            {
                //插入间记录
                NoteCategories.InsertOnSubmit(categoryModel);
            }
        }
        #endregion
        #region DeleteCategory 删除NoteCategory表中的记录
        /// <summary>
        /// 根据间的Id从数据库中删除笔记本对象（逐个删除数据库中对应笔记出的笔记）
        /// </summary>
        /// <param name="categoryId"></param>
        public void DeleteCategory(string categoryId)
        {
            // First throws InvalidOperationException when no category has this Id, unlike the
            // SingleOrDefault lookups elsewhere.
            NoteCategory category = NoteCategories.First(c => c.Id == categoryId);
            DeleteCategory(category);
        }
        /// <summary>
        /// 根据间的Id从数据库中删除笔记本对象（逐个删除数据库中对应笔记出的笔记）
        /// </summary>
        /// <param name="categoryModel"></param>
        public void DeleteCategory(GetCategoryModel categoryModel)
        {
            NoteCategory note;
            WaitFree();
            // As with the string overload, an Id with no stored category makes First throw.
            note = NoteCategories.First(c => c.Id == categoryModel.Id);
            SetFree();
            DeleteCategory(note);
        }
        /// <summary>
        /// 根据类型从数据库中删除NoteCategory文件夹笔记本数据对象(逐个删除该间所有笔记笔记)
        /// </summary>
        /// <param name="categoryModel">文件对象</param>
        public void DeleteCategory(NoteCategory categoryModel)
        {
            // Each note is removed with its contents and attachments before the category row; all
            // these deletions are queued and then saved together by the SubmitChanges below.
            if (categoryModel.NoteItems.Count > 0)
            {
                foreach (var noteItem in categoryModel.NoteItems)
                {
                    DeleteNote(noteItem);
                }
            }
            //间为空或已清空笔记则可删除间。
            NoteCategories.DeleteOnSubmit(categoryModel);
            SubmitChanges();
        }
        #endregion

        #region WriteNote NoteItem表中写入数据
        /// <summary>
        /// 将GetNoteModel解析后写入数据库(NoteItem表中)
        /// </summary>
        /// <param name="noteModel"></param>
        public void WriteNote(GetNoteModel noteModel)
        {
            //将GetNoteModel对象解析为NoteItem数据对象
            NoteItem noteItem = DbAdapter.ParseDataToNoteItem(noteModel);
            // The note is written and submitted first because WriteContents and WriteAttachment
            // look it up with a query, which reads stored rows only, and skip items whose note
            // lookup finds nothing.
            WriteNote(noteItem);
            SubmitChanges();
            // Contents are rebuilt from noteModel.Content; the old chunks are removed and
            // submitted inside WriteContents.
            WriteContents(noteModel);
            // Attachments are only queued here, so the caller still submits them.
            WriteAttachment(noteModel.Attachments);
        }
        /// <summary>
        /// 将笔记添加(更新)到NoteItem笔记表中
        /// </summary>
        /// <param name="noteModel">文件夹笔记</param>
        public void WriteNote(NoteItem noteModel)
        {
            if (noteModel == null)
                return;
            //在数据库中获取这个笔记
            //判断是否存在这个文件间
            NoteCategory noteCategoryItem;
            WaitFree();
            // A note whose CategoryId matches no stored category is moved to the category of Type
            // "default"; for example, with CategoryId "x" missing and a default category "d1"
            // present, the note is saved under "d1".
            noteCategoryItem = NoteCategories.SingleOrDefault(category => category.Id == noteModel.CategoryId);
            SetFree();
            //如果不存在间
            if (noteCategoryItem == null)
            {
                //如果要向默认间中添加笔记。
                WaitFree();
                // SingleOrDefault also throws if more than one category has Type "default".
                noteCategoryItem = NoteCategories.SingleOrDefault(category => category.Type == "default");
                SetFree();
                //如果不存在默认间，则要求新建一个间。
                if (noteCategoryItem == null)
                {
                    // Without any default category the note cannot be placed, so nothing is
                    // written and the caller gets this exception.
                    throw new InvalidOperationException("No category");
                }
                // CategoryId is changed on the passed object, so the caller sees the reassigned
                // category too.
                noteModel.CategoryId = noteCategoryItem.Id;
            }
            //判断NoteItem中是否存在相同Id的记录
            NoteItem note;
            WaitFree();
            // When no row has this Id, the note is added through the resolved category's NoteItems
            // collection, which links it to that category and queues its insert.
            note = NoteItems.SingleOrDefault(n => n.Id == noteModel.Id);
            SetFree();
            //更新
            if (note != null)
            {
                // On update the stored note keeps its existing category, because CategoryId,
                // including any default fallback, is not copied onto the stored row.
                note.ContentChecksum = noteModel.ContentChecksum;
                note.ContentSummary = noteModel.ContentSummary;
                note.CreateTime = noteModel.CreateTime;
                note.Deleted = noteModel.Deleted;
                note.Encrypted = noteModel.Encrypted;
                note.Importance = noteModel.Importance;
                note.Password = noteModel.Password;
                note.PasswordHint = noteModel.PasswordHint;
                note.SourceUrl = noteModel.SourceUrl;
                note.SyncOperation = noteModel.SyncOperation;
                note.Tags = noteModel.Tags;
                note.Title = noteModel.Title;
                note.UpdateTime = noteModel.UpdateTime;
                note.UserId = noteModel.UserId;
                note.Version = noteModel.Version;
            }
            //新建笔记
            else
            {
                //建立间和笔记的直接关系。
                noteCategoryItem.NoteItems.Add(noteModel);
            }
        }
        #endregion
        #region DeleteNote NoteItem表中删除数据
        /// <summary>
        /// 根据笔记的Id删除为Id的NoteItem数据的对象
        /// </summary>
        /// <param name="noteId"></param>
        public void DeleteNote(string noteId)
        {
            // A null or unknown Id is ignored, so a repeated delete just returns.
            if (noteId == null)
                return;
            NoteItem noteToDelete;
            WaitFree();
            noteToDelete = NoteItems.SingleOrDefault(n => n.Id == noteId);
            SetFree();
            if (noteToDelete == null)
                return;
            #region 删除笔记相关联的表
            //删除对应笔记中的笔记项
            if (noteToDelete.NoteAttachments.Count > 0)
            {
                // Child rows are queued for deletion before the note itself, so one SubmitChanges
                // removes the note and the rows pointing at it; they are copied into a queue
                // first, so the loop walks a snapshot rather than the live association set.
                var noteAttachmentQueue = new Queue<NoteAttachment>(noteToDelete.NoteAttachments);
                while (noteAttachmentQueue.Count > 0)
                {
                    var noteAttachment = noteAttachmentQueue.Dequeue();
                    DeleteAttachment(noteAttachment);
                }
            }
            if (noteToDelete.NoteContents.Count > 0)
            {
                // Same snapshot approach for the content chunks; DeleteContents re-reads each by
                // Id before queuing it.
                var noteContentsQueue = new Queue<NoteContents>(noteToDelete.NoteContents);
                while (noteContentsQueue.Count > 0)
                {
                    var content = noteContentsQueue.Dequeue();
                    DeleteContents(content);
                }
            }
            #endregion
            //删除笔记记录
            NoteItems.DeleteOnSubmit(noteToDelete);
        }
        /// <summary>
        /// 根据NoteItem笔记项对象删除对应笔记内的笔记项
        /// </summary>
        /// <param name="noteModel"></param>
        public void DeleteNote(NoteItem noteModel)
        {
            if (noteModel == null)
                return;
            // Re-queries by Id instead of deleting the passed object, so a detached or stale
            // NoteItem still removes the stored row.
            DeleteNote(noteModel.Id);
        }
        #endregion

        #region WriteAttachment NoteAttachment表中写入数据
        /// <summary>
        /// 将NoteAttachmentdData解析后写入数据库
        /// </summary>
        /// <param name="attachmentsModel"></param>
        public void WriteAttachment(IEnumerable<GetNoteAttachmentModel> attachmentsModel)
        {
            // Each attachment is parsed and written on its own, and attachments whose note is not
            // yet stored are skipped by the row-level overload.
            foreach (var attachmentModel in attachmentsModel)
            {
                WriteAttachment(attachmentModel);
            }
        }
        /// <summary>
        /// 将GetNoteAttachmentModel解析后写入数据库
        /// </summary>
        /// <param name="attachmentModel"></param>
        public void WriteAttachment(GetNoteAttachmentModel attachmentModel)
        {
            NoteAttachment attachment = DbAdapter.ParseDataToNoteAttachment(attachmentModel);
            WriteAttachment(attachment);
        }
        /// <summary>
        /// 如果本地笔记项数据库中已存在这个id的笔记项则更新，否则直接添加
        /// </summary>
        /// <param name="attachmentModel">该文件夹的文件类容对象</param>
        public void WriteAttachment(NoteAttachment attachmentModel)
        {
            if (attachmentModel == null)
                return;
            //获取这个对象对应的笔记
            NoteItem note;
            WaitFree();
            // The lookup reads stored rows, so the parent note must already be submitted;
            // WriteNote(GetNoteModel) does that before calling here.
            note = NoteItems.FirstOrDefault(n => n.Id == attachmentModel.NoteId);
            SetFree();
            //如果为空则该文件在数据库中还不存在
            if (note == null)
            {
                // An attachment without a stored note is dropped without error rather than queued.
                return;
            }
            //获取这个笔记项数据，如果已存在则修改，否则增加
            NoteAttachment item;
            WaitFree();
            item = NoteAttachments.FirstOrDefault(a => a.Id == attachmentModel.Id);
            SetFree();
            if (item != null)
            {
                // On update the Url already stored is kept, and the incoming model's Url is not
                // used.
                StringBuilder sb = new StringBuilder(item.Url);
                //NOTE[IMPORT]: Append AuthToken for downloading the attachment.
                if (!item.Url.Contains("?auth="))
                {
                    // The token is added only when the stored Url has no "?auth=" yet, so repeated
                    // updates do not stack tokens.
                    sb.Append("?auth=");
                    sb.Append(AuthToken);
                    // If the appended Url would pass 4000 characters, the stored Url is restored
                    // unchanged; for example, a 3990-character Url plus "?auth=" and a
                    // 20-character token makes 4016, so the 3990-character Url is kept.
                    if (sb.Length > 4000) {
                        sb.Clear();
                        sb.Append(item.Url);
                    }
                }
                item.Checksum = attachmentModel.Checksum;
                item.FileName = attachmentModel.FileName;
                item.FileSize = attachmentModel.FileSize;
                item.LocalFilePath = attachmentModel.LocalFilePath;
                item.NoteVersion = attachmentModel.NoteVersion;
                item.PreNoteVersion = attachmentModel.PreNoteVersion;
                item.SyncOperation = attachmentModel.SyncOperation;
                item.Type = attachmentModel.Type;
                item.UploadTime = attachmentModel.UploadTime;
                // Taken from the builder, so it is either the old Url or the old Url with the
                // token.
                item.Url = sb.ToString();
                item.Version = attachmentModel.Version;
            }
            else
            {
                //在attachmentModel后添加AuthToken(已添加)。
                var url = new StringBuilder(attachmentModel.Url);
                //NOTE[IMPORT]: Append AuthToken for downloading the attachment.
                url.Append("?auth=");
                // A new attachment gets "?auth=" and the token appended to its incoming Url,
                // without the "?auth=" check or length limit used on update.
                url.Append(AuthToken);
                // The changed Url is written back into the passed object, which is then added
                // through the note's NoteAttachments collection to link it and queue its insert.
                attachmentModel.Url = url.ToString();
                //添加到开发的笔记项容器中。
                note.NoteAttachments.Add(attachmentModel);
            }
        }
        #endregion
        #region DeleteAttachment NoteAttachment表中删除数据
        /// <summary>
        /// 从数据库中删除某个文件夹对应的文件容器并保存
        /// </summary>
        /// <param name="attachment">笔记项（笔记项id即为其附件id）</param>
        public void DeleteAttachment(NoteAttachment attachment)
        {
            if (attachment == null)
                return;
            // Each delete overload ends in the string version, which re-reads the row by Id.
            DeleteAttachment(attachment.Id);
        }
        /// <summary>
        /// Deletes by the network model's Id; a null model is ignored.
        /// </summary>
        public void DeleteNoteAttachment(GetNoteAttachmentModel attachment) {
            if (attachment == null) return;
            DeleteAttachment(attachment.Id);
        }
        /// <summary>
        /// A null collection returns at once; each element goes through the single-model path.
        /// </summary>
        public void DeleteAttachment(IEnumerable<GetNoteAttachmentModel> attachments) {
            if (attachments == null) return;
            foreach (var attach in attachments) {
                DeleteNoteAttachment(attach);
            }
        }
        public void DeleteAttachment(IEnumerable<NoteAttachment> attachments)
        {
            if (attachments == null) return;
            foreach (var attach in attachments)
            {
                DeleteAttachment(attach);
            }
        }
        public void DeleteAttachment(IEnumerable<string> attachmentsId)
        {
            if (attachmentsId == null) return;
            foreach (var attachmentId in attachmentsId)
            {
                DeleteAttachment(attachmentId);
            }
        }
        /// <summary>
        /// 从数据库中删除某个文件夹对应的文件容器并保存
        /// </summary>
        /// <param name="attachmentId">笔记项的id（笔记项id即为其附件id）</param>
        public void DeleteAttachment(string attachmentId)
        {
            if (attachmentId == null)
                return;
            NoteAttachment attachment;
            WaitFree();
            // An Id with no stored row is ignored, so deleting an attachment that was never saved
            // does nothing.
            attachment = NoteAttachments.FirstOrDefault(a => a.Id == attachmentId);
            SetFree();
            if (attachment == null)
            {
                return;
            }
            // Only queued; the row disappears at the next SubmitChanges.
            NoteAttachments.DeleteOnSubmit(attachment);
        }
        #endregion

        #region WriteContents NoteContents表中写入数据
        /// <summary>
        /// 解析并将数据写入NoteContent表
        /// </summary>
        /// <param name="noteModel">GetNoteModel数据</param>
        public void WriteContents(GetNoteModel noteModel)
        {
            if (noteModel == null)
                return;
            //删除获取笔记记录数据
            List<NoteContents> oldContents;
            WaitFree();
            // All chunks of the note are loaded into a list before deletion starts.
            oldContents = NoteContents.Where(nc => nc.NoteId == noteModel.Id).ToList();
            SetFree();
            var oldQueue = new Queue<NoteContents>(oldContents);
            while (oldQueue.Count > 0)
            {
                var oldContent = oldQueue.Dequeue();
                DeleteContents(oldContent);
            }
            // The deletions are submitted before the new chunks are written, because the new chunk
            // Ids repeat the old ones and WriteContent would otherwise update rows queued for
            // deletion.
            SubmitChanges();
            //解析开发的笔记数据
            const string imgTag = "<img[^>]+>";
            // The img pattern, src marker, host string and this auth suffix are passed to
            // TextHelper, and the HTML it returns is what gets chunked into Content.
            var auth = new StringBuilder("?auth=");
            auth.Append(AuthToken);
            //将HTML内容中的图片的相对路径获取，然后转换为绝对路径。
            string contentText = TextHelper.InsertStringToHtmlContent(imgTag, noteModel.Content,
                                    "src=\"", "files.note.example", auth.ToString());
            // The tag-free text comes from the original Content, not from the token-bearing HTML,
            // and is chunked alongside it into ContentNoHTML.
            string contentNoHtmlText = TextHelper.RemoveHtmlTag(noteModel.Content);//去除HTML标签后的返回值.去除文本中所有HTML标签。
            //文本长度最大为1000位符
            StringBuilder keySb = new StringBuilder();
            var index = 0;
            // Runs while the HTML remainder is over 1000 characters, each pass cutting the first
            // 1000 into a chunk with Id noteId_index; for example, 2500 characters for note "n1"
            // yield n1_0 and n1_1 of 1000 each here, then n1_2 of 500 after the loop.
            while (contentText.Length > 1000)
            {
                keySb.Clear();
                keySb.Append(noteModel.Id);
                keySb.Append("_");
                keySb.Append(index);
                string contentNoHTML = string.Empty;
                // Plain text is cut only while it too exceeds 1000, so later loop chunks get an
                // empty ContentNoHTML and the rest goes to the final chunk; for example, 1200
                // plain characters give 1000 to n1_0, none to n1_1 and 200 to n1_2.
                if (contentNoHtmlText.Length > 1000)
                {
                    contentNoHTML = contentNoHtmlText.Substring(0, 1000);
                    contentNoHtmlText = contentNoHtmlText.Remove(0, 1000);
                }
                string content = contentText.Substring(0, 1000);
                contentText = contentText.Remove(0, 1000);
                var contentModel = new NoteContents
                {
                    NoteId = noteModel.Id,
                    Id = keySb.ToString(),
                    Content = content,
                    ContentNoHTML = contentNoHTML
                };
                index++;
                WriteContent(contentModel);
            }
            // The final chunk takes the HTML remainder; with 2000 characters the loop cuts once
            // and this chunk holds the second 1000, since exactly 1000 no longer enters the loop.
            keySb.Clear();
            keySb.Append(noteModel.Id);
            keySb.Append("_");
            keySb.Append(index);
            NoteContents contents = new NoteContents
            {
                NoteId = noteModel.Id,
                Id = keySb.ToString(),
                Content = contentText,
                ContentNoHTML = contentNoHtmlText
            };
            WriteContent(contents);
        }
        /// <summary>
        /// 将笔记内容存储到数据库中
        /// </summary>
        /// <param name="noteContentModel">笔记内容对象</param>
        private void WriteContent(NoteContents noteContentModel)
        {
            /*判断符号是否符合存储要求，只有符合要求的才予以存储*/
            if (noteContentModel == null || noteContentModel.Content.Length > 1000 ||
                noteContentModel.ContentNoHTML.Length > 1000)
                return;
            //判断这个笔记项目是否已经存在
            NoteItem noteItem;
            WaitFree();
            // A chunk is stored only if both texts fit in 1000 characters and its note is already
            // saved; otherwise it is dropped without error.
            noteItem = NoteItems.FirstOrDefault(note => note.Id == noteContentModel.NoteId);
            SetFree();
            if (noteItem == null)
            {
                return;
            }
            //判断要添加的	笔记项目的内容是否已经添加到了数据库中
            NoteContents content;
            WaitFree();
            // Looked up by chunk Id; WriteContents has already submitted the old chunks as
            // deleted, so a rewrite normally takes the insert branch.
            content = NoteContents.FirstOrDefault(nc => nc.Id == noteContentModel.Id);
            SetFree();
            if (content == null)
            {
                // Adding to the note's NoteContents links the chunk to the note and queues its
                // insert.
                noteItem.NoteContents.Add(noteContentModel);
            }
            else //更新
            {
                // Only the two text fields are refreshed; NoteId and Id stay as stored.
                content.Content = noteContentModel.Content;
                content.ContentNoHTML = noteContentModel.ContentNoHTML;
            }
        }
        #endregion
        #region DeleteContents NoteContents表中删除数据
        public void DeleteContents(NoteContents noteContentModel)
        {
            if (noteContentModel == null) return;
            NoteContents contents;
            WaitFree();
            // Re-reads the row by Id, so a chunk object not tracked by this context can still be
            // deleted.
            contents = NoteContents.FirstOrDefault(c => c.Id == noteContentModel.Id);
            SetFree();
            if (contents == null)
            {
                return;
            }
            // Queued only; WriteContents submits it, and other callers must submit themselves.
            NoteContents.DeleteOnSubmit(contents);
        }
        #endregion
        public static void WaitFree()
        {
        }
        public static void SetFree()
        {
        }

        /// <summary>
        /// Appended to attachment Urls and passed along for image links in content; a null token
        /// appends nothing, leaving just "?auth=".
        /// </summary>
        public string AuthToken { get; set; }
    }
}
