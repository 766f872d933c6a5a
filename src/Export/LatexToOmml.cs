using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace MDEditor.Export;

/// <summary>
/// Turns LaTeX math into Office Math (OMML) through a small recursive-descent parser, or into
/// readable plain text when it can't be parsed.
/// </summary>
public static class LatexToOmml
{
    private const string MathNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/math";

    /// <summary>Commands written as one character; ",", ";", " " and "!" are spacing, "{" to "_" escaped characters.</summary>
    private static readonly Dictionary<string, string> Symbols = new()
    {
        ["alpha"] = "α", ["beta"] = "β", ["gamma"] = "γ", ["delta"] = "δ", ["epsilon"] = "ϵ",
        ["varepsilon"] = "ε", ["zeta"] = "ζ", ["eta"] = "η", ["theta"] = "θ", ["vartheta"] = "ϑ",
        ["iota"] = "ι", ["kappa"] = "κ", ["lambda"] = "λ", ["mu"] = "μ", ["nu"] = "ν", ["xi"] = "ξ",
        ["pi"] = "π", ["rho"] = "ρ", ["sigma"] = "σ", ["tau"] = "τ", ["upsilon"] = "υ", ["phi"] = "ϕ",
        ["varphi"] = "φ", ["chi"] = "χ", ["psi"] = "ψ", ["omega"] = "ω",
        ["Gamma"] = "Γ", ["Delta"] = "Δ", ["Theta"] = "Θ", ["Lambda"] = "Λ", ["Xi"] = "Ξ", ["Pi"] = "Π",
        ["Sigma"] = "Σ", ["Upsilon"] = "Υ", ["Phi"] = "Φ", ["Psi"] = "Ψ", ["Omega"] = "Ω",
        ["nabla"] = "∇", ["cdot"] = "⋅", ["times"] = "×", ["partial"] = "∂", ["pm"] = "±", ["mp"] = "∓",
        ["leq"] = "≤", ["le"] = "≤", ["geq"] = "≥", ["ge"] = "≥", ["neq"] = "≠", ["ne"] = "≠",
        ["infty"] = "∞", ["approx"] = "≈", ["equiv"] = "≡", ["div"] = "÷", ["in"] = "∈",
        ["to"] = "→", ["rightarrow"] = "→", ["leftarrow"] = "←", ["Rightarrow"] = "⇒",
        ["cdots"] = "⋯", ["ldots"] = "…", ["sum"] = "∑", ["prod"] = "∏", ["int"] = "∫",
        ["dots"] = "…", ["vdots"] = "⋮", ["ddots"] = "⋱",
        ["iint"] = "∬", ["oint"] = "∮", ["sqrt"] = "√", ["quad"] = "\u2003", ["qquad"] = "\u2003\u2003",
        [","] = "\u2009", [";"] = "\u2005", [" "] = " ", ["!"] = "",
        ["{"] = "{", ["}"] = "}", ["|"] = "‖", ["%"] = "%", ["$"] = "$", ["#"] = "#", ["&"] = "&", ["_"] = "_",
        ["langle"] = "⟨", ["rangle"] = "⟩"
    };

    /// <summary>Written upright, as their name.</summary>
    private static readonly HashSet<string> Functions =
        ["sin", "cos", "tan", "cot", "sec", "csc", "log", "ln", "exp", "lim", "max", "min", "det"];

    /// <summary>Accents drawn over their argument, with the combining character Office Math draws.</summary>
    private static readonly Dictionary<string, string> Accents = new()
    {
        ["vec"] = "\u20D7", ["hat"] = "\u0302", ["bar"] = "\u0305", ["tilde"] = "\u0303", ["dot"] = "\u0307", ["ddot"] = "\u0308"
    };

