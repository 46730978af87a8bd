using System;
using System.Text;

namespace Obritia.Utilities
{
    /// <summary>
    /// 页面导航URI中的自由文本（如标签名）可能含有 &amp; # ? = % + 空格 中文 等字符。
    /// </summary>
    public static class ObritiaNavigationUriHelper
    {
        /// <summary>
        /// In "/Page.xaml?Key=value", everything after the first '=' is the value; it becomes URL-safe
        /// Base64 of its UTF-8 bytes, which no navigation decodes or breaks.
        /// </summary>
        public static string RepairIllegalUri(string uri)
        {
            var valueStart = uri.IndexOf('=', Math.Max(uri.IndexOf('?'), 0)) + 1;
            if (valueStart == 0)
                return uri;
            var value = Convert.ToBase64String(Encoding.UTF8.GetBytes(uri.Substring(valueStart)))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return uri.Substring(0, valueStart) + value;
        }

        /// <summary>
        /// Gives back the value that RepairIllegalUri processed.
        /// </summary>
        public static string RecoverFromProcessedUri(string processedValue)
        {
            var base64 = processedValue.Replace('-', '+').Replace('_', '/');
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            var bytes = Convert.FromBase64String(base64);
            return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
        }
    }
}
