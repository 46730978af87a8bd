/*
 * Splits note HTML into blocks and gives each block its image sources and its trimmed text lines,
 * with tags removed and entities decoded. Blocks with neither text nor image are left out.
 */
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Obritia.Models.ViewModels;
using Obritia.Utilities;

namespace Obritia.Models
{
    /// <summary>
    /// 简洁文本阅读模式：把笔记HTML按段落（p、div、br）分块，每块的纯文本行与图片地址。
    /// </summary>
    public static class ObritiaSimpleTextViewModeParser
    {
        /// <summary>
        /// Splits at every opening or closing p or div tag and at every br. For example,
        /// "&lt;p&gt;a&lt;/p&gt;&lt;br/&gt;b" gives "", "a", "" and "b".
        /// </summary>
        private static readonly Regex BlockBreak = new Regex(@"<\s*/?\s*(?:p|div)\b[^>]*>|<\s*br\s*/?\s*>", RegexOptions.IgnoreCase);
        /// <summary>
        /// The source runs up to a quote, whitespace or "&gt;", and quotes are optional: &lt;img
        /// src='x.png' /&gt; gives x.png.
        /// </summary>
        private static readonly Regex ImageSource = new Regex(@"<img\b[^>]*?\bsrc\s*=\s*[""']?([^""'\s>]+)", RegexOptions.IgnoreCase);

        public static List<NoteSimpleViewModeModel> ParseHtmlToSimpleViewMode(string html)
        {
            var result = new List<NoteSimpleViewModeModel>();
            foreach (var block in BlockBreak.Split(html ?? string.Empty))
            {
                var model = new NoteSimpleViewModeModel();
                foreach (Match image in ImageSource.Matches(block))
                    model.ImageUrlCollection.Add(image.Groups[1].Value);
                // Tags are stripped before decoding, so an encoded "&lt;" survives as text.
                foreach (var line in WebUtility.HtmlDecode(block.RemoveHtmlTag()).Split('\r', '\n'))
                {
                    if (line.Trim().Length > 0)
                        model.ContentCollection.Add(line.Trim());
                }
                if (model.ContentCollection.Count > 0 || model.ImageUrlCollection.Count > 0)
                    result.Add(model);
            }
            return result;
        }
    }
}
