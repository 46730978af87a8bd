// A small working replacement of the notes server the client talks to (sync.note.example and its file
// host files.note.example), on HttpListener with the prefix http://+:PORT/, so that proxy-form requests
// for those hosts reach it. Per signed-in user, in memory: categories, notes (content, tags, password)
// and attachments (uploaded bytes), each with a version that changes on every change. Start and Stop
// run it in-process; Program.cs runs it as a console program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Obritia.Models.NetworkModels;

namespace ObritiaServer
{
    public sealed class NotesServer : IDisposable
    {
        public const long TotalQuota = 1L << 30;
        public const string FileHost = "files.note.example";
        private readonly object _lock = new object();
        private readonly Dictionary<string, User> _usersByName = new Dictionary<string, User>();
        private readonly Dictionary<string, User> _usersByToken = new Dictionary<string, User>();
        private HttpListener _listener;
        private long _counter = 1000;

        internal sealed class User
        {
            public string Id, Name, Token;
            public readonly Dictionary<string, GetCategoryModel> Categories = new Dictionary<string, GetCategoryModel>();
            public readonly Dictionary<string, GetNoteModel> Notes = new Dictionary<string, GetNoteModel>();
            public readonly Dictionary<string, string> Passwords = new Dictionary<string, string>();
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

            public long UsedQuota
            {
                get { return Files.Values.Sum(f => (long)f.Length) + Notes.Values.Sum(n => (long)Encoding.UTF8.GetByteCount(n.Content ?? "")); }
            }
        }

        public void Start(int port)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://+:" + port + "/");
            _listener.Start();
            Task.Run(Loop);
        }

        public void Stop()
        {
            if (_listener == null) return;
            _listener.Close();
            _listener = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private async Task Loop()
        {
            var listener = _listener;
            while (listener != null && listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(context));
            }
        }

        private string NextId(string prefix)
        {
            lock (_lock) return prefix + (++_counter);
        }

        private string NextVersion()
        {
            return NextId("");
        }

        internal User SignIn(string name)
        {
            lock (_lock)
            {
                User user;
                if (_usersByName.TryGetValue(name, out user)) return user;
                user = new User { Id = NextId(""), Name = name, Token = Guid.NewGuid().ToString("N") };
                var category = new GetCategoryModel { Id = NextId("c"), Name = "默认", ParentId = "", AccessLevel = "private", Type = "default", UserId = long.Parse(user.Id), Version = NextVersion() };
                user.Categories[category.Id] = category;
                _usersByName[name] = user;
                _usersByToken[user.Token] = user;
                return user;
            }
        }

