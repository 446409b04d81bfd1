/*
 * Draws an empty-gallery glyph in the Foreground brush: two bars above a rounded frame, plus a
 * large and a small four-point sparkle. It is laid out on a 36-unit grid, then scaled to fit and
 * centred. It always measures 36x36.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace TalnoVel.Windows.Controls;

/// <summary>
/// Empty-gallery symbol: stacked frames with two sparkles.
/// Drawn with the control's Foreground so themes can tint it like every
/// other chrome icon.
/// </summary>
public sealed class EmptyGallerySymbol : TemplatedControl
{
    protected override Size MeasureOverride(Size availableSize) => new(36, 36);

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // Without a Foreground brush nothing beyond the base rendering is drawn.
        if (Foreground is null) return;
        var s = System.Math.Min(Bounds.Width, Bounds.Height);
        if (s <= 0) return;
        // Scales first, then translates; bounds of 72x48 give s = 48, a scale of 1.33 and a
        // 12-unit shift right. The pen width scales too.
        using (context.PushTransform(Matrix.CreateScale(s / 36, s / 36)
            * Matrix.CreateTranslation((Bounds.Width - s) / 2, (Bounds.Height - s) / 2)))
        {
            var pen = new Pen(Foreground, 1.8, null, PenLineCap.Round, PenLineJoin.Round);
            context.DrawLine(pen, new Point(6, 9), new Point(19, 9));
            context.DrawLine(pen, new Point(8, 5), new Point(18, 5));
            context.DrawRectangle(null, pen, new Rect(3, 13, 29, 20), 3, 3);
            var sparkle = Geometry.Parse(
                "M25,1 C25.8,6.2 26.8,7.2 32,8 C26.8,8.8 25.8,9.8 25,15 C24.2,9.8 23.2,8.8 18,8 C23.2,7.2 24.2,6.2 25,1 Z");
            context.DrawGeometry(Foreground, null, sparkle);
            context.DrawGeometry(Foreground, null,
                Geometry.Parse("M33,1 L34,3 L36,4 L34,5 L33,7 L32,5 L30,4 L32,3 Z"));
        }
    }
}
