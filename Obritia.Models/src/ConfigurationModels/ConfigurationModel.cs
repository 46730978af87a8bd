/*
 * Holds the app's settings with first-run defaults: no token and no user id (empty strings), a
 * non-empty hint text for the login field, automatic sync and completion tips switched on, and the
 * default note view mode.
 */
namespace Obritia.Models.ConfigurationModels
{
    public class ConfigurationModel
    {
        public ConfigurationModel()
        {
            AuthToken = "";
            UserLoginPassport = "（手机、邮箱、个性帐号）";
            EnableAutomaticSync = true;
            EnableSyncCompletionTips = true;
            ViewMode = NoteContentViewMode.DefaultViewMode;
            CurrentUserId = "";
            IsFirstRun = true;
        }

        public bool IsFirstRun { get; set; }

        public string AuthToken { get; set; }

        public string UserLoginPassport { get; set; }

        public bool EnableAutomaticSync { get; set; }

        public bool EnableSyncCompletionTips { get; set; }

        public NoteContentViewMode ViewMode { get; set; }

        public string CurrentUserId { get; set; }
    }
}
