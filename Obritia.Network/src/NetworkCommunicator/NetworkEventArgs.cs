using System;
using System.Net;

namespace Obritia.Network.NetworkCommunicator
{
    /// <summary>
    /// 网络数据返回结果
    /// </summary>
    /// <typeparam name="T">数据类型</typeparam>
    public class NetworkEventArgs<T> : EventArgs
    {
        /// <summary>
        /// 返回的具体数据
        /// </summary>
        public T WebRequestData { get; set; }

        /// <summary>
        /// 是否成功
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// 服务器返回的状态码
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// 网络连接状况
        /// </summary>
        public WebExceptionStatus WebExceptionStatus { get; set; }

        /// <summary>
        /// 获取或设置提示信息
        /// </summary>
        public string Message { get; set; }
    }
}
