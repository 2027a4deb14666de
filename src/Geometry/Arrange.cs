using AntennaCore.Model;

namespace AntennaCore.Geometry;

/// <summary>
/// Pure geometry for the board editor's arrange commands: which translation joins one
/// selection to another along a single axis, and how a selection aligns. No UI types,
/// so it is unit-testable.
/// </summary>
public static class Arrange
{
    /// <summary>
    /// The translation of <paramref name="moving"/> that joins it to
    /// <paramref name="reference"/> — along x when the two sit side by side, across y when
    /// they stack.
    /// </summary>
    public static (double dx, double dy) Join(Bounds reference, Bounds moving)
    {
        // Positive when the boxes are apart on x, negative by the overlap depth otherwise; e.g.
        // reference 0..10 and moving 12..15 gives max(-15, 2) = 2.
        var gapX = Math.Max(reference.MinX - moving.MaxX, moving.MinX - reference.MaxX);
        var gapY = Math.Max(reference.MinY - moving.MaxY, moving.MinY - reference.MaxY);
        // Touching edges give a gap of zero, which counts as apart, so such boxes take the
        // side-by-side path below and get a zero move across the gap.
        if (gapX < 0 && gapY < 0)
        {
            // They already overlap along both axes: the join that moves the least.
            return new (double dx, double dy)[]
            {
                (reference.MinX - moving.MaxX, 0.0), (reference.MaxX - moving.MinX, 0.0),
                (0.0, reference.MinY - moving.MaxY), (0.0, reference.MaxY - moving.MinY),
            }.MinBy(w => Math.Abs(w.dx) + Math.Abs(w.dy));
        }
        var rx = (reference.MinX + reference.MaxX) / 2;
        var mx = (moving.MinX + moving.MaxX) / 2;
        var ry = (reference.MinY + reference.MaxY) / 2;
        var my = (moving.MinY + moving.MaxY) / 2;
        // The axis with the larger gap wins; a tie goes to x.
        if (gapX >= gapY)
        {
            // The moving box goes to the side its centre is already on: moving 12..15 against
            // 0..10 has centre 13.5 > 5, so dx = 10 - 12 = -2.
            var dx = mx < rx ? reference.MinX - moving.MaxX : reference.MaxX - moving.MinX;
            // Sharing a band of y it slides along it, keeping the move single-axis.
            var dy = gapY <= 0 ? 0
                : my > ry ? reference.MaxY - moving.MaxY : reference.MinY - moving.MinY;
            return (dx, dy);
        }
        var stackDy = my < ry ? reference.MinY - moving.MaxY : reference.MaxY - moving.MinY;
        // The stacking case mirrors the above with the axes swapped.
        var stackDx = gapX <= 0 ? 0
            : mx > rx ? reference.MaxX - moving.MaxX : reference.MinX - moving.MinX;
        return (stackDx, stackDy);
    }

    /// <summary>The translation putting the item's edge (or centre) on the reference's.</summary>
    public static (double dx, double dy) Align(AlignKind kind, Bounds reference, Bounds item) =>
        kind switch
        {
            AlignKind.Left => (reference.MinX - item.MinX, 0),
            AlignKind.Right => (reference.MaxX - item.MaxX, 0),
            AlignKind.CenterX => ((reference.MinX + reference.MaxX - item.MinX - item.MaxX) / 2, 0),
            AlignKind.Top => (0, reference.MaxY - item.MaxY),
            AlignKind.Bottom => (0, reference.MinY - item.MinY),
            AlignKind.CenterY => (0, (reference.MinY + reference.MaxY - item.MinY - item.MaxY) / 2),
            _ => (0, 0),
        };

    /// <summary>The boxes' overall box, or null for an empty input.</summary>
    public static Bounds? Around(IEnumerable<Bounds> boxes) => boxes.Aggregate(
        (Bounds?)null,
        (acc, box) => acc is null
            ? box
            : new Bounds(Math.Min(acc.MinX, box.MinX), Math.Min(acc.MinY, box.MinY), Math.Max(acc.MaxX, box.MaxX), Math.Max(acc.MaxY, box.MaxY)));
}
