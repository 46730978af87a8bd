// Plain stand-in for the install-report collector on exp.note.example: decrypts the body with the key
// the client uses (AES-128, key and IV the MD5 of the request URL, hex text), keeps the report and
// answers it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Obritia.Models.NetworkModels;

namespace ObritiaServer
{
    internal static class ReportCollectorStandIn
    {
        public static readonly List<CreateReportModel> Reports = new List<CreateReportModel>();

        public static void Handle(HttpListenerContext context, string body)
        {
            var url = "http://exp.note.example" + context.Request.Url.PathAndQuery;
            CreateReportModel report;
            try
            {
                report = JsonConvert.DeserializeObject<CreateReportModel>(Decrypt(body, url));
            }
            catch (Exception)
            {
                NotesServer.Reply(context, 400, "{\"error\":\"undecryptable report\"}");
                return;
            }
            lock (Reports) Reports.Add(report);
            NotesServer.Reply(context, 200, JsonConvert.SerializeObject(report));
        }

        private static string Decrypt(string hex, string url)
        {
            var key = MD5.HashData(Encoding.UTF8.GetBytes(url));
            var cipher = Convert.FromHexString(hex.Trim());
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = key;
                return Encoding.UTF8.GetString(aes.DecryptCbc(cipher, key));
            }
        }
    }
}
