/*
 * Posts a byte payload and reports the server's reply as a string. It works in two asynchronous
 * stages, each in its own callback: first it gets the request stream and writes Data, then, only
 * after that stream is closed, it asks for the response. Failures at either stage fill one shared
 * error object and raise the base class's completion event once. Data must be set before starting.
 * In attachment mode Data must already be a multipart body that uses the fixed boundary, since the
 * bytes are written as given.
 */
using System;
using System.IO;
using System.Net;

namespace Obritia.Network.NetworkCommunicator
{
    /// <summary>
    /// 网络提交数据,默认请求成功后返回string
    /// </summary>
    public class ObritiaDataUploadCommunicator : ObritiaNetworkCommunicator<string>
    {
        /// <summary>
        /// Defaults to POST and normal mode. Both can be changed before BeginCommunication is
        /// called.
        /// </summary>
        public ObritiaDataUploadCommunicator(string authToken, string url)
            : base(authToken, url)
        {
            HttpWebRequester.Method = "POST";
            UploadMode = ObritiaDataUploadMode.NormalUploadMode;
        }
        #region Properties

        /// <summary>
        /// The request body, written unchanged. It is required before starting, and an empty array
        /// sends an empty body.
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// 提交模式，不同模式头信息不一样
        /// </summary>
        public ObritiaDataUploadMode UploadMode { get; set; }

        #endregion

        #region Overrides of ObritiaNetworkCommunicator<string>

