namespace MDEditor;

/// <summary>
/// The editor page's rendering of the document's Mermaid diagrams in block order: a PNG picture and
/// the SVG source of each, null where one could not be made.
/// </summary>
public sealed record WordDiagramExport(List<byte[]?> Images, List<string?> Svgs);
