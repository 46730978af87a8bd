/*
 * Runs the notes server in-process for the tests, with helpers to call it as another device and to
 * drive one client sync until it completes. The first use of Proxy starts the server on a free
 * loopback port and routes both the test HttpClient and the process-wide default web proxy through
 * it. Send builds and sends the raw request, and Send<T>, SignIn and UploadAttachment parse its
 * JSON reply. Sync and Wait block the test thread until the controller raises its completion
 * event.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Obritia.Models.NetworkModels;
using ObritiaServer;

namespace Obritia.Tests
{
    /// <summary>
    /// The notes server replacement, started once in-process on a free loopback port, with the
    /// default proxy pointed at it so the client's own hosts reach it.
    /// </summary>
    public static class TestServer
    {
        private static readonly Lazy<WebProxy> Proxy = new Lazy<WebProxy>(() =>
        {
            // Binding port 0 lets the OS choose a free port, which is read back from LocalEndpoint
            // and released so the server can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new NotesServer().Start(port);
            var proxy = new WebProxy("http://127.0.0.1:" + port);
            // Runs once, inside the Lazy factory, on the first access to Proxy.Value.
            WebRequest.DefaultWebProxy = proxy;
            return proxy;
        });

        public static GetUserLoginMetadataModel SignIn(string name = null)
        {
            // Without a name, a GUID in "N" form (32 hex digits) is used as the account name. The
            // reply is parsed as login metadata, which includes Token.
            var text = Send("GET", "http://sync.note.example/account/windowsphone/login?name=" + Uri.EscapeDataString(name ?? Guid.NewGuid().ToString("N")) + "&password=pw", null, null);
            return JsonConvert.DeserializeObject<GetUserLoginMetadataModel>(text);
        }

        /// <summary>
        /// One request as another device would send it; the body of a non-success reply throws.
        /// </summary>
        public static string Send(string method, string url, string token, object body, string contentType = "application/json", params string[] headers)
        {
            using (var client = new HttpClient(new HttpClientHandler { Proxy = Proxy.Value, UseProxy = true }))
            {
                var request = new HttpRequestMessage(new HttpMethod(method), url);
                // The token is sent as the raw Authorization value, with no scheme prefix.
                if (token != null) request.Headers.TryAddWithoutValidation("Authorization", token);
                // Headers are read as name and value pairs. With an odd count, the last entry is
                // ignored because the loop needs i + 1.
                for (var i = 0; i + 1 < headers.Length; i += 2) request.Headers.TryAddWithoutValidation(headers[i], headers[i + 1]);
                if (body != null)
                {
                    // A byte array is sent as is, as UploadAttachment does for its multipart body.
                    // Any other object is serialized to JSON and encoded as UTF-8.
                    var bytes = body as byte[] ?? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                    request.Content = new ByteArrayContent(bytes);
                    request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                }
                var response = client.SendAsync(request).Result;
                // The body is read before the status check so error text goes into the exception,
                // for example a 404 reply gives a message starting "404 ".
                var text = response.Content.ReadAsStringAsync().Result;
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException((int)response.StatusCode + " " + text);
                return text;
            }
        }

        public static T Send<T>(string method, string url, string token, object body, params string[] headers)
        {
            return JsonConvert.DeserializeObject<T>(Send(method, url, token, body, "application/json", headers));
        }

        public static GetNoteAttachmentModel UploadAttachment(string token, string noteId, string fileName, byte[] file)
        {
            // Multipart body with boundary "*****": a form part named attachment holding the JSON
            // metadata, then the file part. The closing boundary is followed by "--".
            var head = "--*****\r\nContent-Disposition: form-data; name=\"attachment\"\r\n\r\n" +
                       JsonConvert.SerializeObject(new CreateNoteAttachmentModel { NoteId = noteId, FileName = fileName, Type = "file", UploadTime = "t" }) +
                       "\r\n--*****\r\nContent-Disposition: form-data; name=\"file\"; filename=\"f\"\r\nContent-Type: application/octet-stream\r\n\r\n";
            var body = new System.IO.MemoryStream();
            body.Write(Encoding.UTF8.GetBytes(head));
            body.Write(file);
            body.Write(Encoding.UTF8.GetBytes("\r\n--*****--"));
            var text = Send("POST", "http://sync.note.example/v1/note-attachment", token, body.ToArray(), "multipart/form-data; boundary=*****");
            return JsonConvert.DeserializeObject<GetNoteAttachmentModel>(text);
        }

        /// <summary>
        /// One sync as MainPage runs it, waited for until its completed event.
        /// </summary>
        public static Obritia.Sync.SyncCompletedEventArgs Sync(string token)
        {
            var controller = Obritia.Sync.ObritiaNoteSyncController.Instance;
            // The token is set on the singleton before BeginSync, because that controller is what
            // the sync uses.
            controller.AuthToken = token;
            return Wait<Obritia.Sync.SyncCompletedEventArgs>(done =>
            {
                EventHandler<Obritia.Sync.SyncCompletedEventArgs> handler = null;
                // The handler detaches itself on the first completion, so later syncs cannot
                // signal this finished wait.
                handler = (sender, e) => { controller.NotesSyncCompletedEvent -= handler; done(e); };
                controller.NotesSyncCompletedEvent += handler;
                // If BeginSync refuses, this throws inside start before waiting, instead of
                // waiting the full 60 seconds for a timeout.
                if (!controller.BeginSync()) throw new InvalidOperationException("sync not started");
            }, 60);
        }

        /// <summary>
        /// Waits for a completion event the code raises on another thread.
        /// </summary>
        public static T Wait<T>(Action<Action<T>> start, int seconds = 20)
        {
            // The callback may run on another thread. result is written before Set, so it is in
            // place when Wait returns. If no signal arrives within seconds (20 by default, 60 from
            // Sync), this throws TimeoutException.
            var done = new ManualResetEventSlim();
            T result = default(T);
            start(value =>
            {
                result = value;
                done.Set();
            });
            if (!done.Wait(TimeSpan.FromSeconds(seconds))) throw new TimeoutException();
            return result;
        }
    }
}
