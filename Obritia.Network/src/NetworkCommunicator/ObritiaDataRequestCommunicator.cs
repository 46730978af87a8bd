/*
 * Fetches a URL asynchronously and reports the body as a string through the base class's one-time
 * completion event. One error object is prepared up front, and each failure path overwrites only
 * the fields it knows, so untouched fields keep their defaults. Success needs three things in
 * turn: a 200 status, a readable non-empty body, and no exception while reading it.
 */
using System;
using System.IO;
using System.Net;

namespace Obritia.Network.NetworkCommunicator
{
    /// <summary>
    /// 异步获取网络数据，返回的数据是string类型
    /// </summary>
    public class ObritiaDataRequestCommunicator : ObritiaNetworkCommunicator<string>
    {
        public ObritiaDataRequestCommunicator(string authToken, string formattedUrl)
            : base(authToken, formattedUrl)
        {
        }

        protected override void BeginNetworkCommunication()
        {
            // Every failure path below shares this object. For a non-200 reply only Message and
            // StatusCode change, so WebExceptionStatus still reads UnknownError.
            var errorEventArgs = new NetworkEventArgs<string>
            {
                Message = @"Bad request", // 默认网络连接错误
                StatusCode = HttpStatusCode.BadRequest, // 默认400错误
                Success = false,
                WebExceptionStatus = WebExceptionStatus.UnknownError,
                WebRequestData = null
            };

            // The lambda runs when the response is ready, possibly on another thread, so
            // completion handlers should not assume they run on the caller's thread.
            HttpWebRequester.BeginGetResponse(ar =>
            {
                if (!ar.IsCompleted) // 网络没有完成连接时
                {
                    errorEventArgs.Message = @"Network communication not completed";
                    errorEventArgs.WebExceptionStatus = WebExceptionStatus.ConnectFailure;
                    OnNetworkCommunicationCompleted(errorEventArgs);
                    return;
                }

                try
                {
                    using (var response = (HttpWebResponse) HttpWebRequester.EndGetResponse(ar))
                    {
                        // HttpWebRequest throws a WebException for error statuses such as 404, so
                        // those reach the catch below. This check sees other codes that do not
                        // throw; for example, a 204 reply is reported as a failure with StatusCode
                        // 204.
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            errorEventArgs.Message = @"Status code error";
                            errorEventArgs.StatusCode = response.StatusCode;
                            OnNetworkCommunicationCompleted(errorEventArgs);
                            return;
                        }

                        using (var responseStream = response.GetResponseStream())
                        {
                            // Length is usable because the base constructor turns on read
                            // buffering. A 200 reply with an empty body counts as a failure and
                            // carries StatusCode 200.
                            if (!responseStream.CanRead || responseStream.Length == 0)
                            {
                                errorEventArgs.Message = @"Stream can not read";
                                errorEventArgs.StatusCode = response.StatusCode;
                                OnNetworkCommunicationCompleted(errorEventArgs);
                                return;
                            }

                            // StreamReader decodes as UTF-8 unless the body starts with a
                            // byte-order mark for another encoding.
                            using (var reader = new StreamReader(responseStream))
                            {
                                var args = new NetworkEventArgs<string>
                                {
                                    WebRequestData = reader.ReadToEnd(),
                                    Message = @"OK",
                                    StatusCode = response.StatusCode,
                                    Success = true,
                                    WebExceptionStatus = WebExceptionStatus.Success
                                };

                                OnNetworkCommunicationCompleted(args);
                            }
                        }
                    }
                }
                catch (WebException webException)
                {
                    // StatusCodeOf reads the server's code from the error response when there is
                    // one, such as 404. A failure with no response, such as a refused connection,
                    // keeps the default 400.
                    errorEventArgs.Message = webException.Message;
                    errorEventArgs.WebExceptionStatus = webException.Status;
                    errorEventArgs.StatusCode = StatusCodeOf(webException, errorEventArgs.StatusCode);
                    OnNetworkCommunicationCompleted(errorEventArgs);
                }
                catch (Exception exception)
                {
                    // This also catches an exception thrown by a completion handler invoked above.
                    // The base drops this second report because it cleared its busy flag before
                    // the first one.
                    errorEventArgs.Message = exception.Message;
                    OnNetworkCommunicationCompleted(errorEventArgs);
                }
            }, null);
        }
    }
}
