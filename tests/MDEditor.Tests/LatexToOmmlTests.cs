/*
 * Converts LaTeX strings with LatexToOmml.Convert and checks the Office Math XML by counting and
 * reading elements in the math namespace, not by comparing whole strings. Each test also checks
 * that commands such as \dfrac, or spacing arguments such as [6pt], never show up as literal text.
 * Some tests also load the result into the Open XML SDK's OfficeMath to check that the root
 * element is oMath.
 */
using System.Xml.Linq;
using MDEditor.Export;
using Xunit;
using OfficeMath = DocumentFormat.OpenXml.Math.OfficeMath;

namespace MDEditor.Tests;

public class LatexToOmmlTests
{
    /// <summary>
    /// Every Descendants lookup needs this namespace because OMML elements are namespaced; a bare
    /// local name would match nothing.
    /// </summary>
    private static readonly XNamespace M = "http://schemas.openxmlformats.org/officeDocument/2006/math";

    [Fact]
    public void Maxwell_GivesTwoFractionsTwoRowsInABrace()
    {
        var xml = LatexToOmml.Convert(@"\begin{cases}
\nabla\cdot\mathbf{E}=\dfrac{\rho}{\varepsilon_0} & \text{（高斯定律）} \\[6pt]
\nabla\times\mathbf{B}=\mu_0\mathbf{J}+\mu_0\varepsilon_0\dfrac{\partial\mathbf{E}}{\partial t}
\end{cases}");

        Assert.NotNull(xml);
        var root = XElement.Parse(xml);
        // Joining all m:t runs gives the visible text, including the Greek letter and the CJK note
        // from \text.
        var text = string.Concat(root.Descendants(M + "t").Select(t => t.Value));
        // There is one m:f per \dfrac: ρ over ε₀, and ∂E over ∂t.
        Assert.Equal(2, root.Descendants(M + "f").Count());
        // The two cases rows are split by \\; the [6pt] after it must be consumed, not printed.
        Assert.Equal(2, root.Descendants(M + "mr").Count());
        Assert.Contains(root.Descendants(M + "begChr"), e => (string?)e.Attribute(M + "val") == "{");
        Assert.Contains("ε", text);
        Assert.Contains("（高斯定律）", text);
        Assert.DoesNotContain("dfrac", text);
        Assert.DoesNotContain("[6pt]", text);
        Assert.Equal("oMath", new OfficeMath(xml).LocalName);
    }

    [Fact]
    public void RootsLimitsDelimitersAndMatrices_BecomeTheirOmmlElements()
    {
        var root = XElement.Parse(LatexToOmml.Convert(@"\sqrt[3]{x} + \sum_{i=1}^{n} x_i^2 + \left( a \right] + \begin{pmatrix} 1 & 2 \\ 3 & 4 \end{pmatrix}")!);

        // The optional [3] of \sqrt becomes the radical's degree.
        Assert.Equal("3", root.Descendants(M + "deg").Single().Value);
        var nary = root.Descendants(M + "nary").Single();
        // \sum becomes an n-ary with ∑ as its character, i=1 and n as its limits, and x_i^2 as its
        // body, whose text reads "xi2".
        Assert.Equal(["∑", "i=1", "n", "xi2"], new[] { nary.Descendants(M + "chr").Single().Attribute(M + "val")!.Value,
            nary.Element(M + "sub")!.Value, nary.Element(M + "sup")!.Value, nary.Element(M + "e")!.Value });
        // x_i^2 becomes a single sub-superscript, not a subscript nested inside a superscript.
        Assert.Single(nary.Descendants(M + "sSubSup"));
        // Document order puts \left( a \right] first, with its unmatched closing bracket kept, and
        // the pmatrix parentheses second.
        Assert.Equal([("(", "]"), ("(", ")")], root.Descendants(M + "dPr")
            .Select(d => ((string?)d.Element(M + "begChr")!.Attribute(M + "val"), (string?)d.Element(M + "endChr")!.Attribute(M + "val"))));
        Assert.Equal(["12", "34"], root.Descendants(M + "mr").Select(row => row.Value));
    }

    [Fact]
    public void AccentsFontsDotsAndAligned_BecomeOmmlRatherThanCommandNames()
    {
        var xml = LatexToOmml.Convert(@"\begin{aligned} \vec{E} &= q\,\hat{n} \\ x &\in \mathbb{R}, \quad a_1, \dots, a_n \end{aligned}");

        Assert.NotNull(xml);
        var root = XElement.Parse(xml);
        // \vec maps to the combining right arrow U+20D7 and \hat to the combining circumflex
        // U+0302, each over its argument.
        Assert.Equal([("\u20D7", "E"), ("\u0302", "n")], root.Descendants(M + "acc")
            .Select(a => ((string)a.Descendants(M + "chr").Single().Attribute(M + "val")!, a.Element(M + "e")!.Value)));
        // \mathbb becomes a run with double-struck script, not a command name.
        Assert.Equal("double-struck", (string?)root.Descendants(M + "r").Single(r => r.Value == "R").Descendants(M + "scr").Single().Attribute(M + "val"));
        Assert.Contains("…", root.Value);
        Assert.Equal(2, root.Descendants(M + "mr").Count());
        // aligned builds a matrix of two rows with no surrounding delimiter, unlike cases and
        // pmatrix.
        Assert.Empty(root.Descendants(M + "d"));
        Assert.Equal("oMath", new OfficeMath(xml).LocalName);
    }
}
