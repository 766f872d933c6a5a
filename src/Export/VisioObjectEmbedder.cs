/*
 * Converts SVG diagram text into Visio drawings and embeds them as OLE objects into an existing
 * .docx, driving Visio and Word through late-bound COM on a dedicated STA thread. TryEmbedAsync
 * starts that thread, and TryEmbed does the work in a unique temp folder. Each non-blank SVG has
 * its sequence-message lines swapped for native Visio lines (PrepareSequenceArrows, then
 * DrawSequenceArrows), is ungrouped and restyled, and is saved as .vsdx. Word then opens a staged
 * copy of the document, inserts each drawing at bookmark wx_mermaid_N and saves it, and only then
 * is the staged copy copied over the caller's file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace MDEditor.Export;

internal static class VisioObjectEmbedder
{
    /// <summary>
    /// Wraps TryEmbed in a task. An exception thrown by TryEmbed becomes Failed instead of faulting
    /// the task, and RunContinuationsAsynchronously keeps awaiting code from resuming on the worker
    /// thread.
    /// </summary>
    public static Task<Result> TryEmbedAsync(
        string docxPath,
        IReadOnlyList<string> svgDiagrams)
    {
        var completion = new TaskCompletionSource<Result>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var worker = new Thread(() =>
        {
            try
            {
                completion.SetResult(TryEmbed(docxPath, svgDiagrams));
            }
            catch
            {
                completion.SetResult(Result.Failed);
            }
        });
        // The apartment state must be set before Start; COM automation of Office runs on this STA
        // thread.
        worker.SetApartmentState(ApartmentState.STA);
        // A background thread does not keep the process alive if an Office call never returns.
        worker.IsBackground = true;
        worker.Start();
        return completion.Task;
    }

    /// <summary>
    /// Returns Unavailable off Windows, when either ProgID is unregistered, or when every SVG entry
    /// is blank; returns Embedded after the staged copy replaces the original; returns Failed on
    /// any exception.
    /// </summary>
    private static Result TryEmbed(
        string docxPath,
        IReadOnlyList<string> svgDiagrams)
    {
        if (!OperatingSystem.IsWindows())
            return Result.Unavailable;

        // GetTypeFromProgID returns null rather than throwing when the ProgID is not registered.
        var visioType = Type.GetTypeFromProgID("Visio.Application");
        var wordType = Type.GetTypeFromProgID("Word.Application");
        if (visioType is null || wordType is null)
            return Result.Unavailable;

        // The GUID in "N" form gives each call its own staging folder, so concurrent exports do
        // not share files.
        var stagingDirectory = Path.Combine(
            Path.GetTempPath(),
            "AldaDexVisio_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stagingDirectory);
        var stagedDocx = Path.Combine(stagingDirectory, "document.docx");

        object? visio = null;
        object? word = null;
        object? visioDocument = null;
        object? document = null;

        try
        {
            // All edits happen on this copy, so the caller's file is not written until Word has
            // saved successfully.
            File.Copy(docxPath, stagedDocx);
            visio = Activator.CreateInstance(visioType);
            dynamic dynamicVisio = visio;
            dynamicVisio.Visible = false;

            var convertedDiagrams = new List<(int Number, string VsdxPath)>();
            // Numbers come from the list position, not a running count, so blank entries leave
            // gaps: for ["", a, b] the files are mermaid-2 and mermaid-3, matching bookmarks
            // wx_mermaid_2 and wx_mermaid_3.
            for (var index = 0; index < svgDiagrams.Count; index++)
            {
                if (string.IsNullOrWhiteSpace(svgDiagrams[index]))
                    continue;
                var svgPath = Path.Combine(stagingDirectory,
                    $"mermaid-{index + 1}.svg");
                var vsdxPath = Path.Combine(stagingDirectory,
                    $"mermaid-{index + 1}.vsdx");
                var (sanitizedSvg, arrows, svgViewBox) =
                    PrepareSequenceArrows(svgDiagrams[index]);
                File.WriteAllText(svgPath, sanitizedSvg);

                // Kept in the outer variable so that finally can close it if import or save
                // throws; it is reset to null once released.
                visioDocument = dynamicVisio.Documents.Add("");
                dynamic dynamicVisioDocument = visioDocument;
                dynamic page = dynamicVisioDocument.Pages[1];
                var imported = page.Import(svgPath);
                if (arrows.Count > 0)
                    DrawSequenceArrows(page, imported, arrows, svgViewBox);
                NormalizeImportedShapes(page);
                dynamicVisioDocument.SaveAs(vsdxPath);
                dynamicVisioDocument.Close();
                Marshal.FinalReleaseComObject(visioDocument);
                visioDocument = null;
                convertedDiagrams.Add((index + 1, vsdxPath));
            }

            // Visio is quit before Word starts. If nothing was converted, the method returns
            // early, and finally still removes the staging folder.
            dynamicVisio.Quit();
            Marshal.FinalReleaseComObject(visio);
            visio = null;
            if (convertedDiagrams.Count == 0)
                return Result.Unavailable;

            word = Activator.CreateInstance(wordType);
            dynamic dynamicWord = word;
            dynamicWord.Visible = false;
            dynamicWord.DisplayAlerts = 0;
            document = dynamicWord.Documents.Open(stagedDocx);
            dynamic dynamicDocument = document;

            var embeddedCount = 0;
            // Diagrams are embedded from last to first. A missing bookmark throws, so the whole
            // export ends as Failed and the original file is not replaced.
            for (var index = convertedDiagrams.Count - 1; index >= 0; index--)
            {
                var (diagramId, vsdxPath) = convertedDiagrams[index];
                var bookmark = "wx_mermaid_" + diagramId;
                if (!(bool)dynamicDocument.Bookmarks.Exists(bookmark))
                    throw new InvalidOperationException(
                        "Word bookmark missing: " + bookmark);

                dynamic bookmarkRange = dynamicDocument.Bookmarks[bookmark].Range;
                dynamicDocument.InlineShapes.AddOLEObject(
                    FileName: vsdxPath,
                    LinkToFile: false,
                    DisplayAsIcon: false,
                    Range: bookmarkRange);
                embeddedCount++;
            }

            // Every converted drawing must have produced one embed call.
            if (embeddedCount != convertedDiagrams.Count)
                throw new InvalidOperationException(
                    "Visio object count mismatch");

            // Save writes the staged copy. Close(false) then avoids any save prompt, and each COM
            // object is released and nulled so that finally skips it.
            dynamicDocument.Save();
            dynamicDocument.Close(false);
            Marshal.FinalReleaseComObject(document);
            document = null;
            dynamicWord.Quit();
            Marshal.FinalReleaseComObject(word);
            word = null;
            File.Copy(stagedDocx, docxPath, overwrite: true);
            return Result.Embedded;
        }
        catch (Exception error)
        {
            // The error is appended to a log in the temp folder. A failure to log is ignored, and
            // Failed is still returned.
            try
            {
                File.AppendAllText(
                    Path.Combine(Path.GetTempPath(), "mdeditor_visio.log"),
                    error + Environment.NewLine);
            }
            catch { }
            return Result.Failed;
        }
        finally
        {
            // Each cleanup step has its own try so that one failure does not skip the rest. Only
            // objects still non-null, which means not released on the success path, are closed or
            // quit.
            try
            {
                if (document is not null)
                {
                    dynamic dynamicDocument = document;
                    dynamicDocument.Close(false);
                }
            }
            catch { }
            try
            {
                if (visioDocument is not null)
                {
                    dynamic dynamicVisioDocument = visioDocument;
                    dynamicVisioDocument.Close();
                }
            }
            catch { }
            try
            {
                if (word is not null)
                {
                    dynamic dynamicWord = word;
                    dynamicWord.Quit();
                }
            }
            catch { }
            try
            {
                if (visio is not null)
                {
                    dynamic dynamicVisio = visio;
                    dynamicVisio.Quit();
                }
            }
            catch { }
            try { Directory.Delete(stagingDirectory, recursive: true); }
            catch { }
        }
    }

    /// <summary>
    /// Collects &lt;line&gt; elements whose class contains "messageLine" and that carry marker-end,
    /// removing each one whose four coordinates parse. A class containing "messageLine1" marks the
    /// arrow dashed. The input string comes back unchanged when there is no root, the viewBox is
    /// unusable, nothing was removed, or parsing throws.
    /// </summary>
    private static (
        string Svg,
        List<NativeArrow> Arrows,
        SvgViewBox ViewBox) PrepareSequenceArrows(string svg)
    {
        var arrows = new List<NativeArrow>();
        try
        {
            var document = XDocument.Parse(svg);
            var root = document.Root;
            if (root is null)
                return (svg, arrows, default);

            // The viewBox is split on spaces, commas or tabs and must yield exactly four numbers;
            // "0 0 800 600" gives X 0, Y 0, Width 800, Height 600.
            var values = (root.Attribute("viewBox")?.Value ?? "")
                .Split([' ', ',', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (values.Length != 4 ||
                !values.All(value => double.TryParse(
                    value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out _)))
                return (svg, arrows, default);
            var viewBox = new SvgViewBox(
                double.Parse(values[0], CultureInfo.InvariantCulture),
                double.Parse(values[1], CultureInfo.InvariantCulture),
                double.Parse(values[2], CultureInfo.InvariantCulture),
                double.Parse(values[3], CultureInfo.InvariantCulture));
            if (viewBox.Width <= 0 || viewBox.Height <= 0)
                return (svg, arrows, default);

            // ToArray materializes the matches first, so removing elements does not disturb the
            // Descendants enumeration.
            foreach (var element in root
                .Descendants()
                .Where(element => element.Name.LocalName == "line" &&
                    (element.Attribute("class")?.Value.Contains(
                        "messageLine", StringComparison.Ordinal) == true) &&
                    element.Attribute("marker-end") is not null)
                .ToArray())
            {
                // A line with any missing or non-numeric coordinate stays in the SVG and is
                // imported like other content.
                if (TryCoordinate(element, "x1", out var x1) &&
                    TryCoordinate(element, "y1", out var y1) &&
                    TryCoordinate(element, "x2", out var x2) &&
                    TryCoordinate(element, "y2", out var y2))
                {
                    arrows.Add(new NativeArrow(
                        x1,
                        y1,
                        x2,
                        y2,
                        element.Attribute("class")?.Value.Contains(
                            "messageLine1",
                            StringComparison.Ordinal) == true));
                    element.Remove();
                }
            }

            // DisableFormatting serializes without adding indentation whitespace to the SVG.
            return (
                arrows.Count == 0
                    ? svg
                    : document.ToString(SaveOptions.DisableFormatting),
                arrows,
                viewBox);
        }
        catch
        {
            return (svg, [], default);
        }
    }

    /// <summary>
    /// Parses one attribute with the invariant culture. A missing attribute passes null, which
    /// TryParse rejects, and a value such as "10px" also fails.
    /// </summary>
    private static bool TryCoordinate(
        XElement element,
        string name,
        out double value) => double.TryParse(
            element.Attribute(name)?.Value,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value);

    /// <summary>
    /// Maps SVG user units onto the imported shape's bounding box, whose centre is PinX/PinY, and
    /// flips y because SVG y grows downward while page y grows upward. Example: viewBox 0 0 800 600
    /// with PinX 5, PinY 4, Width 8, Height 6 gives left 1 and top 7, so the point (400,150) lands
    /// at x 1+400/800*8=5 and y 7-150/600*6=5.5.
    /// </summary>
    private static void DrawSequenceArrows(
        dynamic page,
        dynamic imported,
        List<NativeArrow> arrows,
        SvgViewBox box)
    {
        // Sizes are read in internal units, the same units DrawLine takes below.
        double pinX = (double)imported.CellsU("PinX").ResultIU;
        double pinY = (double)imported.CellsU("PinY").ResultIU;
        double width = (double)imported.CellsU("Width").ResultIU;
        double height = (double)imported.CellsU("Height").ResultIU;
        var left = pinX - width / 2.0;
        var top = pinY + height / 2.0;

        foreach (var arrow in arrows)
        {
            var x1 = left + (arrow.X1 - box.X) / box.Width * width;
            var y1 = top - (arrow.Y1 - box.Y) / box.Height * height;
            var x2 = left + (arrow.X2 - box.X) / box.Width * width;
            var y2 = top - (arrow.Y2 - box.Y) / box.Height * height;

            dynamic shape = page.DrawLine(x1, y1, x2, y2);
            // Lines are black at 0.6 pt, with pattern 2 for dashed messages and 1 otherwise.
            shape.CellsU("LineColor").FormulaU = "RGB(0,0,0)";
            shape.CellsU("LineWeight").FormulaU = "0.6 pt";
            shape.CellsU("LinePattern").FormulaU = arrow.Dashed ? "2" : "1";
            shape.CellsU("EndArrow").FormulaU = "4";
            shape.CellsU("EndArrowSize").FormulaU = "2";
        }
    }

    /// <summary>
    /// Flattens groups on the page and then restyles every shape. Up to 32 passes run because
    /// ungrouping can expose nested groups, and the loop stops early after a pass that ungroups
    /// nothing.
    /// </summary>
    private static void NormalizeImportedShapes(dynamic page)
    {
        for (var pass = 0; pass < 32; pass++)
        {
            var changed = false;
            // The index runs downward because Ungroup changes the Shapes collection, and removing
            // a later group leaves lower indices where they were.
            for (var index = (int)page.Shapes.Count; index >= 1; index--)
            {
                dynamic shape = page.Shapes[index];
                if ((int)shape.Type != 2)
                    continue;
                try
                {
                    shape.Ungroup();
                    changed = true;
                }
                catch { }
            }
            if (!changed)
                break;
        }

        // Shapes with text get FillPattern 0 after the black 0.6 pt line. Shapes whose cells
        // cannot be set are skipped.
        for (var index = 1; index <= (int)page.Shapes.Count; index++)
        {
            dynamic shape = page.Shapes[index];
            try
            {
                shape.CellsU("LineColor").FormulaU = "RGB(0,0,0)";
                shape.CellsU("LineWeight").FormulaU = "0.6 pt";
                if (!string.IsNullOrWhiteSpace((string)shape.Text))
                    shape.CellsU("FillPattern").FormulaU = "0";
            }
            catch { }
        }
    }

    /// <summary>
    /// Start and end of one removed message line, in SVG user units.
    /// </summary>
    private readonly record struct NativeArrow(
        double X1,
        double Y1,
        double X2,
        double Y2,
        bool Dashed);

    /// <summary>
    /// Division by Width and Height in DrawSequenceArrows is safe, because arrows are only returned
    /// alongside a viewBox whose sides are both positive.
    /// </summary>
    private readonly record struct SvgViewBox(
        double X,
        double Y,
        double Width,
        double Height);

    /// <summary>
    /// Outcome of an embed attempt; the caller's document is only replaced on the path that returns
    /// Embedded.
    /// </summary>
    internal enum Result
    {
        Unavailable,
        Embedded,
        Failed
    }
}
