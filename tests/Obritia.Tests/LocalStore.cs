using System;
using System.IO.IsolatedStorage;
using Obritia.Database.DataContext;
using Obritia.Models.DatabaseModels;
using Obritia.Models.NetworkModels;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obritia.Tests
{
    /// <summary>
    /// A fresh local database for one test user, removed again when the test ends.
    /// </summary>
    public class LocalStore : IDisposable
    {
        public readonly string UserId = new Random().Next(100000, int.MaxValue).ToString();

        public LocalStore()
        {
            ObritiaNoteDataContext.UserId = UserId;
        }

        public ObritiaNoteDataContext Open(string token = "tok")
        {
            return new ObritiaNoteDataContext(ObritiaNoteDataContext.ConnectionString) { AuthToken = token };
        }

        public static NoteCategory Category(string id, string type = "normal", string parentId = "")
        {
            return new NoteCategory { Id = id, Name = "c" + id, ParentId = parentId, AccessLevel = "private", Type = type, Version = "1" };
        }

        public static GetNoteModel Note(string id, string categoryId, string content = "hello")
        {
            return new GetNoteModel { Id = id, CategoryId = categoryId, Title = "t" + id, Content = content, Version = "1", Importance = "0", CreateTime = "2026-01-01T00:00:00Z", UpdateTime = "2026-01-01T00:00:00Z" };
        }

        public void Dispose()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                var dir = "Database/" + UserId;
                if (store.DirectoryExists(dir))
                {
                    foreach (var file in store.GetFileNames(dir + "/*"))
                        store.DeleteFile(dir + "/" + file);
                    store.DeleteDirectory(dir);
                }
            }
        }
    }
}
