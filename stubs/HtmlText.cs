// Stands in for the ELBEVIO library, which can't be had here (see README.md): instead of laying
// out the HTML it keeps the document's text.
using System.Net;
using System.Text.RegularExpressions;

namespace RallaLix;

internal static class HtmlText
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    /// <summary>The text lines of a document (head, scripts and styles left out; block elements and
    /// &lt;br&gt; break lines; entities decoded) and its title.</summary>
    public static (List<string> Lines, string? Title) Parse(string html)
    {
        var title = Regex.Match(html, @"<title\b[^>]*>(.*?)</title\s*>", Options);
        string text = Regex.Replace(html, @"<!--.*?-->|<(head|script|style)\b.*?</\1\s*>", "", Options);
        text = Regex.Replace(text, @"<(br|/?(p|div|h[1-6]|li|ul|ol|dl|dt|dd|tr|table|pre|blockquote|hr|section|article|header|footer|nav|main|aside|figure|figcaption|form|address))\b[^>]*>", "\n", Options);
        text = Regex.Replace(text, @"</?(td|th)\b[^>]*>", " ", Options);
        text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
        var lines = text.Split('\n').Select(Collapse).Where(line => line.Length > 0).ToList();
        return (lines, title.Success ? Collapse(WebUtility.HtmlDecode(title.Groups[1].Value)) : null);
    }

    /// <summary>The text of an HTML fragment on one line.</summary>
    public static string Line(string html) => string.Join(" ", Parse(html).Lines);

    private static string Collapse(string line) => Regex.Replace(line, @"\s+", " ").Trim();
}
