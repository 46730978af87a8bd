// Does the phone host's part for the libraries: signs in through the sign-in page (LoginPage's
// browser), stores the user as LoginPage does, updates the account as App does, syncs as MainPage
// does and prints what MainPage would show. Reaches the server through HTTP_PROXY.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Obritia.Common;
using Obritia.Database.DataContext;
using Obritia.Models.Adapter;
using Obritia.Models.NetworkModels;
using Obritia.Models.SyncModels;
using Obritia.Sync;
using Obritia.Utilities;

namespace ObritiaExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Fewer than two arguments ends with exit code 2, and extra arguments are ignored.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: ObritiaExample NAME PASSWORD");
                return 2;
            }

            // LoginPage: the sign-in page answers the signed-in user as text.
            var loginUrl = "http://sync.note.example/account/windowsphone/login?name=" + Uri.EscapeDataString(args[0]) +
                           "&password=" + Uri.EscapeDataString(args[1]);
            string page;
            using (var response = WebRequest.Create(loginUrl).GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                page = reader.ReadToEnd();
            }
            // The page is read whole and its tags are stripped before it is parsed as JSON. A null
            // result ends with exit code 1.
            var loginUser = ObritiaJsonDataAdapter.ConvertDataToEntity<GetUserLoginMetadataModel>(TextHelper.RemoveHtmlTag(page));
            if (loginUser == null)
            {
                Console.WriteLine("sign-in failed");
                return 1;
            }
            var configs = ObritiaUserConfigs.Instance;
            // The token and user id are set in the configs and in both static fields before
            // saving, and before any data context is opened below.
            configs.ConfigsData.AuthToken = loginUser.Token;
            configs.ConfigsData.CurrentUserId = loginUser.Id;
            ObritiaUserConfigs.CurUserId = loginUser.Id;
            ObritiaNoteDataContext.UserId = configs.ConfigsData.CurrentUserId;
            configs.SaveUserConfigs();

            // App: update the account.
            var account = ObritiaAccountSyncController.Instance;
            var accountDone = new ManualResetEventSlim();
            account.AuthToken = configs.ConfigsData.AuthToken;
            // The handler is attached before BeginUpdateAccount, so a quick completion still
            // signals. The 30-second Wait returns false on timeout, and the program goes on either
            // way.
            account.AccountUpdatedEvent += (sender, e) => accountDone.Set();
            account.BeginUpdateAccount();
            accountDone.Wait(TimeSpan.FromSeconds(30));

            // MainPage: sync and wait for it.
            var sync = ObritiaNoteSyncController.Instance;
            var syncDone = new ManualResetEventSlim();
            sync.NotesSyncCompletedEvent += (sender, e) => syncDone.Set();
            sync.AuthToken = configs.ConfigsData.AuthToken;
            // It waits only when BeginSync returns true; otherwise it goes straight to printing.
            if (sync.BeginSync()) syncDone.Wait(TimeSpan.FromSeconds(60));

            var metadata = account.AccountMetadata;
            Console.WriteLine("Account {0} ({1}): {2} of {3} bytes used", metadata.NickName, metadata.UserId, metadata.UsedQuota, metadata.TotalQuota);
            using (var db = new ObritiaNoteDataContext(ObritiaNoteDataContext.ConnectionString))
            {
                Console.WriteLine("Categories:");
                // ToList runs the query first, so the conversion to view models happens in memory
                // rather than in the database query.
                foreach (var category in db.NoteCategories.ToList().Select(ViewModelDataAdapter.ToCategoryViewModel))
                    Console.WriteLine("  {0} [{1}]", category.Name, category.Id);
                Console.WriteLine("Latest notes:");
                // Notes not deleted and not pending deletion, newest UpdateTime first, at most 25
                // of them.
                var latest = (from n in db.NoteItems
                              where n.Deleted != true && n.SyncOperation != (int)SyncOperationTypes.Delete
                              orderby n.UpdateTime descending
                              select n).Take(25).ToList().Select(ViewModelDataAdapter.ToNoteItemViewModel);
                foreach (var note in latest)
                    Console.WriteLine("  {0}: {1}", note.Title, note.ContentSummary);
                // Unsynced counts undeleted notes with any pending sync operation. Starred counts
                // Importance "1" whether or not the note is deleted, and trash counts notes with
                // Deleted true.
                Console.WriteLine("Unsynced {0}, encrypted {1}, starred {2}, trash {3}",
                    (from n in db.NoteItems where n.Deleted != true && n.SyncOperation != (int)SyncOperationTypes.None select n).Count(),
                    (from n in db.NoteItems where n.Encrypted == true && n.Deleted != true select n).Count(),
                    (from n in db.NoteItems where n.Importance == "1" select n).Count(),
                    (from n in db.NoteItems where n.Deleted == true select n).Count());
            }
            return 0;
        }
    }
}