        protected override void BeginNetworkCommunication()
        {
            // This is thrown before any request starts, so the base BeginCommunication clears its
            // busy flag and rethrows it to the caller.
            if (Data == null)
                throw new ArgumentNullException(@"Data can not be null");
            // Normal mode leaves ContentType as it is already set on the request.
            if (UploadMode == ObritiaDataUploadMode.AttachmentUploadMode)
            {
                // Connection is a restricted header that the request sets itself; HTTP/1.1 keeps
                // the connection alive by default.
                HttpWebRequester.ContentType = @"multipart/form-data; boundary=*****";
            }

            var errorEventArgs = new NetworkEventArgs<string>
            {
                Message = @"Network Error",
                StatusCode = HttpStatusCode.BadRequest,
                Success = false,
                WebExceptionStatus = WebExceptionStatus.UnknownError,
                WebRequestData = null
            };

            // The payload is written inside this callback and the response is requested from
            // within it, so the two stages always run in this order.
            HttpWebRequester.BeginGetRequestStream(delegate(IAsyncResult ar)
            {
                if (!ar.IsCompleted) // 网络没有完成连接时
                {
                    errorEventArgs.Message = @"Request failed";
                    OnNetworkCommunicationCompleted(errorEventArgs);
                    return;
                }

                // This try covers only getting and writing the request stream. The response
                // callback runs later, outside it, so it has its own handlers.
                try
                {
                    using (var requestStream = HttpWebRequester.EndGetRequestStream(ar))
                    {
                        if (!requestStream.CanWrite)
                        {
                            errorEventArgs.Message = @"Stream can not be write";
                            OnNetworkCommunicationCompleted(errorEventArgs);
                            return;
                        }

                        // Writes the whole of Data, from offset 0 through its full length, in one
                        // call.
                        requestStream.Write(Data, 0, Data.Length);
                    }

                    // Started after the using block has closed the request stream, which
                    // HttpWebRequest needs before it sends the request and returns a response.
                    HttpWebRequester.BeginGetResponse(arResponse =>
                    {
                        if (!arResponse.IsCompleted) // 网络没有完成连接
                        {
                            errorEventArgs.Message = @"Network connection breaked.";
                            OnNetworkCommunicationCompleted(errorEventArgs);
                            return;
                        }

                        try
                        {
                            using (var response = (HttpWebResponse) HttpWebRequester.EndGetResponse(arResponse))
                            {
                                // Error statuses such as 500 arrive as a WebException instead.
                                // This branch sees other non-200 codes; for example, 201 is
                                // reported as a failure with StatusCode 201.
                                if (response.StatusCode != HttpStatusCode.OK)
                                {
                                    errorEventArgs.Message = @"Request unknown error";
                                    errorEventArgs.StatusCode = response.StatusCode;
                                    OnNetworkCommunicationCompleted(errorEventArgs);
                                    return;
                                }

                                using (var responseStream = response.GetResponseStream())
                                {
                                    // Unlike the string request communicator, there is no length
                                    // check here, so a 200 reply with an empty body succeeds with
                                    // an empty string.
                                    if (!responseStream.CanRead)
                                    {
                                        errorEventArgs.StatusCode = response.StatusCode;
                                        errorEventArgs.Message = @"Bad response stream";
                                        OnNetworkCommunicationCompleted(errorEventArgs);
                                        return;
                                    }
                                    using (var reader = new StreamReader(responseStream))
                                    {
                                        var args = new NetworkEventArgs<string>
                                        {
                                            WebRequestData = reader.ReadToEnd(),
                                            WebExceptionStatus = WebExceptionStatus.Success,
                                            Success = true,
                                            StatusCode = response.StatusCode,
                                            Message = @"OK"
                                        };
                                        OnNetworkCommunicationCompleted(args);
                                    }
                                }
                            }
                        }
                        catch (WebException webException)
                        {
                            errorEventArgs.Message = webException.Message;
                            // A WebException without a server response, such as a timeout, falls
                            // back to 400.
                            errorEventArgs.StatusCode = StatusCodeOf(webException, HttpStatusCode.BadRequest);
                            errorEventArgs.WebExceptionStatus = webException.Status;
                            errorEventArgs.Success = false;
                            OnNetworkCommunicationCompleted(errorEventArgs);
                        }
                        catch (InvalidOperationException ex)
                        {
                            // This handler and those below record only the exception's message.
                            // StatusCode stays 400 and WebExceptionStatus stays UnknownError.
                            errorEventArgs.Message = ex.Message;
                            OnNetworkCommunicationCompleted(errorEventArgs);
                        }
                        catch (NotImplementedException notImplementedException)
                        {
                            errorEventArgs.Message = notImplementedException.Message;
                            OnNetworkCommunicationCompleted(errorEventArgs);
                        }
                        catch (ArgumentNullException argumentNullException)
                        {
                            // Must come before the ArgumentException handler, because C# rejects a
                            // catch for a derived type placed after one for its base type.
                            errorEventArgs.Message = argumentNullException.Message;
                            OnNetworkCommunicationCompleted(errorEventArgs);
                        }
                        catch (ArgumentException argumentException)
                        {
                            errorEventArgs.Message = argumentException.Message;
                            OnNetworkCommunicationCompleted(errorEventArgs);
                        }
                        catch (Exception ex)
                        {
                            errorEventArgs.Message = ex.Message;
                            OnNetworkCommunicationCompleted(errorEventArgs);
                        }
                    }, null);
                }
                catch (WebException webException)
                {
                    // Request-stage failures get a fixed 400 rather than a code read from the
                    // exception's response.
                    errorEventArgs.Message = webException.Message;
                    errorEventArgs.StatusCode = HttpStatusCode.BadRequest;
                    errorEventArgs.WebExceptionStatus = webException.Status;
                    errorEventArgs.Success = false;
                    OnNetworkCommunicationCompleted(errorEventArgs);
                }
                catch (Exception exception)
                {
                    errorEventArgs.Message = exception.Message;
                    OnNetworkCommunicationCompleted(errorEventArgs);
                }
            }, null);
        }

        #endregion
    }

    /// <summary>
    /// 网络数据提交模式
    /// </summary>
    public enum ObritiaDataUploadMode
    {
        /// <summary>
        /// Sends the request with whatever content type is already set.
        /// </summary>
        NormalUploadMode,
        /// <summary>
        /// Sets a multipart/form-data content type with the fixed boundary; the caller's Data must
        /// be framed to match.
        /// </summary>
        AttachmentUploadMode
    }
}
