/*
 * Keeps the current user's id and preference settings in isolated storage and exposes them through
 * one shared instance. The id is stored as JSON in Database/CurUser.dat, and the settings are
 * stored as JSON in Database/<userId>/UserPerference.dat. Building the instance reads the stored
 * id and sets CurUserId, which creates the user's folder and file. It then loads the settings, or
 * starts from an empty ConfigurationModel when no id is stored. SaveUserConfigs writes ConfigsData
 * back, and ClearUserConfigs resets the settings and deletes the stored id.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using Obritia.Models.Adapter;
using Obritia.Models.ConfigurationModels;
using Obritia.Models.NetworkModels;

namespace Obritia.Common
{
    public class ObritiaUserConfigs
    {
        #region instance
        /// <summary>
        /// Built once by the static field initializer. Its constructor reads the stored id and
        /// settings, so the first use of the class touches storage.
        /// </summary>
        static ObritiaUserConfigs Singleton = new ObritiaUserConfigs();
        #endregion

        #region props
        const string ConfigsMainDir="Database";
        const string UserIdFileName = "CurUser.dat";
        const string ConfigsFileName = "UserPerference.dat";
        static string _userId;
        /// <summary>
        /// Reading returns null until an id is loaded or set. Setting a null, empty or whitespace
        /// id throws ArgumentNullException.
        /// </summary>
        public static string CurUserId 
        {
            get { return _userId; }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                { throw new ArgumentNullException(); }

                // Only a changed id, or one whose stored file ClearUserConfigs removed, is
                // persisted. _userId must be assigned before InitConfigsEnvironment, which builds
                // its paths from CurUserId.
                if (_userId != value || LoadCurUserId() != value)
                {
                    _userId = value;
                    SaveCurUserId(value);
                    InitConfigsEnvironment();
                }
            }
        }

        public static ObritiaUserConfigs Instance
        {
            get { return Singleton; }
        }
        #endregion

        #region storage helper
        #region init
        /// <summary>
        /// Creates Database, Database/&lt;CurUserId&gt; and an empty preference file, each only
        /// when it is missing, and leaves existing files untouched. CurUserId must already be set,
        /// because Path.Combine throws on a null part.
        /// </summary>
        static void InitConfigsEnvironment()
        {
            var curUserConfigsDir = Path.Combine(ConfigsMainDir, CurUserId);
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                //创建当前账户的目录
                if (!store.DirectoryExists(ConfigsMainDir))
                { store.CreateDirectory(ConfigsMainDir); }

                if (!store.DirectoryExists(curUserConfigsDir))
                {
                    store.CreateDirectory(curUserConfigsDir);
                }

                //在该目录下创建文件(如果不存在)
                var preferenceFilePath=GetUserConfigsFilePath();

                if (!store.FileExists(preferenceFilePath)) 
                { 
                    // The using disposes the new stream at once, so only an empty file is left
                    // behind.
                    using (store.CreateFile(preferenceFilePath))
                    {}
                }
            }
        }
        #endregion

        #region helper methods
        /// <summary>
        /// For user "a1" this returns Database/a1/UserPerference.dat, joined with the platform's
        /// separator.
        /// </summary>
        static string GetUserConfigsFilePath()
        {
            var curUserConfigsDir = Path.Combine(ConfigsMainDir, CurUserId);
            var preferenceFilePath = Path.Combine(curUserConfigsDir, ConfigsFileName);

            return preferenceFilePath;
        }
        #endregion

        #region CurUserId storage
        /// <summary>
        /// Returns null when no id file exists. Otherwise it returns the string parsed from the
        /// file's JSON text.
        /// </summary>
        static string LoadCurUserId()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                var filePath = Path.Combine(ConfigsMainDir, UserIdFileName);

                if (store.FileExists(filePath))
                {
                    using (var file = store.OpenFile(filePath, FileMode.Open))
                    {
                        using (var reader = new StreamReader(file))
                        {
                            var text = reader.ReadToEnd();
                            var result = ObritiaJsonDataAdapter.ConvertDataToEntity<string>(text);

                            return result;
                        }
                    }
                }
            }
            return null;
        }

        static void SaveCurUserId(string userId)
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.DirectoryExists(ConfigsMainDir))
                { store.CreateDirectory(ConfigsMainDir); }

                var filePath = Path.Combine(ConfigsMainDir, UserIdFileName);

                // FileMode.Create truncates any previous id. The id is written as JSON, the form
                // LoadCurUserId parses.
                using (var file = store.OpenFile(filePath, FileMode.Create))
                {
                    using (var writer = new StreamWriter(file))
                    {
                        writer.Write(ObritiaJsonDataAdapter.ConvertEntityToJsonString(userId));
                    }
                }
            }
        }
        #endregion

        #endregion
    
        private ObritiaUserConfigs()
        {
            // A stored id is run through the CurUserId setter. Because _userId is still null at
            // that point, the setter saves the id again and prepares the user's folder before the
            // settings are read.
            var userId = LoadCurUserId();

            if (!string.IsNullOrEmpty(userId))
            { 
                ObritiaUserConfigs.CurUserId = userId;
                // The same id is also handed to the note data context.
                Database.DataContext.ObritiaNoteDataContext.UserId = CurUserId;
            }

            // Without a stored id, defaults are used and nothing is read from the preference file.
            if (string.IsNullOrEmpty(CurUserId))
            { ConfigsData = new ConfigurationModel(); }
            else
            {
                ConfigsData = LoadUserConfigs();
            }
        }
        /// <summary>
        /// Assigned only by the constructor and ClearUserConfigs. Callers change its contents and
        /// then call SaveUserConfigs to persist them.
        /// </summary>
        public ConfigurationModel ConfigsData { get; private set; }
        /// <summary>
        /// Held in memory only, because SaveUserConfigs serializes ConfigsData alone.
        /// </summary>
        public GetAccountMetadataModel ObritiaAccountInfo { get; set; }

        #region Methods about UserConfigs
        #region load
        /// <summary>
        /// Load User Preference 
        /// </summary>
        static ConfigurationModel LoadUserConfigs()
        {
            // Ensures the folder and file exist, so opening with FileMode.Open finds them even for
            // a user seen for the first time.
            ObritiaUserConfigs.InitConfigsEnvironment();
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                var filePath = GetUserConfigsFilePath();
                using (var file = store.OpenFile(filePath, FileMode.Open))
                {
                    using (var reader = new StreamReader(file))
                    {
                        var text = reader.ReadToEnd();
                        var result = ObritiaJsonDataAdapter.ConvertDataToEntity<ConfigurationModel>(text);

                        // A null result from the converter is replaced by a fresh
                        // ConfigurationModel, so callers never get null settings.
                        result = result ?? new ConfigurationModel();

                        return result;
                    }
                }
            }
        }
        #endregion

        #region save
        /// <summary>
        /// Save User Preference 
        /// </summary>
        public void SaveUserConfigs()
        {
            // Called first so the user's folder exists. FileMode.Create then truncates, so the
            // file holds only the new JSON.
            ObritiaUserConfigs.InitConfigsEnvironment();

            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                var filePath = GetUserConfigsFilePath();
                using (var file = store.OpenFile(filePath, FileMode.Create, FileAccess.ReadWrite))
                {
                    using (var writer = new StreamWriter(file))
                    {
                        var text = ObritiaJsonDataAdapter.ConvertEntityToJsonString(this.ConfigsData);
                        writer.Write(text);
                    }
                }
            }
        }
        #endregion

        #region clear
        public void ClearUserConfigs()
        {
            // The settings are reset to defaults and saved only when an auth token is present.
            // Otherwise the in-memory settings stay as they are, while the stored id is still
            // deleted below.
            if (!string.IsNullOrEmpty(this.ConfigsData.AuthToken))
            {
                this.ConfigsData = new ConfigurationModel();
                SaveUserConfigs();
            }

            // Only the stored file is removed; the in-memory CurUserId is kept, so the next start
            // finds no current user unless the id is set again.
            var curUserFilePath = Path.Combine(ConfigsMainDir, UserIdFileName);
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (store.FileExists(curUserFilePath))
                { store.DeleteFile(curUserFilePath); }
            }
        }
        #endregion
        #endregion



    }
}
