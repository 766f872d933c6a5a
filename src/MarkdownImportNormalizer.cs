namespace MDEditor;

/// <summary>Brings pasted or dropped text to the editor's form: LF line ends, no leading BOM.</summary>
public static class MarkdownImportNormalizer
{
    public static string Normalize(string text) =>
        (text.StartsWith('\uFEFF') ? text[1..] : text).Replace("\r\n", "\n").Replace('\r', '\n');
}
