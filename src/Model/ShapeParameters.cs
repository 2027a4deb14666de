using System.Globalization;
using System.Text.RegularExpressions;
using AntennaCore.Geometry;

namespace AntennaCore.Model;

/// <summary>
/// Knows, for each shape, which of its fields can be a named parameter, what the proposed
/// names are, and safety-checks the final names.
/// </summary>
public static partial class ShapeParameters
{
    /// <summary>
    /// (property name, suffix for proposed parameter names) of the settable fields of a
    /// shape in one dimension.
    /// </summary>
    private static IEnumerable<(string Field, string Suffix)> Fields(ShapeKind kind,
        ShapeDimension d) => (kind, d) switch
        {
            (_, ShapeDimension.Position) => [("X", "X"), ("Y", "Y")],
            (ShapeKind.Rectangle, ShapeDimension.Size) => [("Length", "L"), ("Width", "W")],
            (ShapeKind.Circle, ShapeDimension.Size) => [("Radius", "R")],
            (ShapeKind.Meander, ShapeDimension.Size) =>
                [("Length", "L"), ("Width", "W"), ("Pitch", "P"), ("Folds", "N")],
            (ShapeKind.Circle, ShapeDimension.Rotation) => [],
            (_, ShapeDimension.Rotation) => [("Rotation", "ROT")],
            _ => []
        };

    /// <summary>Reads a settable field of a shape by its property name.</summary>
    public static string Get(ShapeDef s, string field) => field switch
    {
        "X" => s.X, "Y" => s.Y,
        "Length" => s.Length, "Width" => s.Width, "Radius" => s.Radius,
        "Pitch" => s.Pitch, "Folds" => s.Folds, "Rotation" => s.Rotation,
        _ => ""
    };

    /// <summary>Writes a settable field of a shape by its property name.</summary>
    private static void Set(ShapeDef s, string field, string value)
    {
        switch (field)
        {
            case "X": s.X = value; break;
            case "Y": s.Y = value; break;
            case "Length": s.Length = value; break;
            case "Width": s.Width = value; break;
            case "Radius": s.Radius = value; break;
            case "Pitch": s.Pitch = value; break;
            case "Folds": s.Folds = value; break;
            case "Rotation": s.Rotation = value; break;
        }
    }

    [GeneratedRegex(@"[^A-Za-z0-9_]")]
    private static partial Regex NotNameChar();

    /// <summary>
    /// A shape's name made safe as a name component: the characters parameter names may
    /// not contain become underscores, and a leading digit gets an S before it.
    /// </summary>
    public static string SafeName(string text)
    {
        var s = NotNameChar().Replace(text.Trim(), "_");
        // An empty or blank name would have no first character to test.
        if (s.Length == 0) s = "S";
        return char.IsDigit(s[0]) ? "S" + s : s;
    }

    /// <summary>The shape of a valid parameter name: letters, digits and _, starting with a letter.</summary>
    [GeneratedRegex(@"^[A-Za-z_]\w*$")]
    public static partial Regex NameRule();

    /// <summary>
    /// How shapes are named after what they are: Rectangle, Rectangle2, ... Polygon.
    /// </summary>
    [GeneratedRegex(@"^(?<kind>Rectangle|Circle|Meander|Polygon)(?<n>\d*)$",
        RegexOptions.IgnoreCase)]
    private static partial Regex KindName();

    /// <summary>
    /// The prefix proposed parameter names start with: <c>Rectangle2</c> becomes
    /// <c>R2</c>, so <c>R2_L</c> and <c>R2_W</c> go together. A name that is not in the
    /// generated pattern falls back to <c>SafeName</c>.
    /// </summary>
    public static string ParameterStem(ShapeDef s)
    {
        var m = KindName().Match(s.Name.Trim());
        if (!m.Success) return SafeName(s.Name);
        // Only the first letter of the kind is kept, with the number: Rectangle2 gives R2.
        return char.ToUpperInvariant(m.Groups["kind"].Value[0]) + m.Groups["n"].Value;
    }

    /// <summary>The field's trimmed text when it is a plain invariant number, else null.</summary>
    private static string? PlainNumber(ShapeDef shape, string field)
    {
        var text = Get(shape, field).Trim();
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? text : null;
    }

