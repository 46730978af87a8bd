/*
 * Keeps one shared copy of the account metadata, both in memory and as a JSON file in the
 * application's isolated storage. Any caller can start a network refresh through the shared
 * instance and is notified by an event when it finishes. The file is loaded once when the instance
 * is created. A successful parse of the server reply replaces the memory copy and rewrites the
 * file before listeners are told. Every storage method first ensures that the directory and the
 * file exist.
 */
namespace Obritia.Sync
{
    using System;
    using System.IO;
    using System.IO.IsolatedStorage;
    using Obritia.Models.Adapter;
    using Obritia.Models.NetworkModels;
    using Obritia.Network;
    using Obritia.Network.NetworkCommunicator;

    public class ObritiaAccountSyncController
    {
        #region Fields

        private const string DatabaseDir = "Database";
        private const string AccountFileName = "UserAccount.dat";

        /// <summary>
        /// The path is relative to the isolated-storage root, not to the file system.
        /// </summary>
        private static readonly string AccountFilePath = Path.Combine(DatabaseDir, AccountFileName);

        /// <summary>
        /// It is created on first use of the type, so loading from storage happens at that point.
        /// </summary>
        private static readonly ObritiaAccountSyncController Singleton = new ObritiaAccountSyncController();

        #endregion

        #region Constructors

        private ObritiaAccountSyncController()
        {
            this.LoadAccountData();
        }

        #endregion

        #region Events

        public event EventHandler<UpdateAccountEventArgs> AccountUpdatedEvent;

        protected void OnAccountUpdatedEvent(UpdateAccountEventArgs e)
        {
            var handler = this.AccountUpdatedEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        #region Public Properties

        public static ObritiaAccountSyncController Instance
        {
            get
            {
                return Singleton;
            }
        }

        public string AuthToken { get; set; }
        public bool IsBusy { get; private set; }

        #endregion

        #region Public Methods

        #region Sync Operation

        /// <summary>
        /// Returns false without starting a request while an earlier one is pending, and true once
        /// a request is started. The result arrives later through AccountUpdatedEvent.
        /// </summary>
        public bool BeginUpdateAccount()
        {
            if (this.IsBusy)
            {
                return false;
            }

            this.IsBusy = true;

            // The current local time, as a file-time tick count, is formatted into the URL, so
            // each request's address differs.
            var communicator = new ObritiaDataRequestCommunicator(this.AuthToken,
                                                                string.Format(
                                                                    ObritiaUrl.ObritiaGetAccountMetaDataUrl,
                                                                    DateTime.Now.ToFileTime().ToString()));

            communicator.NetworkCommunicationCompletedEvent += (sender, e) =>
                {
                    // This is cleared before listeners run, so a handler may start another update.
                    this.IsBusy = false;
                    var syncResult = new UpdateAccountEventArgs {AccountMetadata = null, Success = e.Success};
                    // The reply is parsed even when the request reports failure, so Success and
                    // AccountMetadata are set independently.
                    var metadataModel =
                        ObritiaJsonDataAdapter.ConvertDataToEntity<GetAccountMetadataModel>(e.WebRequestData);
                    syncResult.AccountMetadata = metadataModel;
                    // Memory and the saved file take the parsed reply before listeners are told,
                    // so handlers see the new state. A failed or unparsable reply keeps the
                    // previous copy.
                    if (metadataModel != null)
                    {
                        this.AccountMetadata = metadataModel;

                        // save data..
                        this.SaveAccountData();
                    }

                    this.OnAccountUpdatedEvent(syncResult);
                };
            communicator.BeginCommunication();
            return true;
        }
        #endregion

        public GetAccountMetadataModel AccountMetadata { get; set; }

        #region Database Operation

        /// <summary>
        /// An empty file is created when none exists, so later opens with FileMode.Open do not fail
        /// on a first run.
        /// </summary>
        private void InitAccountEnvironment()
        {
            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (storage.DirectoryExists(DatabaseDir) == false)
                {
                    storage.CreateDirectory(DatabaseDir);
                }

                if (storage.FileExists(AccountFilePath) == false)
                {
                    using (storage.OpenFile(AccountFilePath, FileMode.Create))
                    {
                    }
                }
            }
        }

        public void LoadAccountData()
        {
            this.InitAccountEnvironment();
            // Once a copy is in memory, later calls do not reread the file. After
            // DeleteAccountData the old memory copy therefore stays.
            if (this.AccountMetadata != null)
            {
                return;
            }

            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (var stream = storage.OpenFile(AccountFilePath, FileMode.Open))
                {
                    using (var reader = new StreamReader(stream))
                    {
                        this.AccountMetadata =
                            ObritiaJsonDataAdapter.ConvertDataToEntity<GetAccountMetadataModel>(reader.ReadToEnd());
                        // An empty or unparsable file gives a blank model, so AccountMetadata is
                        // never null after a load.
                        if (this.AccountMetadata == null)
                        {
                            this.AccountMetadata = new GetAccountMetadataModel();
                        }
                    }
                }
            }
        }

        public void SaveAccountData()
        {
            this.InitAccountEnvironment();

            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // FileMode.Create truncates the file, so the old content is fully replaced rather
                // than overwritten in part.
                using (var stream = storage.OpenFile(AccountFilePath, FileMode.Create))
                {
                    using (var writer = new StreamWriter(stream))
                    {
                        var body = ObritiaJsonDataAdapter.ConvertEntityToJsonString(this.AccountMetadata);
                        writer.Write(body);
                    }
                }
            }
        }

        /// <summary>
        /// Only the file is removed; AccountMetadata in memory is left as it is.
        /// </summary>
        public void DeleteAccountData()
        {
            this.InitAccountEnvironment();

            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (storage.FileExists(AccountFilePath))
                {
                    storage.DeleteFile(AccountFilePath);
                }
            }
        }

        #endregion

        #endregion
    }
}