        internal static void Reply(HttpListenerContext context, int status, string body, string contentType = "application/json; charset=utf-8")
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            Reply(context, status, bytes, contentType);
        }

        private static void Reply(HttpListenerContext context, int status, byte[] bytes, string contentType)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static void Error(HttpListenerContext context, int status, string message)
        {
            Reply(context, status, JsonConvert.SerializeObject(new { error = message }));
        }

        private void Serve(HttpListenerContext context)
        {
            try
            {
                var request = context.Request;
                var host = (request.Headers["Host"] ?? "").Split(':')[0];
                var path = request.Url.AbsolutePath;
                byte[] body;
                using (var data = new MemoryStream())
                {
                    request.InputStream.CopyTo(data);
                    body = data.ToArray();
                }
                if (path == "/account/windowsphone/login")
                {
                    SignInStandIn.Handle(this, context);
                    return;
                }
                if (host == "exp.note.example")
                {
                    if (path == "/v1/report" && request.HttpMethod == "POST")
                        ReportCollectorStandIn.Handle(context, Encoding.UTF8.GetString(body));
                    else
                        Error(context, 404, "not found");
                    return;
                }
                if (host == FileHost)
                {
                    ServeFile(context, path);
                    return;
                }
                User user;
                lock (_lock) _usersByToken.TryGetValue(request.Headers["Authorization"] ?? "", out user);
                if (user == null)
                {
                    Error(context, 401, "unauthorized");
                    return;
                }
                lock (user) Route(context, user, request.HttpMethod, path.Trim('/').Split('/'), body);
            }
            catch (Exception exception)
            {
                try { Error(context, 500, exception.Message); } catch (Exception) { }
            }
        }

        private void ServeFile(HttpListenerContext context, string path)
        {
            User user;
            lock (_lock) _usersByToken.TryGetValue(context.Request.QueryString["auth"] ?? "", out user);
            if (user == null)
            {
                Error(context, 401, "unauthorized");
                return;
            }
            byte[] bytes;
            lock (user) user.Files.TryGetValue(path.Substring(path.LastIndexOf('/') + 1), out bytes);
            if (bytes == null)
                Error(context, 404, "no such file");
            else
                Reply(context, 200, bytes, "application/octet-stream");
        }

        private void Route(HttpListenerContext context, User user, string method, string[] parts, byte[] body)
        {
            var text = Encoding.UTF8.GetString(body);
            var id = parts.Length > 2 ? parts[2] : null;
            switch (method + " " + string.Join("/", parts.Take(2)))
            {
                case "GET v1/metadata-and-note-categories":
                    Reply(context, 200, JsonConvert.SerializeObject(new GetNotesMetadataCategoriesModel
                    {
                        Categories = user.Categories.Values.ToList(),
                        Metadata = user.Notes.Values.Select(n => new GetNoteMetadataModel { Id = n.Id, Version = n.Version }).ToList()
                    }));
                    return;
                case "GET v1/account":
                    Reply(context, 200, JsonConvert.SerializeObject(new GetAccountMetadataModel
                    {
                        UserId = user.Id, NickName = user.Name, IsVip = false, CanLogin = true, UsedQuota = user.UsedQuota, TotalQuota = TotalQuota
                    }));
                    return;
                case "GET v1/note":
                    GetNote(context, user, id);
                    return;
                case "POST v1/note":
                    if (id == null) CreateNote(context, user, text);
                    else UpdateNote(context, user, id, text);
                    return;
                case "POST v1/note-category":
                case "DELETE v1/note-category":
                    ChangeCategory(context, user, method, id, text);
                    return;
                case "POST v1/note-attachment":
                    CreateAttachment(context, user, body);
                    return;
                case "DELETE v1/note-attachment":
                    DeleteAttachment(context, user, id);
                    return;
            }
            Error(context, 404, "not found");
        }

        private static bool VersionMatches(HttpListenerContext context, string version)
        {
            var ifMatch = (context.Request.Headers["If-Match"] ?? "").Trim('"');
            if (ifMatch == "version:" + version) return true;
            Error(context, 412, "version mismatch");
            return false;
        }

        private static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'");
        }

        private static string UpdateControl(HttpListenerContext context, string key)
        {
            foreach (var item in (context.Request.Headers["X-Update-Control"] ?? "").Split(';', ','))
            {
                var pair = item.Trim();
                if (pair == key) return "";
                if (pair.StartsWith(key + "=")) return pair.Substring(key.Length + 1);
            }
            return null;
        }

        // The note as sent: attachments and no password; an encrypted note's content only with the
        // right X-Note-Password.
        private static GetNoteModel Copy(GetNoteModel note, bool withContent)
        {
            var copy = JsonConvert.DeserializeObject<GetNoteModel>(JsonConvert.SerializeObject(note));
            copy.Password = "";
            if (!withContent) copy.Content = "";
            return copy;
        }

        private void GetNote(HttpListenerContext context, User user, string id)
        {
            GetNoteModel note;
            if (id == null || !user.Notes.TryGetValue(id, out note))
            {
                Error(context, 404, "no such note");
                return;
            }
            var withContent = true;
            if (note.Encrypted)
            {
                var given = context.Request.Headers["X-Note-Password"];
                if (given != null && given != user.Passwords[id])
                {
                    Error(context, 403, "wrong password");
                    return;
                }
                withContent = given != null;
            }
            Reply(context, 200, JsonConvert.SerializeObject(Copy(note, withContent)));
        }

        private string CategoryOrDefault(User user, string categoryId)
        {
            return categoryId != null && user.Categories.ContainsKey(categoryId)
                ? categoryId
                : user.Categories.Values.First(c => c.Type == "default").Id;
        }

        private void CreateNote(HttpListenerContext context, User user, string text)
        {
            var model = JsonConvert.DeserializeObject<CreateNoteModel>(text);
            var note = new GetNoteModel
            {
                Id = NextId("n"),
                Title = model.Title ?? "",
                CategoryId = CategoryOrDefault(user, model.CategoryId),
                SourceUrl = model.SourceUrl ?? "",
                Tags = model.Tags ?? new List<string>(),
                Content = model.Content ?? "",
                CreateTime = string.IsNullOrEmpty(model.CreateTime) ? Now() : model.CreateTime,
                UpdateTime = Now(),
                Deleted = model.Deleted,
                Encrypted = model.Encrypted,
                PasswordHint = model.PasswordHint ?? "",
                UserId = user.Id,
                Version = NextVersion(),
                Importance = "0"
            };
            user.Notes[note.Id] = note;
            user.Passwords[note.Id] = UpdateControl(context, "password") ?? model.Password ?? "";
            Reply(context, 200, JsonConvert.SerializeObject(Copy(note, true)));
        }

        private void UpdateNote(HttpListenerContext context, User user, string id, string text)
        {
            GetNoteModel note;
            if (!user.Notes.TryGetValue(id, out note))
            {
                Error(context, 404, "no such note");
                return;
            }
            if (!VersionMatches(context, note.Version)) return;
            var model = JsonConvert.DeserializeObject<GetNoteModel>(text);
            note.Title = model.Title ?? "";
            note.CategoryId = CategoryOrDefault(user, model.CategoryId);
            note.SourceUrl = model.SourceUrl ?? "";
            note.Tags = model.Tags ?? new List<string>();
            note.Deleted = model.Deleted;
            note.Encrypted = model.Encrypted;
            note.PasswordHint = model.PasswordHint ?? "";
            note.Importance = model.Importance ?? "0";
            if (UpdateControl(context, "skip-content") == null) note.Content = model.Content ?? "";
            var password = UpdateControl(context, "password");
            if (password != null) user.Passwords[id] = Encoding.UTF8.GetString(Convert.FromBase64String(password));
            note.UpdateTime = Now();
            note.Version = NextVersion();
            Reply(context, 200, JsonConvert.SerializeObject(Copy(note, true)));
        }

        private void ChangeCategory(HttpListenerContext context, User user, string method, string id, string text)
        {
            GetCategoryModel category = null;
            if (id != null && !user.Categories.TryGetValue(id, out category))
            {
                Error(context, 404, "no such category");
                return;
            }
            if (category != null && !VersionMatches(context, category.Version)) return;
            if (method == "DELETE")
            {
                user.Categories.Remove(id);
                foreach (var note in user.Notes.Values.Where(n => n.CategoryId == id))
                {
                    note.CategoryId = CategoryOrDefault(user, null);
                    note.Version = NextVersion();
                }
                Reply(context, 200, JsonConvert.SerializeObject(category));
                return;
            }
            var model = JsonConvert.DeserializeObject<CreateCategoryModel>(text);
            if (category == null)
            {
                category = new GetCategoryModel { Id = NextId("c"), Type = "normal", UserId = long.Parse(user.Id) };
                user.Categories[category.Id] = category;
            }
            category.Name = model.Name ?? "";
            category.ParentId = model.ParentId ?? "";
            category.AccessLevel = model.AccessLevel ?? "private";
            category.Version = NextVersion();
            Reply(context, 200, JsonConvert.SerializeObject(category));
        }

        private void CreateAttachment(HttpListenerContext context, User user, byte[] body)
        {
            var parts = Multipart(body, "*****");
            GetNoteModel note;
            if (!parts.ContainsKey("attachment") || !parts.ContainsKey("file"))
            {
                Error(context, 400, "attachment and file parts expected");
                return;
            }
            var model = JsonConvert.DeserializeObject<CreateNoteAttachmentModel>(Encoding.UTF8.GetString(parts["attachment"]));
            if (model.NoteId == null || !user.Notes.TryGetValue(model.NoteId, out note))
            {
                Error(context, 404, "no such note");
                return;
            }
            var file = parts["file"];
            var attachment = new GetNoteAttachmentModel
            {
                Id = NextId("a"),
                NoteId = note.Id,
                FileName = model.FileName ?? "",
                Type = model.Type ?? "",
                UploadTime = string.IsNullOrEmpty(model.UploadTime) ? Now() : model.UploadTime,
                FileSize = file.Length,
                CheckSum = Convert.ToHexString(MD5.HashData(file)).ToLowerInvariant(),
                Version = NextVersion(),
                PreNoteVersion = note.Version
            };
            attachment.Url = "http://" + FileHost + "/attachments/" + attachment.Id;
            note.Version = NextVersion();
            attachment.NoteVersion = note.Version;
            note.Attachments.Add(attachment);
            user.Files[attachment.Id] = file;
            Reply(context, 200, JsonConvert.SerializeObject(attachment));
        }

        private void DeleteAttachment(HttpListenerContext context, User user, string id)
        {
            var note = user.Notes.Values.FirstOrDefault(n => n.Attachments.Any(a => a.Id == id));
            if (note == null)
            {
                Error(context, 404, "no such attachment");
                return;
            }
            var attachment = note.Attachments.First(a => a.Id == id);
            if (!VersionMatches(context, attachment.Version)) return;
            note.Attachments.Remove(attachment);
            user.Files.Remove(id);
            attachment.PreNoteVersion = note.Version;
            note.Version = NextVersion();
            attachment.NoteVersion = note.Version;
            Reply(context, 200, JsonConvert.SerializeObject(attachment));
        }

        // The named parts of a multipart/form-data body, each as its raw bytes.
        private static Dictionary<string, byte[]> Multipart(byte[] body, string boundary)
        {
            var result = new Dictionary<string, byte[]>();
            var text = Encoding.Latin1.GetString(body);
            foreach (var section in text.Split(new[] { "--" + boundary }, StringSplitOptions.None))
            {
                var headerEnd = section.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd < 0) continue;
                var headers = section.Substring(0, headerEnd);
                var nameStart = headers.IndexOf("name=\"", StringComparison.Ordinal);
                if (nameStart < 0) continue;
                nameStart += 6;
                var name = headers.Substring(nameStart, headers.IndexOf('"', nameStart) - nameStart);
                var content = section.Substring(headerEnd + 4);
                if (content.EndsWith("\r\n")) content = content.Substring(0, content.Length - 2);
                result[name] = Encoding.Latin1.GetBytes(content);
            }
            return result;
        }
    }
}
