using System;
using System.Net;

namespace Obritia.Network.NetworkCommunicator
{
    /// <summary>
    ///  异步网络连接
    /// </summary>
    /// <typeparam name="TRequestResult">存储服务器返回数据类型</typeparam>
    public abstract class ObritiaNetworkCommunicator<TRequestResult>
    {
        #region Public Variables

        /// <summary>
        /// 网络连接完成事件
        /// </summary>
        public event EventHandler<NetworkEventArgs<TRequestResult>> NetworkCommunicationCompletedEvent;

        /// <summary>
        /// 是否忙
        /// </summary>
        public bool IsBusy { get; private set; }

        /// <summary>
        /// 网络连接的headers
        /// </summary>
        public WebHeaderCollection Headers
        {
            get { return HttpWebRequester.Headers; }
        }

        /// <summary>
        /// 网络连接的方法
        /// </summary>
        public string Method
        {
            get { return HttpWebRequester.Method; }
            set { HttpWebRequester.Method = value; }
        }

        #endregion

        #region Protected Variables

        /// <summary>
        /// 网络连接器
        /// </summary>
        protected HttpWebRequest HttpWebRequester;

        /// <summary>
        /// 当前连接器是否已发出过请求
        /// </summary>
        private bool _requestSent;

        #endregion

        #region Construction

        /// <summary>
        /// 构造器
        /// </summary>
        /// <param name="authToken">认证token</param>
        /// <param name="url">连接地址</param>
        protected ObritiaNetworkCommunicator(string authToken, string url)
        {
            HttpWebRequester = (HttpWebRequest) WebRequest.Create(url);
            HttpWebRequester.Headers["Authorization"] = authToken;
            // The phone buffers responses by default; readers here rely on the stream's Length.
            HttpWebRequester.AllowReadStreamBuffering = true;
        }

        #endregion

        #region Methods

        /// <summary>
        /// 触发网络连接完成事件
        /// </summary>
        /// <param name="e"></param>
        protected void OnNetworkCommunicationCompleted(NetworkEventArgs<TRequestResult> e)
        {
            // Each communication completes once: a second call, such as a failure reported after
            // a completion handler threw, is dropped.
            if (!IsBusy)
                return;
            IsBusy = false;
            NetworkCommunicationCompletedEvent?.Invoke(this, e);
        }

        /// <summary>
        /// 开始通讯
        /// </summary>
        /// <returns></returns>
        public bool BeginCommunication()
        {
            if (IsBusy)
                return false;

            IsBusy = true;
            // A request object is sent only once, so a later communication sends a fresh one with
            // the same address, method and headers.
            if (_requestSent)
            {
                var spentRequester = HttpWebRequester;
                HttpWebRequester = (HttpWebRequest) WebRequest.Create(spentRequester.RequestUri);
                HttpWebRequester.Method = spentRequester.Method;
                HttpWebRequester.Headers = spentRequester.Headers;
                HttpWebRequester.AllowReadStreamBuffering = true;
            }
            _requestSent = true;
            try
            {
                BeginNetworkCommunication();
            }
            catch
            {
                // Nothing was started, so the communicator is free again.
                IsBusy = false;
                throw;
            }
            return true;
        }

        /// <summary>
        /// 中断连接
        /// </summary>
        public void Abort()
        {
            HttpWebRequester.Abort();
        }

        /// <summary>
        /// 网络连接内容，留在子类实现
        /// </summary>
        protected abstract void BeginNetworkCommunication();

        /// <summary>
        /// The status code of the server's refusal carried by a WebException, else the fallback.
        /// </summary>
        protected static HttpStatusCode StatusCodeOf(WebException webException, HttpStatusCode fallback)
        {
            // The error response is disposed once its code is read, which frees its connection.
            using (var errorResponse = webException.Response as HttpWebResponse)
            {
                return errorResponse != null ? errorResponse.StatusCode : fallback;
            }
        }

        #endregion
    }

}