    /// <summary>The environments known, with the brackets drawn around their grid.</summary>
    private static readonly Dictionary<string, (string Begin, string End)?> Environments = new()
    {
        ["cases"] = ("{", ""),
        ["matrix"] = null,
        ["pmatrix"] = ("(", ")"),
        ["bmatrix"] = ("[", "]"),
        ["aligned"] = null, ["align"] = null, ["align*"] = null, ["gathered"] = null
    };

    /// <summary>The n-ary operators, with their limits above and below (sum, product) or beside (integrals).</summary>
    private static readonly (string Name, string Character, string Limits)[] NaryOperators =
        [("sum", "∑", "undOvr"), ("prod", "∏", "undOvr"), ("int", "∫", "subSup"), ("iint", "∬", "subSup"), ("oint", "∮", "subSup")];

    private static readonly Regex LineBreakRegex = new(@"\\\\(\s*\[[^\]]*\])?");
    private static readonly Regex EnvironmentRegex = new(@"\\(begin|end)\s*\{[^{}]*\}");
    private static readonly Regex StyleRegex = new(@"\\(?:text|math[a-z]+|operatorname)\s*\{([^{}]*)\}");
    private static readonly Regex FractionRegex = new(@"\\[dtc]?frac\s*\{([^{}]*)\}\s*\{([^{}]*)\}");
    private static readonly Regex RootRegex = new(@"\\sqrt\s*\{([^{}]*)\}");
    private static readonly Regex CommandRegex = new(@"\\([A-Za-z]+)");
    private static readonly Regex EscapeRegex = new(@"\\([^A-Za-z])|[{}&]");

