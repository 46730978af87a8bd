/*
 * Appends lines to log files in isolated storage under the ObritiaDebug folder, each prefixed with
 * the local time in round-trip ("o") format. A StringBuilder goes to debug.log, and an exception's
 * text goes to the named file. The folder is created on first use, and FileMode.Append creates a
 * missing file.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text;

namespace Obritia.Utilities
{
    /// <summary>
    /// 调试日志，写入独立存储的ObritiaDebug文件夹（ObritiaIsolatedFilesHelper.ClearCacheAsync清空）。
    /// </summary>
    public static class ObritiaDebug
    {
        private const string DebugDir = "ObritiaDebug";
        private const string DefaultLogName = "debug.log";
        /// <summary>
        /// The lock keeps threads of this process from appending to a file at the same time.
        /// </summary>
        private static readonly object LogLock = new object();

        public static void WriteLog(StringBuilder log)
        {
            Append(DefaultLogName, DateTime.Now.ToString("o") + " " + log);
        }

        public static void WriteLog(string fileName, Exception exception)
        {
            Append(fileName, DateTime.Now.ToString("o") + " " + exception);
        }

        private static void Append(string fileName, string text)
        {
            lock (LogLock)
            {
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (!store.DirectoryExists(DebugDir))
                        store.CreateDirectory(DebugDir);
                    using (var writer = new StreamWriter(store.OpenFile(Path.Combine(DebugDir, fileName), FileMode.Append)))
                    {
                        writer.WriteLine(text);
                    }
                }
            }
        }
    }
}
