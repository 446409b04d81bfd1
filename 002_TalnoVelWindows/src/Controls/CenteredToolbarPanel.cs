/*
 * Lays out exactly three children as a toolbar: the first at the left, the third at the right and
 * the second centred across the full width, each in a 26 px row. When either side would overlap
 * the centred child, the centred child drops to a second row at y = 30 and the panel grows to 56.
 * Measure reads the width recorded by the last arrange, and arrange asks for a new measure when
 * that width changed. Any other child count uses plain Panel layout.
 */
using Avalonia;
using Avalonia.Controls;

namespace TalnoVel.Windows.Controls;

public sealed class CenteredToolbarPanel : Panel
{
    private const double Gap = 10;
    private bool _compact;
    /// <summary>
    /// Stays NaN until the first arrange, which means no real width is known yet.
    /// </summary>
    private double _arrangedWidth = double.NaN;
    private double _measuredWidth;

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        if (Children.Count != 3)
            return base.MeasureOverride(availableSize);

        Children[0].Measure(new Avalonia.Size(double.PositiveInfinity, 26));
        Children[2].Measure(new Avalonia.Size(double.PositiveInfinity, 26));
        var side = Children[0].DesiredSize.Width;
        var action = Children[2].DesiredSize.Width;
        var finiteWidth = double.IsFinite(_arrangedWidth) ? Math.Min(availableSize.Width, _arrangedWidth)
            : availableSize.Width;
        // The centre child is offered the width left after reserving the wider side plus a gap at
        // both edges, so that it can stay truly centred.
        var centerWidth = double.IsFinite(finiteWidth)
            ? Math.Max(0, finiteWidth - 2 * (Math.Max(side, action) + Gap))
            : double.PositiveInfinity;
        Children[1].Measure(new Avalonia.Size(centerWidth, 26));
        var center = Children[1].DesiredSize.Width;
        var width = double.IsFinite(finiteWidth) ? finiteWidth
            : 2 * Math.Max(side, action) + center + 20;
        _measuredWidth = width;
        // With width 400, side 120 and action 80, the centre is offered 140. If it still wants
        // 180, then (400 − 180) / 2 = 110, which is less than 130, so the panel goes compact.
        _compact = side + Gap > (width - center) / 2 || action + Gap > (width - center) / 2;
        return new Avalonia.Size(width, _compact ? 56 : 26);
    }

    protected override Avalonia.Size ArrangeOverride(Avalonia.Size finalSize)
    {
        if (Children.Count != 3)
            return base.ArrangeOverride(finalSize);

        var side = Children[0].DesiredSize.Width;
        var center = Children[1].DesiredSize.Width;
        var action = Children[2].DesiredSize.Width;
        _arrangedWidth = finalSize.Width;
        // A width different from the measured one triggers another measure pass that uses the real
        // width.
        if (Math.Abs(_measuredWidth - finalSize.Width) > 0.01)
            InvalidateMeasure();
        Children[0].Arrange(new Rect(0, 0, side, 26));
        Children[1].Arrange(new Rect(Math.Max(0, (finalSize.Width - center) / 2),
            _compact ? 30 : 0, center, 26));
        Children[2].Arrange(new Rect(Math.Max(0, finalSize.Width - action), 0, action, 26));
        return finalSize;
    }
}