    /// <summary>
    /// The rotation as whole quarter-turns, or null for anything but a plain number that
    /// is one.
    /// </summary>
    private static int? QuarterTurns(ShapeDef s)
    {
        var raw = PlainNumber(s, nameof(ShapeDef.Rotation));
        if (raw is null || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture,
                out var angle))
            return null;
        var q = angle / 90;
        // Written as !(x < eps) so a NaN or infinite angle, whose difference is NaN, also counts
        // as not a quarter-turn; 45 gives q = 0.5 and returns null.
        if (!(Math.Abs(q - Math.Round(q)) < 1e-9)) return null;
        // Folds any whole number of quarter-turns into 0..3, also negative ones: -90 gives q = -1,
        // and (-1 % 4 + 4) % 4 = 3.
        return (int)(((long)Math.Round(q) % 4 + 4) % 4);
    }

    /// <summary>
    /// The neighbours the generator will offer to connect size and position of, with which
    /// axis, sign and measured offset.
    /// </summary>
    public static List<ShapeLink> FindLinks(AntennaProject project, IReadOnlyList<ShapeDef> shapes)
    {
        var model = GeometryBuilder.Build(project).Model;
        var links = new List<ShapeLink>();
        if (model is null) return links;

        Bounds? AxisBounds(ShapeDef s)
        {
            // Only rectangles at whole quarter-turns have bounds that are their own sides, so only
            // those can be linked edge to edge.
            if (s.Kind != ShapeKind.Rectangle || QuarterTurns(s) is null) return null;
            return model.Shapes.FirstOrDefault(e => e.Name == s.Name)?.Bounds;
        }
        // Each shape is linked only to an earlier one in the list, so links never form a cycle,
        // and the first shape never gets a link.
        for (var i = 1; i < shapes.Count; i++)
        {
            var own = AxisBounds(shapes[i]);
            if (own is null) continue;

            for (var j = 0; j < i; j++)
            {
                var other = AxisBounds(shapes[j]);
                if (other is null) continue;

                // Overlap must exceed 1e-6, so rectangles that only meet at a corner are not
                // linked.
                var overlapY = Math.Min(other.MaxY, own.MaxY) - Math.Max(other.MinY, own.MinY) > 1e-6;
                var overlapX = Math.Min(other.MaxX, own.MaxX) - Math.Max(other.MinX, own.MinX) > 1e-6;
                var otherCenterY = (other.MinY + other.MaxY) / 2;
                var ownCenterY = (own.MinY + own.MaxY) / 2;
                var otherCenterX = (other.MinX + other.MaxX) / 2;
                var ownCenterX = (own.MinX + own.MaxX) / 2;
                // Sign 1 means the shape sits on the high side of its neighbour; the offset is the
                // centre distance along the other axis, e.g. centres at y = 3 and y = 1 give 2.
                ShapeLink? link =
                      overlapY && Math.Abs(own.MinX - other.MaxX) < 1e-6 ? new ShapeLink(shapes[i], shapes[j], true, 1, ownCenterY - otherCenterY)
                    : overlapY && Math.Abs(own.MaxX - other.MinX) < 1e-6 ? new ShapeLink(shapes[i], shapes[j], true, -1, ownCenterY - otherCenterY)
                    : overlapX && Math.Abs(own.MinY - other.MaxY) < 1e-6 ? new ShapeLink(shapes[i], shapes[j], false, 1, ownCenterX - otherCenterX)
                    : overlapX && Math.Abs(own.MaxY - other.MinY) < 1e-6 ? new ShapeLink(shapes[i], shapes[j], false, -1, ownCenterX - otherCenterX)
                    : null;
                // Only the first matching neighbour is kept, so each shape gets at most one link
                // and its X and Y are set once.
                if (link is not null) { links.Add(link); break; }
            }
        }

        return links;
    }

    /// <summary>
    /// The proposals for a set of shapes: every plain-number field in the chosen
    /// dimensions becomes a parameter named Stem_Suffix, e.g. <c>R2_L</c> or
    /// <c>R2_Y</c>. The position of a linked shape is left out, because the link
    /// formulas set it.
    /// </summary>
    public static List<ProposedParameter> Propose(AntennaProject project,
        IEnumerable<ShapeDef> shapes, IReadOnlySet<ShapeDimension> dimensions,
        IReadOnlyList<ShapeLink>? links = null)
    {
        // Names are checked against what the project has and what has been proposed.
        var names = project.Parameters.Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Linked shapes keep their position out of the proposals, since Apply overwrites it with
        // formulas.
        var linked = (links ?? []).Select(l => l.Shape).ToHashSet();

        var proposals = new List<ProposedParameter>();
        foreach (var shape in shapes)
            foreach (var dimension in new[] { ShapeDimension.Position, ShapeDimension.Size,
                                              ShapeDimension.Rotation })
            {
                if (!dimensions.Contains(dimension)) continue;
                foreach (var (field, suffix) in Fields(shape.Kind, dimension))
                {
                    if (dimension == ShapeDimension.Position && linked.Contains(shape)) continue;
                    var value = PlainNumber(shape, field);
                    if (value is null) continue;
                    var name = ParameterStem(shape) + "_" + suffix;
                    var candidate = name;
                    var n = 2;
                    while (names.Contains(candidate)) candidate = $"{name}{n++}";
                    // Taken at once so that later proposals in the same call cannot reuse the
                    // name.
                    names.Add(candidate);
                    proposals.Add(new ProposedParameter(shape, field, candidate, value));
                }
            }

        return proposals;
    }

    /// <summary>null when the names are usable, else what is wrong.</summary>
    public static string? Check(AntennaProject project, IReadOnlyList<ProposedParameter> items)
    {
        var existing = project.Parameters.Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            // Checked before duplicates so a bad name is reported first; the first problem found
            // ends the check.
            if (!NameRule().IsMatch(item.Name))
                return $"\"{item.Name}\" is not a valid name: letters, digits and _, not starting with a digit.";
            if (existing.Contains(item.Name)) return $"{item.Name} is already a parameter.";
            if (!done.Add(item.Name)) return $"{item.Name} is used twice.";
        }
        return null;
    }

    /// <summary>
    /// Creates the parameters and hooks the shapes to them. Linked shapes get formulas
    /// that place them against their neighbour.
    /// </summary>
    public static void Apply(AntennaProject project, IEnumerable<ProposedParameter> items,
        IEnumerable<ShapeLink>? links = null)
    {
        var rotations = new List<ProposedParameter>();
        foreach (var item in items)
        {
            project.Parameters.Add(new Parameter
            {
                Name = item.Name,
                Expression = item.Value,
                Description = item.Description
            });
            // The field now holds the parameter's name, so the shape follows the parameter. A
            // rotation waits until the links are written, as they need its angle as a number.
            if (item.Field == nameof(ShapeDef.Rotation)) rotations.Add(item);
            else Set(item.Shape, item.Field, item.Name);
        }
        foreach (var link in links ?? [])
            foreach (var (field, expression) in LinkFormulas(link))
                Set(link.Shape, field, expression);
        foreach (var item in rotations) Set(item.Shape, item.Field, item.Name);
    }

    /// <summary>
    /// "R2.X = R3.X + R3.L/2 + R2_L/2" over the relation the shapes have now, so shapes
    /// that touch keep touching when they are resized, with the measured offset along the
    /// other axis. A rotation by an odd number of quarter-turns swaps length and width.
    /// </summary>
    public static List<(string Field, string Expression)> LinkFormulas(ShapeLink link)
    {
        // A quarter-turn swaps which side runs along the axis.
        string Half(ShapeDef s, bool alongX)
        {
            var turns = QuarterTurns(s) ?? 0;
            // With an odd number of turns the width runs along X, so the side is swapped; an
            // unreadable rotation counts as unturned.
            var side = alongX != (turns % 2 == 1) ? nameof(ShapeDef.Length) : nameof(ShapeDef.Width);
            var raw = Get(s, side).Trim();
            // A number is halved now, e.g. 12.5 gives 6.25; anything else stays a formula and is
            // halved when evaluated.
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                ? Num(v / 2.0)
                : Wrap(raw) + "/2";
        }
        var c = link.Sign > 0 ? "+" : "-";
        // E.g. a neighbour at X = 10, 20 long, and this shape with length R2_L on its high side
        // gives "10 + 10 + R2_L/2".
        var along = $"{Wrap(Get(link.To, link.AlongX ? "X" : "Y"))} {c} {Half(link.To, link.AlongX)} {c} {Half(link.Shape, link.AlongX)}";

        // Offsets under 1e-9 are left out, so an aligned pair gets the neighbour's coordinate
        // alone.
        var offset = Math.Abs(link.Offset) < 1e-9 ? ""
            : link.Offset > 0 ? " + " + Num(link.Offset) : " - " + Num(-link.Offset);
        var sameLine = Wrap(Get(link.To, link.AlongX ? "Y" : "X")) + offset;

        return link.AlongX ? [("X", along), ("Y", sameLine)] : [("X", sameLine), ("Y", along)];
    }

    /// <summary>"L" stays as it is, "R2 + G" gets brackets, "5" stays as it is.</summary>
    private static string Wrap(string text)
    {
        text = text.Trim();
        // An empty field stands for 0 so the formula stays valid.
        if (text.Length == 0) return "0";
        var bare = NameRule().IsMatch(text)
                   || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        return bare ? text : "(" + text + ")";
    }

    private static string Num(double v) =>
        (Math.Round(v, 6) + 0.0).ToString("0.######", CultureInfo.InvariantCulture);
}
