using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace TalnoVel.Windows.Controls;

/// <summary>
/// A line icon drawn from geometry, in the current foreground colour, fitted into Size × Size.
/// The glyph names are those the controls use.
/// </summary>
public sealed class PhosphorIcon : Control
{
    private static readonly IReadOnlyDictionary<string, Geometry> Glyphs = new Dictionary<string, Geometry>
    {
        // A picture frame with a sun and a hill, on a 24-unit grid.
        ["Image"] = Geometry.Parse("M3,5 H21 V19 H3 Z M3,16 L9,10 L14,15 L17,12 L21,16 M15.5,8.5 A1.5,1.5 0 1 1 15.49,8.5"),
        // A clock face with an arrow turning back.
        ["History"] = Geometry.Parse("M12,7 V12 L15,14 M4.5,9.5 A8,8 0 1 1 4,12 M4,5 V9.5 H8.5"),
    };

    public static readonly StyledProperty<string> GlyphProperty = AvaloniaProperty.Register<PhosphorIcon, string>(nameof(Glyph), "Image");
    public static readonly StyledProperty<double> SizeProperty = AvaloniaProperty.Register<PhosphorIcon, double>(nameof(Size), 16);

    static PhosphorIcon() => AffectsRender<PhosphorIcon>(GlyphProperty, SizeProperty, TextElement.ForegroundProperty);

    public string Glyph { get => GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    public double Size { get => GetValue(SizeProperty); set => SetValue(SizeProperty, value); }

    protected override Size MeasureOverride(Size availableSize) => new(Size, Size);

    public override void Render(DrawingContext context)
    {
        if (!Glyphs.TryGetValue(Glyph, out var geometry)) return;
        var brush = TextElement.GetForeground(this) ?? Brushes.White;
        var scale = Size / 24;
        using (context.PushTransform(Matrix.CreateScale(scale, scale)))
            context.DrawGeometry(null, new Pen(brush, 1.8, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), geometry);
    }
}
