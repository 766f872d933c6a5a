/*
 * Holds Lucide icon outlines as path geometries that are parsed once into static properties. Parse
 * freezes each Geometry, which makes it read-only so one instance can be shared by many elements.
 */
using System.Windows.Media;

namespace MDEditor;

/// <summary>
/// Lucide 图标几何数据只读存放处，以共享 Geometry 实例复用 Path，避免重复创建广大量图标对象。
/// </summary>
public static class LucideIcons
{
    internal static Geometry Parse(string data)
    {
        var geometry = Geometry.Parse(data);
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Parsed during type initialization, so malformed path data fails on first access to the
    /// class.
    /// </summary>
    public static Geometry Bold { get; } = Parse("M6 12h9a4 4 0 0 1 0 8H7a1 1 0 0 1-1-1V5a1 1 0 0 1 1-1h7a4 4 0 0 1 0 8");
    public static Geometry Italic { get; } = Parse("M19 4L10 4 M14 20L5 20 M15 4L9 20");
    public static Geometry Strikethrough { get; } = Parse("M16 4H9a3 3 0 0 0-2.83 4 M14 12a4 4 0 0 1 0 8H6 M4 12L20 12");
    public static Geometry CodeXml { get; } = Parse("M18 16L22 12L18 8 M6 8L2 12L6 16 M14.5 4L9.5 20");
}
