/*
 * Holds the server addresses and the endpoint URL templates built from them. Each template joins a
 * host and a path once, when the type is initialized. Placeholders left in a path are filled in
 * later by the caller with string.Format.
 */
namespace Obritia.Network
{
    /// <summary>
    /// Every member is static, so the class is used through its type name.
    /// </summary>
    public class ObritiaUrl
    {
        #region 服务器

        /// <summary>
        /// Declared before the templates that use it. Static fields initialize in textual order, so
        /// moving this below them would leave it null while they are built.
        /// </summary>
        public static readonly string ObritiaHost = @"http://sync.note.example";

        /// <summary>
        /// The report template at the end joins this host instead of the main one.
        /// </summary>
        public static readonly string ObritiaReportHost = @"http://exp.note.example";

        #endregion

        #region 网络数据格式化api

        // 获取元数据
        public static readonly string ObritiaGetAccountMetaDataUrl = string.Format("{0}{1}", ObritiaHost,
                                                                                 "/v1/account/metadata?newrequest={0}");

        /// <summary>
        /// Format inserts the path argument as it stands, so its "{0}" survives as a placeholder
        /// for a second Format; for example, Format(url, 1) gives an address ending in
        /// "?newrequest=1". Templates with two placeholders take their arguments in order, {0} then
        /// {1}, and a template with none, such as the one for fetching several notes, is used as it
        /// is.
        /// </summary>
        public static readonly string ObritiaGetAllNotesMetaDataUrl = string.Format("{0}{1}", ObritiaHost,
                                                                                  "/v1/metadata?newrequest={0}");
        // 获取分类

        public static readonly string ObritiaGetAllCategoriesMetaDataUrl = string.Format("{0}{1}", ObritiaHost,
                                                                                       "/v1/note-categories?newrequest={0}");

        // 获取metadata与分类
        public static readonly string ObritiaGetAllNotesMetadataCategoriesUrl = string.Format("{0}{1}", ObritiaHost,
                                                                                            "/v1/metadata-and-note-categories?newrequest={0}");

        /********************************
         * 
         *          分类操作
         * 
         ********************************/
        // 创建分类
        public static readonly string ObritiaCreateNoteCategoryUrl = string.Format("{0}{1}", ObritiaHost,
                                                                                 "/v1/note-category");

        // 更新分类
        public static readonly string ObritiaUpdateNoteCategoryUrl = string.Format("{0}{1}", ObritiaHost,
                                                                                 "/v1/note-category/{0}");

        // 删除一个分类
        public static readonly string ObritiaDeleteNoteCategoryUrl = string.Format("{0}{1}", ObritiaHost,
                                                                                 "/v1/note-category/{0}");

        /*********************************
         * 
         *         便签网络数据api
         * 
         *********************************/
        // 创建一个便签
        public static readonly string ObritiaCreateNoteUrl = string.Format("{0}{1}", ObritiaHost,
                                                                         "/v1/note");

        // 获取一个指定便签的内容
        public static readonly string ObritiaGetNoteUrl = string.Format("{0}{1}", ObritiaHost,
                                                                      "/v1/note/{0}?newrequest={1}");

        // 一次性获取指定notes的数据
        public static readonly string ObritiaGetNotesOneTimeUrl = string.Format("{0}{1}", ObritiaHost,
                                                                              "/v1/notes/");

        // 删除一个便签
        public static readonly string ObritiaDeleteNoteUrl = string.Format("{0}{1}", ObritiaHost,
                                                                         "/v1/note/{0}");

        // 更新一个便签
        public static readonly string ObritiaUpdateNoteUrl = string.Format("{0}{1}", ObritiaHost,
                                                                         "/v1/note/{0}");

        // 创建一个附件
        public static readonly string ObritiaCreateNoteAttachmentUrl = string.Format("{0}{1}", ObritiaHost,
                                                                                   "/v1/note-attachment");

        // 删除一个附件
        public static readonly string ObritiaDeleteNoteAttachmentUrl = string.Format("{0}{1}", ObritiaHost,
                                                                                   "/v1/note-attachment/{0}");

        // 发送邮件
        public static readonly string ObritiaSendMailUrl = string.Format("{0}{1}", ObritiaHost, "/v1/email");

        // 数据报告
        public static readonly string ObritiaReportDataUrl = string.Format("{0}{1}", ObritiaReportHost, "/v1/report?ticket={0}");

        #endregion
    }

    /// <summary>
    /// No values are given, so the members are 0, 1 and 2 in declaration order, and reordering them
    /// changes those values.
    /// </summary>
    public enum ObritiaNetworkDataType
    {
        ObritiaGetNoteModel,
        ObritiaGetCategoriesModel,
        ObritiaGetNoteAttachmentsModel
    }
}
