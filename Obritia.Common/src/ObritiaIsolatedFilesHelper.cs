/*
 * Empties two isolated-storage folders, the image cache and the debug output, for the
 * application's current user. ClearCacheAsync runs DeleteDirFiles on each folder in one background
 * task, and DeleteDirFiles removes files but leaves the folders and any subfolders in place.
 */
using System.IO;
using System.Threading.Tasks;
using System.IO.IsolatedStorage;

namespace Obritia.Common
{
    public class ObritiaIsolatedFilesHelper
    {
        #region props
        private const string ObritiaImagesCacheDir="Images";
        private const string ObritiaDebugDir="ObritiaDebug";
        #endregion

        #region helper methods
        private static void DeleteDirFiles(string dir)
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (store.DirectoryExists(dir))
                {
                    // A missing folder is skipped. The pattern matches every file directly inside
                    // dir.
                    var pattern = Path.Combine(dir, "*.*");
                    var fileNames = store.GetFileNames(pattern);

                    foreach (var filename in fileNames)
                    {
                        // GetFileNames returns bare names, so each one is joined with dir again
                        // before it is deleted.
                        var append = Path.Combine(dir, filename);
                        store.DeleteFile(append);
                    }
                }
            }
        }
        #endregion

        #region clear caches
        /// <summary>
        /// Clear All caches
        /// </summary>
        public async static void ClearCacheAsync()
        {
            // The task is started but not awaited, so the method returns before the files are
            // gone.
            Task.Run(()=>
                {
                    DeleteDirFiles(ObritiaImagesCacheDir);
                    DeleteDirFiles(ObritiaDebugDir);
                });
        }
        #endregion
    }
}
