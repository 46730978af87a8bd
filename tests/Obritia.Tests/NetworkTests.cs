using System;
using System.IO;
using System.Net;
using System.Text;
using Obritia.Models.Adapter;
using Obritia.Models.NetworkModels;
using Obritia.Network;
using Obritia.Network.NetworkCommunicator;
using Obritia.Network.Utilities;
using Obritia.Sync;
using Obritia.Utilities;
using Xunit;

namespace Obritia.Tests
{
    public class NetworkTests
    {
        private readonly GetUserLoginMetadataModel _user = TestServer.SignIn();

        [Fact]
        public void AccountUpdateRaisesServerAccountAndSavesItWhole()
        {
            var controller = ObritiaAccountSyncController.Instance;
            controller.AccountMetadata = new GetAccountMetadataModel { NickName = new string('n', 500) };
            controller.SaveAccountData();
            controller.AuthToken = _user.Token;
            Func<UpdateAccountEventArgs> update = () => TestServer.Wait<UpdateAccountEventArgs>(done =>
            {
                EventHandler<UpdateAccountEventArgs> handler = null;
                handler = (sender, e) => { controller.AccountUpdatedEvent -= handler; done(e); };
                controller.AccountUpdatedEvent += handler;
                Assert.True(controller.BeginUpdateAccount());
            });
            var args = update();
            Assert.True(args.Success);
            Assert.Equal(_user.Nickname, args.AccountMetadata.NickName);
            Assert.Equal(_user.TotalQuota, args.AccountMetadata.TotalQuota);
            // A refused update keeps the stored account.
            controller.AuthToken = "unknown-token";
            args = update();
            Assert.False(args.Success);
            controller.AccountMetadata = null;
            controller.LoadAccountData();
            Assert.Equal(_user.Nickname, controller.AccountMetadata.NickName);
        }

        [Fact]
        public void InstallReportReachesServerDecrypted()
        {
            // The steps App takes on first run.
            var reportUrl = string.Format(ObritiaUrl.ObritiaReportDataUrl, DateTime.Now.ToFileTimeUtc());
            var report = new CreateReportModel { Type = "Install", Data = "Success", Date = DateTime.Now.ToString() };
            var upload = new ObritiaDataUploadCommunicator(_user.Token, reportUrl)
            {
                Data = Encoding.UTF8.GetBytes(ObritiaJsonDataAdapter.ConvertEntityToJsonString(report).Aes(reportUrl))
            };
            upload.Headers[HttpRequestHeader.UserAgent] = "inote_mobile_WindowsPhone/1.0.0.0/test";
            var e = TestServer.Wait<NetworkEventArgs<string>>(done =>
            {
                upload.NetworkCommunicationCompletedEvent += (sender, args) => done(args);
                upload.BeginCommunication();
            });
            Assert.True(e.Success, e.Message);
            var received = e.WebRequestData.ConvertDataToEntity<CreateReportModel>();
            Assert.Equal(report.Date, received.Date);
            Assert.Equal("Install", received.Type);
        }

        private NetworkEventArgs<byte[]> Download(string url)
        {
            var communicator = new ObritiaDownloadCommunicator(_user.Token, url);
            return TestServer.Wait<NetworkEventArgs<byte[]>>(done =>
            {
                communicator.NetworkCommunicationCompletedEvent += (sender, args) => done(args);
                communicator.BeginCommunication();
            });
        }

        [Fact]
        public void UploadedAttachmentDownloadsBackOrReportsFailure()
        {
            var note = TestServer.Send<GetNoteModel>("POST", ObritiaUrl.ObritiaCreateNoteUrl, _user.Token, new CreateNoteModel { Title = "t", Content = "c" });
            var bytes = new byte[] { 0, 1, 2, 200, 255 };
            var attachment = TestServer.UploadAttachment(_user.Token, note.Id, "f.bin", bytes);

            var ok = Download(attachment.Url + "?auth=" + _user.Token);
            Assert.True(ok.Success);
            Assert.Equal(bytes, ok.WebRequestData);
            Assert.Equal(HttpStatusCode.Unauthorized, Download(attachment.Url + "?auth=bad").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Download(attachment.Url + "x?auth=" + _user.Token).StatusCode);

            var completed = TestServer.Wait<ObritiaDownloaderCompletedEventArgs>(done =>
                new ObritiaDownloader().BeginDownload(attachment.Url + "?auth=" + _user.Token, "f.bin", null, null, (sender, args) => done(args)));
            Assert.Null(completed.Error);
            var stream = new MemoryStream();
            completed.Result.CopyTo(stream);
            Assert.Equal(bytes, stream.ToArray());
            var failed = TestServer.Wait<ObritiaDownloaderCompletedEventArgs>(done =>
                new ObritiaDownloader().BeginDownload(attachment.Url + "?auth=bad", "f.bin", null, null, (sender, args) => done(args)));
            Assert.NotNull(failed.Error);
        }

        [Fact]
        public void RequestsReportTheServersRefusalCode()
        {
            var anonymous = new ObritiaDataRequestCommunicator("", string.Format(ObritiaUrl.ObritiaGetAccountMetaDataUrl, 1));
            var refused = TestServer.Wait<NetworkEventArgs<string>>(done =>
            {
                anonymous.NetworkCommunicationCompletedEvent += (sender, args) => done(args);
                anonymous.BeginCommunication();
            });
            Assert.False(refused.Success);
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

            var category = TestServer.Send<GetCategoryModel>("POST", ObritiaUrl.ObritiaCreateNoteCategoryUrl, _user.Token, new CreateCategoryModel { Name = "a" });
            var stale = new ObritiaDataUploadCommunicator(_user.Token, string.Format(ObritiaUrl.ObritiaUpdateNoteCategoryUrl, category.Id))
            {
                Data = Encoding.UTF8.GetBytes("{\"name\":\"b\"}")
            };
            stale.Headers["If-Match"] = "\"version:0\"";
            var conflict = TestServer.Wait<NetworkEventArgs<string>>(done =>
            {
                stale.NetworkCommunicationCompletedEvent += (sender, args) => done(args);
                stale.BeginCommunication();
            });
            Assert.False(conflict.Success);
            Assert.Equal(HttpStatusCode.PreconditionFailed, conflict.StatusCode);
        }
    }
}
