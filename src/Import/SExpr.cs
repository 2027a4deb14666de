using System.Globalization;
using System.Text;

namespace AntennaCore.Import;

/// <summary>
/// One node of a parsed KiCad design file: either an atom — a bare word, a number as
/// written, or a quoted string — or a list of further nodes. The board and schematic
/// share the format, so this is a small general reader and each importer walks its
/// own tree rather than deserializing into fixed types.
/// </summary>
internal sealed class SExpr
{
    private SExpr(string? atom) => Atom = atom;

    /// <summary>
    /// Null for a list node; an atom with an empty string value is still an atom, not a list.
    /// </summary>
    public string? Atom { get; }

    /// <summary>The nested nodes; empty for an atom.</summary>
    public List<SExpr> Items { get; } = [];

    /// <summary>The first atom of a list — its tag ("gr_poly", "segment", ...) — or "".</summary>
    public string Head => Atom is null && Items.Count > 0 ? Items[0].Atom ?? "" : "";

    /// <summary>The first nested list with the given head, or null.</summary>
    public SExpr? this[string head]
    {
        get
        {
            foreach (var item in Items)
                if (item.Atom is null && item.Head == head)
                    return item;
            return null;
        }
    }

    /// <summary>Every nested list with the given head.</summary>
    public IEnumerable<SExpr> All(string head) => Items.Where(i => i.Atom is null && i.Head == head);

    /// <summary>The nested items besides the head, atoms only (for flag lists like (attr smd exclude_from_sim)).</summary>
    public IEnumerable<string> Atoms => Items.Skip(1).Where(i => i.Atom is not null).Select(i => i.Atom!);

    /// <summary>The i-th nested item as an atom, or null.</summary>
    public string? S(int i) => i < Items.Count ? Items[i].Atom : null;

    /// <summary>The i-th nested item as a number, or the fallback.</summary>
    public double D(int i, double fallback = 0) =>
        double.TryParse(S(i), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    /// <summary>Parse one file (its single top-level list).</summary>
    public static SExpr Parse(string text)
    {
        // An explicit stack, not recursion: fabricators' generated files nest a
        // list per shape, deeply enough to overflow the thread stack otherwise.
        var stack = new Stack<SExpr>();
        SExpr? root = null;
        var buffer = new StringBuilder();
        var i = 0;
        var n = text.Length;
        while (i < n)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '(')
            {
                var list = new SExpr(null);
                if (stack.Count > 0) stack.Peek().Items.Add(list);
                else if (root is null) root = list;
                else throw new InvalidDataException("more than one top-level list");
                stack.Push(list);
                i++;
                continue;
            }
            if (c == ')')
            {
                if (stack.Count == 0) throw new InvalidDataException("unbalanced ')'");
                stack.Pop();
                i++;
                // Stop at the close of the top list so anything after it can be checked as
                // trailing text below.
                if (stack.Count == 0) break;
                continue;
            }
            string atom;
            if (c == '"')
            {
                buffer.Clear();
                i++;
                while (i < n && text[i] != '"')
                {
                    // A backslash takes the next character literally except n, t and r; a
                    // backslash as the file's last character is kept as itself.
                    if (text[i] == '\\' && i + 1 < n)
                    {
                        i++;
                        buffer.Append(text[i] switch { 'n' => '\n', 't' => '\t', 'r' => '\r', var other => other });
                    }
                    else buffer.Append(text[i]);
                    i++;
                }
                // An unterminated string also steps past the end here, so the atom takes the rest
                // of the file and the check after the loop reports the open list.
                i++; // the closing quote
                atom = buffer.ToString();
            }
            else
            {
                var start = i;
                while (i < n && !char.IsWhiteSpace(text[i]) && text[i] != '(' && text[i] != ')') i++;
                atom = text[start..i];
            }
            // An atom before any opening paren has no list to join, so text that does not start
            // with "(" is rejected here.
            if (stack.Count == 0) throw new InvalidDataException("not an S-expression file");
            stack.Peek().Items.Add(new SExpr(atom));
        }
        // The loop above stops at the top list's closing paren; blank space after it
        // is normal, anything else means the file kept going and the importer would
        // read only the first list.
        if (root is null || stack.Count > 0)
            throw new InvalidDataException("unbalanced parentheses (is the file truncated?)");
        while (i < n && char.IsWhiteSpace(text[i]))
            i++;
        if (i < n)
        {
            // The line number counts newlines before the first stray character, so with text
            // "(a)\n\nx" it reports line 3.
            var line = 1;
            for (var j = 0; j < i; j++)
                if (text[j] == '\n') line++;
            throw new InvalidDataException($"unbalanced parentheses: the top-level list closes before line {line}, but the file goes on");
        }
        return root;
    }
}
