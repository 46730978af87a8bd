// Plain stand-in for the notes service's sign-in page: a form whose script has login(name, password),
// and, given both, the signed-in user as GetUserLoginMetadataModel text. Any non-empty pair signs in;
// the same name gives the same user and token. No real account check is made.
using System.Net;
using Newtonsoft.Json;
using Obritia.Models.NetworkModels;

namespace ObritiaServer
{
    internal static class SignInStandIn
    {
        private const string FormPage = "<html><head><script>function login(name, password) { " +
            "location.href = '/account/windowsphone/login?name=' + encodeURIComponent(name) + '&password=' + encodeURIComponent(password); }" +
            "</script></head><body><form onsubmit=\"login(this.name.value, this.password.value); return false;\">" +
            "<input name=\"name\"/><input name=\"password\" type=\"password\"/><input type=\"submit\"/></form></body></html>";

        public static void Handle(NotesServer server, HttpListenerContext context)
        {
            var name = context.Request.QueryString["name"];
            var password = context.Request.QueryString["password"];
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(password))
            {
                NotesServer.Reply(context, 200, FormPage, "text/html; charset=utf-8");
                return;
            }
            var user = server.SignIn(name);
            var model = new GetUserLoginMetadataModel
            {
                Id = user.Id,
                Nickname = user.Name,
                Token = user.Token,
                Status = "ok",
                IsVip = false,
                TotalQuota = NotesServer.TotalQuota,
                UsedQuota = user.UsedQuota
            };
            NotesServer.Reply(context, 200, JsonConvert.SerializeObject(model), "text/plain; charset=utf-8");
        }
    }
}
