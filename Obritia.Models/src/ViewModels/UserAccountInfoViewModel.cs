/*
 * Account details for display, with the same fields as GetAccountMetadataModel but no placeholder
 * defaults.
 */
namespace Obritia.Models.ViewModels
{
    public class UserAccountInfoViewModel
    {
        public string UserId { get; set; }

        public string NickName { get; set; }

        public bool IsVip { get; set; }

        public bool CanLogin { get; set; }

        public long UsedQuota { get; set; }

        public long TotalQuota { get; set; }
    }
}