    /// <summary>
    /// An m:oMath element with the math namespace declared, or null when the LaTeX can't be parsed
    /// (unbalanced braces, an unknown environment, a \left without \right).
    /// </summary>
    public static string? Convert(string latex)
    {
        try
        {
            return $"<m:oMath xmlns:m=\"{MathNamespace}\">{new Parser(latex).ParseFormula()}</m:oMath>";
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Readable plain text: commands become their characters, fractions "a/b", braces are dropped,
    /// e.g. "\frac{\alpha}{2}" gives "α/2".
    /// </summary>
    public static string ConvertSimple(string latex)
    {
        var text = EnvironmentRegex.Replace(latex, "");
        text = LineBreakRegex.Replace(text, " ");
        // Symbols first, so the fraction and root patterns below see "α" rather than "\alpha".
        text = CommandRegex.Replace(text, m =>
            m.Groups[1].Value is "sqrt" || !Symbols.TryGetValue(m.Groups[1].Value, out var symbol) ? m.Value : symbol);
        // Innermost first, so each pass can reach the next enclosing fraction or root.
        string previous;
        do
        {
            previous = text;
            text = StyleRegex.Replace(text, "$1");
            text = FractionRegex.Replace(text, m => Group(m.Groups[1].Value) + "/" + Group(m.Groups[2].Value));
            text = RootRegex.Replace(text, m => "√" + Group(m.Groups[1].Value));
        } while (text != previous);
        text = CommandRegex.Replace(text, m =>
            Functions.Contains(m.Groups[1].Value) ? m.Groups[1].Value : Symbols.GetValueOrDefault(m.Groups[1].Value, ""));
        text = EscapeRegex.Replace(text, m =>
            m.Groups[1].Success ? Symbols.GetValueOrDefault(m.Groups[1].Value, m.Groups[1].Value) : m.Value == "&" ? " " : "");
        return Regex.Replace(text, @"\s+", " ").Trim();
    }

    private static string Group(string text) => text.Trim().Length > 1 ? "(" + text.Trim() + ")" : text.Trim();

    /// <summary>
    /// Each Parse method reads from pos and returns OMML. Errors throw FormatException, which
    /// Convert turns into null.
    /// </summary>
    private sealed class Parser(string source)
    {
        private int _pos;
        private string? _style;
        private string? _script;

        public string ParseFormula()
        {
            var result = ParseGrid(null);
            if (_pos < source.Length) throw new FormatException("Unexpected " + source[_pos]);
            return result;
        }

        /// <summary>
        /// Cells split by &amp; and rows by \\ (an optional [6pt] after it is skipped). One cell
        /// alone is returned as it is; more make an m:m, left-aligned for cases.
        /// </summary>
        private string ParseGrid(string? environment)
        {
            var rows = new List<List<string>> { new() };
            while (true)
            {
                rows[^1].Add(ParseSequence());
                if (Peek() == '&')
                {
                    _pos++;
                }
                else if (LookingAt(@"\\"))
                {
                    _pos += 2;
                    SkipSpaces();
                    if (Peek() == '[')
                    {
                        int close = source.IndexOf(']', _pos);
                        if (close < 0) throw new FormatException("Unclosed [");
                        _pos = close + 1;
                    }
                    rows.Add([]);
                }
                else break;
            }
            // A trailing \\ leaves an empty last row.
            if (rows.Count > 1 && rows[^1] is [""]) rows.RemoveAt(rows.Count - 1);
            if (environment is null && rows is [[var single]]) return single;

            int columns = rows.Max(row => row.Count);
            var xml = new StringBuilder("<m:m>");
            if (environment == "cases")
            {
                xml.Append($"<m:mPr><m:mcs><m:mc><m:mcPr><m:count m:val=\"{columns}\"/><m:mcJc m:val=\"left\"/></m:mcPr></m:mc></m:mcs></m:mPr>");
            }
            foreach (var row in rows)
            {
                xml.Append("<m:mr>");
                // Short rows are filled up. An empty cell holds a space of normal text, since readers
                // that turn OMML into their own formula language fail on an empty one.
                foreach (var cell in row.Concat(Enumerable.Repeat("", columns - row.Count)))
                {
                    xml.Append("<m:e>").Append(cell.Length > 0 ? cell : Run(" ", normalText: true)).Append("</m:e>");
                }
                xml.Append("</m:mr>");
            }
            return xml.Append("</m:m>").ToString();
        }

        /// <summary>Reads up to the end, a closing brace, &amp;, \\, \right or \end.</summary>
        private string ParseSequence()
        {
            var xml = new StringBuilder();
            while (true)
            {
                SkipSpaces();
                if (AtSequenceEnd()) return xml.ToString();
                xml.Append(ParseScripted());
            }
        }

        /// <summary>An atom with any ^ and _ after it; \sum and \int take the next atom as their body.</summary>
        private string ParseScripted()
        {
            var nary = NaryOperators.FirstOrDefault(op => LookingAtCommand(op.Name));
            if (nary.Name is not null) _pos += nary.Name.Length + 1;
            var baseXml = nary.Name is null ? ParseAtom() : "";

            string? sub = null, sup = null;
            while (true)
            {
                SkipSpaces();
                if (Peek() == '^') { _pos++; sup = ParseAtom(); }
                else if (Peek() == '_') { _pos++; sub = ParseAtom(); }
                else break;
            }

            if (nary.Name is not null)
            {
                SkipSpaces();
                bool atEnd = AtSequenceEnd();
                return $"<m:nary><m:naryPr><m:chr m:val=\"{nary.Character}\"/><m:limLoc m:val=\"{nary.Limits}\"/>" +
                    (sub is null ? "<m:subHide m:val=\"1\"/>" : "") + (sup is null ? "<m:supHide m:val=\"1\"/>" : "") +
                    $"</m:naryPr><m:sub>{sub}</m:sub><m:sup>{sup}</m:sup><m:e>{(atEnd ? "" : ParseScripted())}</m:e></m:nary>";
            }
            if (sub is not null && sup is not null)
                return $"<m:sSubSup><m:e>{baseXml}</m:e><m:sub>{sub}</m:sub><m:sup>{sup}</m:sup></m:sSubSup>";
            if (sup is not null) return $"<m:sSup><m:e>{baseXml}</m:e><m:sup>{sup}</m:sup></m:sSup>";
            if (sub is not null) return $"<m:sSub><m:e>{baseXml}</m:e><m:sub>{sub}</m:sub></m:sSub>";
            return baseXml;
        }

        /// <summary>A braced group, a command with its arguments, a number or one character.</summary>
        private string ParseAtom()
        {
            SkipSpaces();
            if (_pos >= source.Length) throw new FormatException("Missing argument");
            char c = source[_pos];
            if (c == '{')
            {
                _pos++;
                var inner = ParseGroupBody();
                Expect('}');
                return inner;
            }
            if (c == '\\') return ParseCommand();
            if (char.IsAsciiDigit(c))
            {
                int start = _pos;
                while (_pos < source.Length && (char.IsAsciiDigit(source[_pos]) || source[_pos] == '.')) _pos++;
                return Run(source[start.._pos]);
            }
            if (c is '}' or '&' or '^' or '_') throw new FormatException("Unexpected " + c);
            _pos++;
            return Run(c.ToString());
        }

        /// <summary>A group holds one cell: &amp; or \\ inside braces has no grid to belong to.</summary>
        private string ParseGroupBody()
        {
            var inner = ParseSequence();
            if (Peek() != '}') throw new FormatException("Unbalanced braces");
            return inner;
        }

        private string ParseCommand()
        {
            _pos++;
            if (_pos >= source.Length) throw new FormatException("Lone backslash");
            int start = _pos;
            if (char.IsAsciiLetter(source[_pos]))
            {
                while (_pos < source.Length && char.IsAsciiLetter(source[_pos])) _pos++;
            }
            else
            {
                _pos++;
            }
            string name = source[start.._pos];

            switch (name)
            {
                case "frac" or "dfrac" or "tfrac" or "cfrac":
                    var numerator = ParseAtom();
                    var denominator = ParseAtom();
                    return $"<m:f><m:num>{numerator}</m:num><m:den>{denominator}</m:den></m:f>";
                case "sqrt":
                    SkipSpaces();
                    string? degree = null;
                    if (Peek() == '[')
                    {
                        int close = source.IndexOf(']', _pos);
                        if (close < 0) throw new FormatException("Unclosed [");
                        degree = new Parser(source[(_pos + 1)..close]).ParseFormula();
                        _pos = close + 1;
                    }
                    var radicand = ParseAtom();
                    return degree is null
                        ? $"<m:rad><m:radPr><m:degHide m:val=\"1\"/></m:radPr><m:deg/><m:e>{radicand}</m:e></m:rad>"
                        : $"<m:rad><m:deg>{degree}</m:deg><m:e>{radicand}</m:e></m:rad>";
                case "text" or "operatorname":
                    return Run(ReadRawGroup(), normalText: true);
                case "mathbf" or "mathrm" or "mathit" or "boldsymbol" or "mathbb" or "mathcal":
                    var outer = (_style, _script);
                    _style = name == "mathbf" ? "b" : name == "boldsymbol" ? "bi" : name == "mathit" ? "i" : "p";
                    _script = name == "mathbb" ? "double-struck" : name == "mathcal" ? "script" : null;
                    var styled = ParseAtom();
                    (_style, _script) = outer;
                    return styled;
                case "left":
                    var opening = ReadDelimiter();
                    var inside = ParseSequence();
                    if (!LookingAtCommand("right")) throw new FormatException(@"\left without \right");
                    _pos += "right".Length + 1;
                    return Delimited(opening, ReadDelimiter(), inside);
                case "begin":
                    var environment = ReadRawGroup().Trim();
                    if (!Environments.TryGetValue(environment, out var brackets)) throw new FormatException("Unknown environment " + environment);
                    var grid = ParseGrid(environment);
                    if (!LookingAtCommand("end")) throw new FormatException("Missing \\end");
                    _pos += "end".Length + 1;
                    if (ReadRawGroup().Trim() != environment) throw new FormatException("Mismatched \\end");
                    return brackets is { } b ? Delimited(b.Begin, b.End, grid) : grid;
            }
            if (Accents.TryGetValue(name, out var accent))
                return $"<m:acc><m:accPr><m:chr m:val=\"{accent}\"/></m:accPr><m:e>{ParseAtom()}</m:e></m:acc>";
            if (Functions.Contains(name)) return Run(name, style: "p");
            return Symbols.TryGetValue(name, out var symbol) ? (symbol.Length == 0 ? "" : Run(symbol)) : Run(name, style: "p");
        }

        /// <summary>The delimiter after \left or \right: a character, \{, \}, \| or \langle/\rangle; "." is none.</summary>
        private string ReadDelimiter()
        {
            SkipSpaces();
            if (_pos >= source.Length) throw new FormatException("Missing delimiter");
            if (source[_pos] == '\\')
            {
                _pos++;
                int start = _pos;
                if (_pos < source.Length && char.IsAsciiLetter(source[_pos]))
                {
                    while (_pos < source.Length && char.IsAsciiLetter(source[_pos])) _pos++;
                }
                else _pos++;
                return Symbols.TryGetValue(source[start.._pos], out var symbol) ? symbol : throw new FormatException("Unknown delimiter");
            }
            char c = source[_pos++];
            return c == '.' ? "" : c.ToString();
        }

        /// <summary>The text of a {…} group as written, braces inside it balanced.</summary>
        private string ReadRawGroup()
        {
            SkipSpaces();
            Expect('{');
            int start = _pos, depth = 1;
            for (; _pos < source.Length; _pos++)
            {
                if (source[_pos] == '\\') { _pos++; continue; }
                if (source[_pos] == '{') depth++;
                else if (source[_pos] == '}' && --depth == 0) return source[start.._pos++];
            }
            throw new FormatException("Unbalanced braces");
        }

        private string Delimited(string begin, string end, string inner) =>
            $"<m:d><m:dPr><m:begChr m:val=\"{Escape(begin)}\"/><m:endChr m:val=\"{Escape(end)}\"/></m:dPr><m:e>{inner}</m:e></m:d>";

        /// <summary>An m:r: style "b" bold, "bi" bold italic, "p" upright, "i" italic, in the current script; normal text for \text.</summary>
        private string Run(string text, bool normalText = false, string? style = null)
        {
            style ??= _style;
            string properties = normalText ? "<m:rPr><m:nor/></m:rPr>"
                : style is null ? "" : $"<m:rPr>{(_script is null ? "" : $"<m:scr m:val=\"{_script}\"/>")}<m:sty m:val=\"{style}\"/></m:rPr>";
            return $"<m:r>{properties}<m:t xml:space=\"preserve\">{Escape(text)}</m:t></m:r>";
        }

        private static string Escape(string text) => SecurityElement.Escape(text);

        private void Expect(char c)
        {
            if (Peek() != c) throw new FormatException("Expected " + c);
            _pos++;
        }

        private bool AtSequenceEnd() =>
            _pos >= source.Length || Peek() is '}' or '&' || LookingAt(@"\\") || LookingAtCommand("right") || LookingAtCommand("end");

        private char Peek() => _pos < source.Length ? source[_pos] : '\0';

        private bool LookingAt(string text) => string.CompareOrdinal(source, _pos, text, 0, text.Length) == 0;

        /// <summary>True at \name not followed by another letter, so \intercal is not read as \int.</summary>
        private bool LookingAtCommand(string name) =>
            LookingAt("\\" + name) &&
            (_pos + name.Length + 1 >= source.Length || !char.IsAsciiLetter(source[_pos + name.Length + 1]));

        private void SkipSpaces()
        {
            while (_pos < source.Length && char.IsWhiteSpace(source[_pos])) _pos++;
        }
    }
}
