using System.Windows.Media;

namespace MDEditor;

/// <summary>
/// Caption-button glyphs on a 10×10 grid, drawn as filled outlines (use Fill, not Stroke), shared as
/// frozen geometries like <see cref="LucideIcons"/>.
/// </summary>
public static class FluentIcons
{
    /// <summary>Two overlapping squares: the restore glyph shown while maximized.</summary>
    public static Geometry SquareMultiple { get; } = LucideIcons.Parse("M0 2H8V10H0Z M1 3V9H7V3Z M2 0H10V8H9V1H2Z");

    /// <summary>One square: the maximize glyph.</summary>
    public static Geometry FullScreenMaximize { get; } = LucideIcons.Parse("M0 0H10V10H0Z M1 1V9H9V1Z");
}
