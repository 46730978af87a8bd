/*
 * Gives "offline_" followed by a new GUID as 32 hex digits without hyphens.
 */
using System;

namespace Obritia.Utilities
{
    public static class ObritiaSyncUtilities
    {
        /// <summary>
        /// 离线新建笔记的本地Id，同步上传后由服务器的Id取代。
        /// </summary>
        public static string MakeOfflineNoteId()
        {
            return "offline_" + Guid.NewGuid().ToString("N");
        }
    }
}
