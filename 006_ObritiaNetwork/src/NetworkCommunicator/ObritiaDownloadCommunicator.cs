namespace Obritia.Network.NetworkCommunicator
{
    /// <summary>
    /// 异步下载URL文件，返回的数据为byte[]
    /// </summary>
    public class ObritiaDownloadCommunicator : ObritiaNetworkCommunicator<byte[]>
    {
        public ObritiaDownloadCommunicator(string authToken, string url)
            : base(authToken, url)
        {
            HttpWebRequester.Headers["Cookie"] = ".iNoteVisiting=true";
        }

        protected override void BeginNetworkCommunication()
        {
        }
    }
}
