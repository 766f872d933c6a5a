/*
 * Self-test checks on export output. Each throws InvalidDataException when the result lacks an
 * expected structure, and RunExportSelfTestAsync calls them after writing its test files.
 */
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Text.Json;
using Microsoft.Win32;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Math;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using OfficeMath = DocumentFormat.OpenXml.Math.OfficeMath;
namespace MDEditor;
public partial class MainWindow
{
    static void VerifyWordTableMath(string docx)
    {
        using var document = WordprocessingDocument.Open(docx, false);
        // A missing part, document or body makes the chain yield null, which also fails the !=
        // true test.
        if (document.MainDocumentPart?.Document?.Body?.Elements<Table>()
            .SelectMany(t => t.Descendants<TableCell>())
            .SelectMany(c => c.Descendants<OfficeMath>())
            .Any() != true)
            throw new InvalidDataException("Word 表格内的公式未转换为可编辑公式");
    }

    static void VerifyMaxwellFormulaConversion()
    {
        var omml = MDEditor.Export.LatexToOmml.Convert(@"\begin{cases}
\nabla\cdot\mathbf{E}=\dfrac{\rho}{\varepsilon_0} & \text{（高斯定律）} \\[6pt]
\nabla\times\mathbf{B}=\mu_0\mathbf{J}+\mu_0\varepsilon_0\dfrac{\partial\mathbf{E}}{\partial t}
\end{cases}");
        if (omml == null) throw new InvalidDataException("麦克斯韦方程转换失败");
        var root = System.Xml.Linq.XElement.Parse(omml);
        System.Xml.Linq.XNamespace ns = "http://schemas.openxmlformats.org/officeDocument/2006/math";
        var text = string.Concat(root.Descendants(ns + "t").Select(t => t.Value));
        // The sample has two \dfrac commands, two rows and an opening brace. So the result needs
        // exactly two fractions, two matrix rows, a { delimiter and the ε symbol, with no leftover
        // dfrac or [6pt] text.
        if (root.Descendants(ns + "f").Count() != 2 || root.Descendants(ns + "mr").Count() != 2
            || !root.Descendants(ns + "begChr").Any(e => (string)e.Attribute(ns + "val") == "{") || !text.Contains('ε') || text.Contains("dfrac") || text.Contains("[6pt]"))
            throw new InvalidDataException("麦克斯韦方程的分数、符号或方程组结构不正确");
    }
}
