using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit.Text;

namespace QuaraNo.Common.Html
{
    /// <summary>
    /// Makes readable plain text from HTML: tags are dropped, entities decoded, br and block elements
    /// start a new line, and the content of script and style is left out.
    /// </summary>
    public class HtmlToText
    {
        private static readonly HashSet<HtmlTagId> LineBreaks = new HashSet<HtmlTagId>
        {
            HtmlTagId.Br, HtmlTagId.P, HtmlTagId.Div, HtmlTagId.LI, HtmlTagId.TR, HtmlTagId.Table, HtmlTagId.UL,
            HtmlTagId.OL, HtmlTagId.BlockQuote, HtmlTagId.Pre, HtmlTagId.HR, HtmlTagId.H1, HtmlTagId.H2,
            HtmlTagId.H3, HtmlTagId.H4, HtmlTagId.H5, HtmlTagId.H6,
        };

        public string Convert(string html)
        {
            var text = new StringBuilder();
            var hidden = false;
            var tokenizer = new HtmlTokenizer(new StringReader(html ?? string.Empty));
            while (tokenizer.ReadNextToken(out var token))
            {
                if (token is HtmlTagToken tag)
                {
                    if (tag.Id == HtmlTagId.Script || tag.Id == HtmlTagId.Style)
                        hidden = !tag.IsEndTag && !tag.IsEmptyElement;
                    else if (LineBreaks.Contains(tag.Id))
                        text.Append('\n');
                }
                else if (token.Kind == HtmlTokenKind.Data && !hidden)
                {
                    text.Append(Regex.Replace(((HtmlDataToken)token).Data, @"\s+", " "));
                }
            }
            return Regex.Replace(text.ToString(), @" *\n[ \n]*", "\n").Trim();
        }
    }
}
