/*
 * Rewrites note HTML with regular expressions and a single character scan. Tag stripping drops
 * everything from "<" to the next ">". The summary first turns p, div and br tags into line
 * breaks, so neighbouring paragraphs end up one space apart.
 */
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Obritia.Utilities
{
    /// <summary>
    /// 笔记HTML文本的处理：图片链接加上认证参数、去除标签、摘要。
    /// </summary>
    public static class TextHelper
    {
        /// <summary>
        /// A "&lt;" with no later "&gt;" is not matched and stays in the text.
        /// </summary>
        private static readonly Regex HtmlTag = new Regex("<[^>]*>");
        // 段落与换行标签（同ObritiaSimpleTextViewModeParser的分块）
        private static readonly Regex BlockBreak = new Regex(@"<\s*/?\s*(?:p|div)\b[^>]*>|<\s*br\s*/?\s*>", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches a newline together with any whitespace around it, so a run of blank lines
        /// collapses to a single space.
        /// </summary>
        private static readonly Regex LineBreaks = new Regex(@"\s*\n\s*");

        /// <summary>
        /// In every match of pattern, the value that follows attributeStart (up to its closing
        /// quote) gets suffix at its end when it contains hostPart and has no "?auth=" yet.
        /// </summary>
        public static string InsertStringToHtmlContent(string pattern, string html, string attributeStart, string hostPart, string suffix)
        {
            if (string.IsNullOrEmpty(html))
                return html ?? string.Empty;
            return Regex.Replace(html, pattern, match =>
            {
                var tag = match.Value;
                var start = tag.IndexOf(attributeStart, StringComparison.OrdinalIgnoreCase);
                if (start < 0)
                    return tag;
                start += attributeStart.Length;
                var end = tag.IndexOf(attributeStart[attributeStart.Length - 1], start);
                if (end < 0)
                    end = tag.Length;
                var value = tag.Substring(start, end - start);
                if (!value.Contains(hostPart) || value.Contains("?auth="))
                    return tag;
                return tag.Insert(end, suffix);
            }, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// 去除文本中所有HTML标签
        /// </summary>
        public static string RemoveHtmlTag(this string html)
        {
            return string.IsNullOrEmpty(html) ? string.Empty : HtmlTag.Replace(html, string.Empty);
        }

        /// <summary>
        /// 去除HTML标签、解码实体后的前length个字符，不足则返回全部；段落与换行之间留一个空格
        /// </summary>
        public static string SubstringNoHtml(this string html, int length)
        {
            // Example: "<p>a &amp; b</p><p>c</p>" becomes "\na &amp; b\n\nc\n", is then decoded,
            // and each line-break run turns into a space, giving "a & b c".
            var text = BlockBreak.Replace(html ?? string.Empty, "\n").RemoveHtmlTag();
            text = LineBreaks.Replace(WebUtility.HtmlDecode(text), " ").Trim();
            return text.Length > length ? text.Substring(0, length) : text;
        }

        /// <summary>
        /// Each character beyond ASCII becomes its HTML numeric entity, since NavigateToString
        /// mangles them.
        /// </summary>
        public static string ConvertExtendedASCII(string html)
        {
            if (string.IsNullOrEmpty(html))
                return html;
            var builder = new StringBuilder(html.Length);
            for (var i = 0; i < html.Length; i++)
            {
                if (html[i] < 128)
                {
                    builder.Append(html[i]);
                    continue;
                }
                // A surrogate pair becomes one code point and i skips its low half, so U+1F600
                // becomes "&#128512;" and "é" becomes "&#233;". An unpaired surrogate makes
                // ConvertToUtf32 throw.
                var codePoint = char.ConvertToUtf32(html, i);
                if (char.IsHighSurrogate(html[i]))
                    i++;
                builder.Append("&#").Append(codePoint).Append(';');
            }
            return builder.ToString();
        }
    }
}
