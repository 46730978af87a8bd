/*
 * Downloads a URL into memory and reports the bytes through the base class's completion event. The
 * whole body is copied into a memory stream before the event is raised, so a large file is held
 * entirely in memory. A non-200 status or an exception becomes a failure carried by one shared
 * error object.
 */
using System;
using System.IO;
using System.Net;

namespace Obritia.Network.NetworkCommunicator
{
    /// <summary>
    /// 异步下载URL文件，返回的数据为byte[]
    /// </summary>
    public class ObritiaDownloadCommunicator : ObritiaNetworkCommunicator<byte[]>
    {
        public ObritiaDownloadCommunicator(string authToken, string url)
            : base(authToken, url)
        {
            // Adds a fixed cookie to every download, alongside the Authorization header set by the
            // base constructor.
            HttpWebRequester.Headers["Cookie"] = ".iNoteVisiting=true";
        }

        protected override void BeginNetworkCommunication()
        {
            var errorEventArgs = new NetworkEventArgs<byte[]>
            {
                Message = @"Bad request", // 默认网络连接错误
                StatusCode = HttpStatusCode.BadRequest, // 默认400错误
                Success = false,
                WebExceptionStatus = WebExceptionStatus.UnknownError,
                WebRequestData = null
            };

            HttpWebRequester.BeginGetResponse(ar =>
            {
                try
                {
                    // Unlike the other communicators there is no IsCompleted check. EndGetResponse
                    // is called directly, and its failures land in the catches below.
                    using (var response = (HttpWebResponse) HttpWebRequester.EndGetResponse(ar))
                    {
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            errorEventArgs.Message = @"Status code error";
                            errorEventArgs.StatusCode = response.StatusCode;
                            OnNetworkCommunicationCompleted(errorEventArgs);
                            return;
                        }

                        using (var responseStream = response.GetResponseStream())
                        using (var data = new MemoryStream())
                        {
                            // Copies to the end of the body. An empty 200 reply succeeds with a
                            // zero-length array.
                            responseStream.CopyTo(data);
                            // ToArray copies the bytes out, so the result stays valid after the
                            // memory stream is disposed.
                            OnNetworkCommunicationCompleted(new NetworkEventArgs<byte[]>
                            {
                                WebRequestData = data.ToArray(),
                                Message = @"OK",
                                StatusCode = response.StatusCode,
                                Success = true,
                                WebExceptionStatus = WebExceptionStatus.Success
                            });
                        }
                    }
                }
                catch (WebException webException)
                {
                    errorEventArgs.Message = webException.Message;
                    errorEventArgs.WebExceptionStatus = webException.Status;
                    // Uses the server's code when the exception carries a response, such as 403;
                    // otherwise it keeps the default 400.
                    errorEventArgs.StatusCode = StatusCodeOf(webException, errorEventArgs.StatusCode);
                    OnNetworkCommunicationCompleted(errorEventArgs);
                }
                catch (Exception exception)
                {
                    // Also covers failures while copying the body. Only Message changes.
                    errorEventArgs.Message = exception.Message;
                    OnNetworkCommunicationCompleted(errorEventArgs);
                }
            }, null);
        }
    }
}
