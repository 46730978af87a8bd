/*
 * Account details shown to the user. Until real data arrives, the user id and nickname hold a
 * fixed placeholder text, the quotas are zero, and IsVip and CanLogin are false.
 */
namespace Obritia.Models.NetworkModels
{
    public class GetAccountMetadataModel
    {
        public GetAccountMetadataModel()
        {
            UserId = "正在更新...";
            NickName = "正在更新...";
            UsedQuota = 0;
            TotalQuota = 0;
        }

        public string UserId { get; set; }

        public string NickName { get; set; }

        public bool IsVip { get; set; }

        public bool CanLogin { get; set; }

        public long UsedQuota { get; set; }

        public long TotalQuota { get; set; }
    }
}
