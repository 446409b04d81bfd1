/*
 * Draws a small square badge for an editing application: a rounded, tinted square with either
 * three coloured circles around a dark centre dot, when EditingApplication is "DaVinci", or the
 * bold text "Pr" for any other value. Size sets the measured footprint, and both properties
 * trigger a redraw when changed. All colours pass through one helper that turns fractional
 * channels into bytes.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVel.Windows.Controls;

/// <summary>
/// Wordmark-style icon mark showing the editing application ("Pr" for
/// Premiere, three coloured dots for DaVinci Resolve). Drawn with Avalonia shape
/// primitives so it stays crisp at every size at HiDPI.
/// </summary>
public sealed class EditingAppMiniMark : Control
{
    public static readonly StyledProperty<string> EditingApplicationProperty =
        AvaloniaProperty.Register<EditingAppMiniMark, string>(
            nameof(EditingApplication), "Premiere");

    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<EditingAppMiniMark, double>(nameof(Size), 18.0);

    public string EditingApplication
    {
        get => GetValue(EditingApplicationProperty);
        set => SetValue(EditingApplicationProperty, value);
    }

    public double Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    /// <summary>
    /// Size affects measure so a new value re-runs MeasureOverride; EditingApplication only affects
    /// rendering because it never changes the footprint.
    /// </summary>
    static EditingAppMiniMark()
    {
        AffectsMeasure<EditingAppMiniMark>(SizeProperty);
        AffectsRender<EditingAppMiniMark>(SizeProperty, EditingApplicationProperty);
    }

    /// <summary>
    /// Always asks for Size by Size whatever space is offered; the default 18 gives an 18x18
    /// request.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var d = Size;
        return new Size(d, d);
    }

    public override void Render(DrawingContext context)
    {
        // The shorter side is used so the mark stays square when the arranged bounds are not;
        // bounds of 30x18 give s = 18 and an origin of (6, 0).
        var s = Math.Min(Bounds.Width, Bounds.Height);
        if (s <= 0) return;
        var o = new Point((Bounds.Width - s) / 2, (Bounds.Height - s) / 2);
        // Exact, case-sensitive match; any other string takes the "Pr" branch.
        var isResolve = EditingApplication == "DaVinci";
        var fill = new SolidColorBrush(isResolve ? Rgb(0.015, 0.14, 0.195) : Rgb(0.04, 0.075, 0.245));
        var stroke = new SolidColorBrush(isResolve ? Rgb(0.18, 0.68, 0.88, 0.75) : Rgb(0.45, 0.57, 1.0, 0.75));
        context.DrawRectangle(fill, new Pen(stroke, 1.0), new Rect(o, new Size(s, s)), s * 0.22, s * 0.22);

        var center = o + new Vector(s / 2, s / 2);
        if (isResolve)
        {
            // With s = 18 the molecule is 14.76 and each atom radius about 3.54; the top atom sits
            // 3.25 above centre, the lower two 3.10 to each side and 2.36 below.
            var molecule = s * 0.82;
            var atom = molecule * 0.24;
            void drawAtom(Point c, Color color)
            {
                context.DrawEllipse(new SolidColorBrush(color), null, c, atom, atom);
            }

            drawAtom(center + new Vector(0, -molecule * 0.22), Rgb(0.10, 0.55, 0.98));
            drawAtom(center + new Vector(-molecule * 0.21, molecule * 0.16), Rgb(0.95, 0.35, 0.22));
            drawAtom(center + new Vector(molecule * 0.21, molecule * 0.16), Rgb(0.18, 0.82, 0.48));
            // Drawn last, so the semi-transparent dark dot lies over the inner edges of all three
            // atoms.
            context.DrawEllipse(new SolidColorBrush(Rgb(0, 0, 0, 0.42)), null,
                center, molecule * 0.15, molecule * 0.15);
            return;
        }

        var prText = new FormattedText(
            "Pr",
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface("Inter", FontStyle.Normal, FontWeight.Bold),
            s * 0.48,
            new SolidColorBrush(Rgb(0.68, 0.77, 1.00)));
        // Offsetting by half the measured text size centres the glyphs on the square.
        context.DrawText(prText, new Point(center.X - prText.Width / 2, center.Y - prText.Height / 2));
    }

    /// <summary>
    /// Expects channels in 0..1, each scaled to 0..255 and rounded; an alpha of 0.75 becomes 191.
    /// </summary>
    private static Color Rgb(double r, double g, double b, double alpha = 1.0) => Color.FromArgb(
        (byte)Math.Round(alpha * 255),
        (byte)Math.Round(r * 255),
        (byte)Math.Round(g * 255),
        (byte)Math.Round(b * 255));
}
