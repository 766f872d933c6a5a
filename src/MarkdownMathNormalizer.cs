using System.Text;
using System.Text.RegularExpressions;

namespace MDEditor;

/// <summary>
/// Rewrites LaTeX's \( … \) and \[ … \] delimiters into the $ … $ and $$ forms the editor and the
/// exporters read. Fenced code and inline code are left as written.
/// </summary>
public static class MarkdownMathNormalizer
{
    private static readonly Regex CodeFenceRegex = new(@"^ {0,3}(`{3,}|~{3,})(.*)$", RegexOptions.Compiled);

    /// <summary>
    /// "\(x\)" gives "$x$"; "a \[x\] b" gives "a \n$$\nx\n$$\n b", the $$ lines on their own. A
    /// backslash pair such as the "\\" in "\\[6pt]" is copied as it is.
    /// </summary>
    public static string Normalize(string text)
    {
        var result = new StringBuilder(text.Length);
        char fence = '\0';
        int fenceLength = 0;
        int i = 0;
        while (i < text.Length)
        {
            int lineEnd = text.IndexOf('\n', i);
            if (lineEnd < 0) lineEnd = text.Length;
            if (i == 0 || text[i - 1] == '\n')
            {
                // Fence lines and the lines between them are copied whole. A fence closes with the
                // same character, at least as many marks and nothing after them.
                var match = CodeFenceRegex.Match(text[i..lineEnd].TrimEnd('\r'));
                if (fence != '\0' || match.Success)
                {
                    if (fence == '\0')
                    {
                        fence = match.Groups[1].Value[0];
                        fenceLength = match.Groups[1].Length;
                    }
                    else if (match.Success && match.Groups[1].Value[0] == fence &&
                             match.Groups[1].Length >= fenceLength && match.Groups[2].Value.Trim().Length == 0)
                    {
                        fence = '\0';
                    }
                    int next = Math.Min(lineEnd + 1, text.Length);
                    result.Append(text, i, next - i);
                    i = next;
                    continue;
                }
            }

            char c = text[i];
            if (c == '`')
            {
                // Inline code runs to the next run of as many backticks on the same line.
                int run = 1;
                while (i + run < text.Length && text[i + run] == '`') run++;
                int close = i + run;
                while ((close = text.IndexOf(new string('`', run), close, lineEnd - close, StringComparison.Ordinal)) >= 0)
                {
                    int closeEnd = close;
                    while (closeEnd < text.Length && text[closeEnd] == '`') closeEnd++;
                    if (closeEnd - close == run) break;
                    close = closeEnd;
                }
                int stop = close < 0 ? i + run : close + run;
                result.Append(text, i, stop - i);
                i = stop;
                continue;
            }
            if (c == '\\' && i + 1 < text.Length)
            {
                char kind = text[i + 1];
                int end = kind is '(' or '[' ? text.IndexOf(kind == '(' ? @"\)" : @"\]", i + 2, StringComparison.Ordinal) : -1;
                if (end >= 0)
                {
                    var latex = text[(i + 2)..end].Trim();
                    if (kind == '(')
                    {
                        result.Append('$').Append(latex).Append('$');
                    }
                    else
                    {
                        if (result.Length > 0 && result[^1] != '\n') result.Append('\n');
                        result.Append("$$\n").Append(latex).Append("\n$$");
                        if (end + 2 < text.Length && text[end + 2] is not ('\n' or '\r')) result.Append('\n');
                    }
                    i = end + 2;
                    continue;
                }
                result.Append(c).Append(kind);
                i += 2;
                continue;
            }
            result.Append(c);
            i++;
        }
        return result.ToString();
    }
}
