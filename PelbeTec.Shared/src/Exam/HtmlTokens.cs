using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PelbeTec.Shared.Exam;

public static class HtmlTokens
{
    // Roughly render an HTML fragment as plain text: strip tags and decode entities.
    public static string DecodeText(string html) =>
        System.Net.WebUtility.HtmlDecode(Regex.Replace(html ?? "", @"<[^>]*>", ""));

    // Token-aware replace: splice a replacement into an HTML string while preserving tags. The token is
    // searched in the text content of `content`: tags are skipped (an unclosed `<` ends the scan) and
    // short entities (up to the next `;`) are decoded. Every text character remembers the span of
    // `content` it came from, so each match maps back to a start/end offset in the original string.
    // Tags that lay inside a matched span are kept and appended after the replacement.
    public static string ReplaceTokenInHtml(string content, string token, string replacement, bool all = false)
    {
        if (string.IsNullOrEmpty(content) || string.IsNullOrEmpty(token)) {
            return content;
        }

        var sb = new System.Text.StringBuilder(content.Length);
        var origStart = new List<int>(content.Length);
        var origEnd = new List<int>(content.Length);
        var i = 0;
        while (i < content.Length) {
            var c = content[i];
            if (c == '<') {
                var gt = content.IndexOf('>', i);
                if (gt < 0) {
                    // Text after an unclosed `<` is never searched.
                    break;
                }
                i = gt + 1;
                continue;
            }
            if (c == '&') {
                var semi = content.IndexOf(';', i);
                // Only an `&` with a `;` at most 12 characters later is decoded. Otherwise the `&`
                // is kept as a literal character.
                if (semi > i && semi - i <= 12) {
                    var decoded = System.Net.WebUtility.HtmlDecode(content.Substring(i, semi - i + 1));
                    for (var k = 0; k < decoded.Length; k++) {
                        var ch = decoded[k];
                        sb.Append(ch);
                        origStart.Add(i);
                        origEnd.Add(semi + 1);
                    }
                    i = semi + 1;
                    continue;
                }
            }
            sb.Append(c);
            origStart.Add(i);
            origEnd.Add(i + 1);
            i++;
        }

        var text = sb.ToString();
        var matches = new List<(int Start, int End)>();
        {
            var idx = text.IndexOf(token, StringComparison.Ordinal);
            while (idx >= 0) {
                // A match spans from the first matched character's start to the last one's end.
                // All characters decoded from one entity share its span, so a match touching part
                // of an entity replaces the whole entity.
                matches.Add((origStart[idx], origEnd[idx + token.Length - 1]));
                // Searching resumes after the match, so matches never overlap: token "aa" in "aaa"
                // matches once.
                idx = all ? text.IndexOf(token, idx + token.Length, StringComparison.Ordinal) : -1;
            }
        }

        if (matches.Count == 0) {
            // With no match, the original string is returned unchanged.
            return content;
        }

        var result = new System.Text.StringBuilder(content);
        // Splice from the last match backwards so that earlier start/end offsets still point into
        // unchanged text.
        for (var m = matches.Count - 1; m >= 0; m--) {
            var (start, end) = matches[m];
            var trailingTags = string.Concat(
                Regex.Matches(content.Substring(start, end - start), @"<[^>]*>").Select(tag => tag.Value));
            // Tags inside the span survive after the replacement: "(<b>x</b>)" with token "(x)"
            // and replacement "(1)" becomes "(1)<b></b>".
            result.Remove(start, end - start).Insert(start, replacement + trailingTags);
        }
        return result.ToString();
    }

    // Replaces every "(code)" and "[code]" in html with "(number)" / "[number]".
    public static string ReplaceCodeWithNumber(string html, string code, int number)
    {
        if (string.IsNullOrEmpty(code)) {
            return html;
        }
        html = ReplaceTokenInHtml(html, $"({code})", $"({number})", all: true);
        // The bracket pass scans the output of the parenthesis pass.
        html = ReplaceTokenInHtml(html, $"[{code}]", $"[{number}]", all: true);
        return html;
    }
}
