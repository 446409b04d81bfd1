/*
 * Draws a preview tile for one camera preset choice, with a different look for each Section. For
 * Camera and FocalLength it shows a bundled JPEG photo of the matched preset, or a vector sketch
 * when no preset matches. For DepthOfField it shows a four-step blur meter, and for any other
 * section a lens-effect image rendered by CameraLensCanvas. Every styled property is registered to
 * trigger a redraw, so Render rebuilds the whole tile from current property values each time.
 * Photos are cached in a static dictionary shared by all instances, while the lens image is cached
 * per instance and released when the control leaves the visual tree.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TalnoVel.Windows.Services;

namespace TalnoVel.Windows.Controls;

public sealed class CameraPresetPreview : Avalonia.Controls.Control
{
    /// <summary>
    /// Section and Value are passed together to CameraPresetCatalog.Find, and Section alone also
    /// selects which drawing path Render takes.
    /// </summary>
    public static readonly StyledProperty<string> SectionProperty =
        AvaloniaProperty.Register<CameraPresetPreview, string>(nameof(Section), "Camera");

    public static readonly StyledProperty<string> ValueProperty =
        AvaloniaProperty.Register<CameraPresetPreview, string>(nameof(Value), "Default");

    /// <summary>
    /// DepthValue is looked up on its own under the DepthOfField section, so the lens and depth
    /// tiles reflect the depth choice even when Section names another group.
    /// </summary>
    public static readonly StyledProperty<string> DepthValueProperty =
        AvaloniaProperty.Register<CameraPresetPreview, string>(nameof(DepthValue), "Default");

    public static readonly StyledProperty<IBrush> AccentBrushProperty =
        AvaloniaProperty.Register<CameraPresetPreview, IBrush>(nameof(AccentBrush), Brushes.DodgerBlue);

    public static readonly StyledProperty<bool> IsRussianProperty =
        AvaloniaProperty.Register<CameraPresetPreview, bool>(nameof(IsRussian));

    /// <summary>
    /// Compact drops captions and titles, shrinks the lens inset from 6 to 3 and reduces the depth
    /// meter to a single centred row of ticks.
    /// </summary>
    public static readonly StyledProperty<bool> CompactProperty =
        AvaloniaProperty.Register<CameraPresetPreview, bool>(nameof(Compact));

    public static readonly StyledProperty<IBrush> SurfaceBrushProperty =
        AvaloniaProperty.Register<CameraPresetPreview, IBrush>(nameof(SurfaceBrush), Brushes.DimGray);

    public static readonly StyledProperty<IBrush> TextBrushProperty =
        AvaloniaProperty.Register<CameraPresetPreview, IBrush>(nameof(TextBrush), Brushes.Gray);

    public static readonly StyledProperty<IBrush> MutedBrushProperty =
        AvaloniaProperty.Register<CameraPresetPreview, IBrush>(nameof(MutedBrush), Brushes.Gray);

    public static readonly StyledProperty<IBrush> PrimaryTextBrushProperty =
        AvaloniaProperty.Register<CameraPresetPreview, IBrush>(nameof(PrimaryTextBrush), Brushes.White);

    /// <summary>
    /// HoverBrush fills depth ticks above the current level, and OutlineBrush outlines every tick
    /// except the one at the level.
    /// </summary>
    public static readonly StyledProperty<IBrush> HoverBrushProperty =
        AvaloniaProperty.Register<CameraPresetPreview, IBrush>(nameof(HoverBrush), Brushes.DimGray);

    public static readonly StyledProperty<IBrush> OutlineBrushProperty =
        AvaloniaProperty.Register<CameraPresetPreview, IBrush>(nameof(OutlineBrush), Brushes.Gray);

    public IBrush SurfaceBrush { get => GetValue(SurfaceBrushProperty); set => SetValue(SurfaceBrushProperty, value); }
    public IBrush TextBrush { get => GetValue(TextBrushProperty); set => SetValue(TextBrushProperty, value); }
    public IBrush MutedBrush { get => GetValue(MutedBrushProperty); set => SetValue(MutedBrushProperty, value); }
    public IBrush PrimaryTextBrush { get => GetValue(PrimaryTextBrushProperty); set => SetValue(PrimaryTextBrushProperty, value); }
    public IBrush HoverBrush { get => GetValue(HoverBrushProperty); set => SetValue(HoverBrushProperty, value); }
    public IBrush OutlineBrush { get => GetValue(OutlineBrushProperty); set => SetValue(OutlineBrushProperty, value); }

    public string Section { get => GetValue(SectionProperty); set => SetValue(SectionProperty, value); }
    public string Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public string DepthValue { get => GetValue(DepthValueProperty); set => SetValue(DepthValueProperty, value); }
    public IBrush AccentBrush { get => GetValue(AccentBrushProperty); set => SetValue(AccentBrushProperty, value); }
    public bool IsRussian { get => GetValue(IsRussianProperty); set => SetValue(IsRussianProperty, value); }
    public bool Compact { get => GetValue(CompactProperty); set => SetValue(CompactProperty, value); }

    static CameraPresetPreview()
    {
        // Listing every property here makes any change invalidate the visual, which keeps the tile
        // in sync; a property left off this list would not cause a redraw when it changes.
        AffectsRender<CameraPresetPreview>(SectionProperty, ValueProperty, DepthValueProperty,
            AccentBrushProperty, IsRussianProperty, CompactProperty, SurfaceBrushProperty,
            TextBrushProperty, MutedBrushProperty, PrimaryTextBrushProperty, HoverBrushProperty,
            OutlineBrushProperty);
    }
    /// <summary>
    /// The per-instance lens image and the key it was drawn for; DrawLens regenerates the image
    /// only when this key string differs.
    /// </summary>
    private Bitmap? _lensBitmap;
    private string? _lensBitmapKey;
    /// <summary>
    /// Photos keyed by asset id and shared by all instances; nothing in this class removes or
    /// disposes them.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> Images = [];

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Only the per-instance lens image is released; clearing the key as well forces DrawLens
        // to rebuild it if the control is attached again.
        _lensBitmap?.Dispose();
        _lensBitmap = null;
        _lensBitmapKey = null;
        base.OnDetachedFromVisualTree(e);
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        // An unbounded width falls back to 136; height uses an explicit Height when set and
        // otherwise keeps a 1.72 aspect ratio, so 136 wide gives about 79 tall.
        var width = double.IsFinite(availableSize.Width) ? Math.Max(0, availableSize.Width) : 136;
        return new Avalonia.Size(width, double.IsFinite(Height) ? Height : width / 1.72);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // Null when the catalog has no entry for this section and value, which the branches below
        // treat as no preset.
        var presetId = CameraPresetCatalog.Find(Section, Value)?.Id;
        var bounds = new Rect(Bounds.Size);
        if (Section is "Camera" or "FocalLength")
        {
            // Without a preset there is no photo to show, so a vector camera or aperture sketch is
            // drawn instead.
            if (presetId is null)
            {
                DrawDefaultHardware(context, bounds);
                return;
            }

            // Asset names are the section prefix followed by the preset id, such as camera-device-
            // plus the id.
            var assetId = presetId is null
                ? "preview-default"
                : (Section == "Camera" ? "camera-device-" : "focal-device-") + presetId;
            // The first render of a given asset loads and caches it; later renders by any instance
            // reuse the cached bitmap.
            if (!Images.TryGetValue(assetId, out var image))
            {
                try
                {
                    using var stream = Avalonia.Platform.AssetLoader.Open(new Uri(
                        $"avares://TalnoVel.Windows/Assets/CameraBuilder/{assetId}.jpg"));
                    Images[assetId] = image = new Bitmap(stream);
                }
                catch (Exception)
                {
                    // A missing or unreadable asset shows a Default caption, and because the
                    // failure is not cached, each later render tries loading it again.
                    DrawCaption(context, IsRussian ? "По умолчанию" : "Default", bounds, 11);
                    return;
                }
            }

            // Cover scaling: the larger ratio fills the whole tile and the overflow is cut off by
            // the clip. A 400×300 photo in a 172×100 tile gives ratios 0.43 and 0.33, so it is
            // drawn 172×129 at y −14.5, losing about 14 px at the top and bottom.
            var scale = Math.Max(bounds.Width / image.Size.Width, bounds.Height / image.Size.Height);
            var size = image.Size * scale;
            // The clip keeps the overflowing parts of the photo inside the tile and is released
            // when the method returns.
            using var clip = context.PushClip(bounds);
            context.DrawImage(image, new Rect(image.Size), new Rect(
                (bounds.Width - size.Width) / 2,
                (bounds.Height - size.Height) / 2,
                size.Width,
                size.Height));
            return;
        }
        if (Section == "DepthOfField")
        {
            DrawDepth(context, bounds, presetId);
            return;
        }

        // Any other section falls through to the lens-effect drawing.
        DrawLens(context, bounds, presetId);
    }

    /// <summary>
    /// Draws a dark rounded frame, fills it with a lens-effect bitmap that also reflects the
    /// current depth choice, and adds a caption below unless Compact. Unknown or null ids still
    /// render, with the No lens effect set label.
    /// </summary>
    private void DrawLens(DrawingContext context, Rect bounds, string? id)
    {
        context.FillRectangle(SurfaceBrush, bounds);
        var inset = Compact ? 3.0 : 6.0;
        var label = id switch
        {
            "clean_spherical" => IsRussian ? "Прямые линии" : "Straight lines",
            "anamorphic" => IsRussian ? "Овалы · блик" : "Ovals · streak",
            "vintage_glass" => IsRussian ? "Мягкое свечение" : "Soft glow",
            "fisheye" => IsRussian ? "Изогнутые линии" : "Curved lines",
            "tilt_shift" => IsRussian ? "Плоскость резкости" : "Focus plane",
            _ => IsRussian ? "Эффект не задан" : "No lens effect set"
        };
        // The caption is measured first so its height can be reserved beneath the frame.
        var caption = Caption(label, 10, TextBrush, FontWeight.Medium);
        var captionHeight = Compact ? 0 : caption.Height + 3;
        // Both sizes are clamped to at least 1 so the frame and bitmap size stay positive. For a
        // 200×120 tile with a 13 px caption, the frame is 188 wide and 120 − 12 − 16 = 92 tall.
        var frameWidth = Math.Max(1, bounds.Width - inset * 2);
        var frameHeight = Math.Max(1, bounds.Height - inset * 2 - captionHeight);
        var origin = new Avalonia.Point(inset, inset);
        var glassBrush = new SolidColorBrush(Color.FromRgb(26, 26, 26));
        context.DrawRectangle(glassBrush, null, new Rect(origin, new Avalonia.Size(frameWidth, frameHeight)), 4, 4);
        // A non-solid accent brush falls back to DodgerBlue, because the canvas takes a single
        // colour.
        var color = (AccentBrush as ISolidColorBrush)?.Color ?? Colors.DodgerBlue;
        // The key covers every input to CameraLensCanvas.Draw, so a resize, a new depth choice or
        // a new accent colour rebuilds the image, while redraws caused by other properties reuse
        // it. The R format keeps the full precision of fractional sizes.
        var key = $"{id}|{DepthValue}|{frameWidth:R}|{frameHeight:R}|{color}";
        if (_lensBitmapKey != key)
        {
            _lensBitmap?.Dispose();
            _lensBitmap = CameraLensCanvas.Draw(frameWidth, frameHeight, id,
                CameraPresetCatalog.Find("DepthOfField", DepthValue)?.Id,
                new SkiaSharp.SKColor(color.R, color.G, color.B, color.A));
            _lensBitmapKey = key;
        }
        // The key starts null and is cleared on detach, so the first render after attaching always
        // builds the bitmap before it is drawn here.
        context.DrawImage(_lensBitmap!, new Rect(_lensBitmap!.Size),
            new Rect(origin, new Avalonia.Size(frameWidth, frameHeight)));
        if (!Compact)
            DrawCaption(context, label, new Rect(inset, inset + frameHeight + 3, bounds.Width - inset * 2,
                caption.Height), 10, FontWeight.Medium);
    }

    /// <summary>
    /// Shows blur strength as four ticks filled up to a level from 0 to 3; the full layout adds a
    /// title, None and Strong end labels, and a two-line note.
    /// </summary>
    private void DrawDepth(DrawingContext context, Rect bounds, string? id)
    {
        // An auto preset defers to the DepthValue choice: if that lookup gives auto again it maps
        // to level 1, and if it gives nothing it maps to −1.
        if (id == "auto") id = CameraPresetCatalog.Find("DepthOfField", DepthValue)?.Id;
        // Level −1, for unknown or unset ids, leaves every tick unfilled because no index is ≤ −1;
        // level 0 fills only the first tick.
        var level = id switch
        {
            "deep_focus" => 0,
            "medium_depth" or "auto" => 1,
            "shallow_depth" => 2,
            "ultra_shallow_f14" => 3,
            _ => -1
        };
        context.FillRectangle(SurfaceBrush, bounds);
        if (Compact)
        {
            // The 15 px covers a 3 px left margin, three 3 px gaps and a 3 px right margin, so a
            // tile 136 wide gets ticks 30.25 wide at x = 3, 36.25, 69.5 and 102.75.
            var compactTickWidth = Math.Max(1, (bounds.Width - 15) / 4);
            for (var index = 0; index < 4; index++)
            {
                context.DrawRectangle(index <= level ? AccentBrush : HoverBrush,
                    new Pen(DepthOutline(index, level), 0.7),
                    new Rect(3 + index * (compactTickWidth + 3), bounds.Center.Y - 3, compactTickWidth, 6), 2, 2);
            }
            return;
        }
        var title = IsRussian ? "Размытие фона" : "Background blur";
        var titleText = Caption(title, 10, TextBrush, FontWeight.Medium);
        var none = Caption(IsRussian ? "Нет" : "None", 8, MutedBrush);
        var strong = Caption(IsRussian ? "Сильное" : "Strong", 8, MutedBrush);
        var note = level switch
        {
            0 => IsRussian ? "Герой и фон\nрезкие" : "Subject and\nbackground sharp",
            1 => IsRussian ? "Резкий герой,\nмягкий фон" : "Sharp subject,\nsoft background",
            2 => IsRussian ? "Герой резкий,\nфон размыт" : "Sharp subject,\nblurred background",
            3 => IsRussian ? "Резкая только\nмалая зона" : "Only a small area\nstays sharp",
            _ => IsRussian ? "Не задано ·\nпо сцене" : "Not set · follows\nthe scene"
        };
        var noteText = Caption(note, 10, TextBrush);
        var labelHeight = Math.Max(none.Height, strong.Height);
        var noteHeight = Math.Max(24, noteText.Height);
        // The stacked block is the title, a 3 px gap, the 8 px tick row, a 3 px gap, the labels, a
        // 3 px gap and a note slot at least 24 tall. It is centred vertically but never starts
        // above y = 3.
        var bodyHeight = titleText.Height + 3 + 8 + 3 + labelHeight + 3 + noteHeight;
        var top = Math.Max(3, (bounds.Height - bodyHeight) / 2);
        DrawCaption(context, title, new Rect(3, top, bounds.Width - 6, titleText.Height), 10, FontWeight.Medium);
        top += titleText.Height + 3;
        var tickWidth = (bounds.Width - 15) / 4;
        for (var index = 0; index < 4; index++)
        {
            context.DrawRectangle(index <= level ? AccentBrush : HoverBrush, new Pen(
                DepthOutline(index, level), 0.7), new Rect(3 + index * (tickWidth + 3), top, tickWidth, 8), 2, 2);
        }
        // Skips past the 8 px tick row and its 3 px gap.
        top += 11;
        context.DrawText(none, new Avalonia.Point(3, top));
        context.DrawText(strong, new Avalonia.Point(bounds.Width - 3 - strong.Width, top));
        // Centres the note inside its slot, which matters when the note is shorter than the 24 px
        // minimum.
        top += labelHeight + 3 + (noteHeight - noteText.Height) / 2;
        DrawCaption(context, note, new Rect(3, top, bounds.Width - 6, noteText.Height), 10);
    }

    /// <summary>
    /// Fallback art when no preset matches: a diagonal gradient from the surface colour to a slight
    /// accent tint, then a line-drawn camera for Camera or the aperture symbol for FocalLength.
    /// Everything is sized from a fixed 38 px scale around the centre, so the sketch does not grow
    /// with the tile.
    /// </summary>
    private void DrawDefaultHardware(DrawingContext context, Rect bounds)
    {
        var accent = (AccentBrush as ISolidColorBrush)?.Color ?? Colors.DodgerBlue;
        // Solid brushes supply their colour to the gradient and other brushes fall back to fixed
        // colours, though SurfaceBrush itself is still painted underneath.
        var surface = (SurfaceBrush as ISolidColorBrush)?.Color ?? Color.FromRgb(32, 34, 37);
        // The end stop blends 88% surface with 12% accent: a surface of (32, 34, 37) and
        // DodgerBlue (30, 144, 255) give (32, 47, 63).
        var background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = new GradientStops
            {
                new GradientStop(surface, 0),
                new GradientStop(Color.FromRgb(
                    (byte)Math.Round(surface.R * 0.88 + accent.R * 0.12),
                    (byte)Math.Round(surface.G * 0.88 + accent.G * 0.12),
                    (byte)Math.Round(surface.B * 0.88 + accent.B * 0.12)), 1)
            }
        };
        context.FillRectangle(SurfaceBrush, bounds);
        context.FillRectangle(background, bounds);
        var center = bounds.Center;
        var scale = 38.0;
        var pen = new Pen(MutedBrush, 0.75);
        if (Section == "Camera")
        {
            // The body is 41.8×28.1 px, centred horizontally and sitting slightly below centre;
            // the lens circle is 1.9 px below centre.
            var body = new Rect(center.X - scale * 0.55, center.Y - scale * 0.31, scale * 1.1, scale * 0.74);
            context.DrawRectangle(null, pen, body, scale * 0.08, scale * 0.08);
            context.DrawEllipse(null, pen, center + new Avalonia.Vector(0, scale * 0.05), scale * 0.22, scale * 0.22);
            // These three segments form the raised hump on top of the body, running from 0.3 scale
            // left of centre to 0.2 scale right.
            context.DrawLine(pen, new Avalonia.Point(center.X - scale * 0.3, body.Top),
                new Avalonia.Point(center.X - scale * 0.2, body.Top - scale * 0.11));
            context.DrawLine(pen, new Avalonia.Point(center.X - scale * 0.2, body.Top - scale * 0.11),
                new Avalonia.Point(center.X + scale * 0.1, body.Top - scale * 0.11));
            context.DrawLine(pen, new Avalonia.Point(center.X + scale * 0.1, body.Top - scale * 0.11),
                new Avalonia.Point(center.X + scale * 0.2, body.Top));
            // A small dot at the upper right, filled with the pen's muted brush.
            context.DrawEllipse(pen.Brush, null, center + new Avalonia.Vector(scale * 0.37, -scale * 0.16),
                scale * 0.04, scale * 0.04);
            return;
        }
        CameraApertureSymbol.Draw(context, center, scale, pen);
    }

    /// <summary>
    /// Outlines the tick at the current level with a half-opacity copy of the primary text colour;
    /// every other tick, and every tick when the primary brush is not solid, uses OutlineBrush.
    /// </summary>
    private IBrush DepthOutline(int index, int level)
    {
        if (index == level && PrimaryTextBrush is ISolidColorBrush primary)
            return new SolidColorBrush(primary.Color, primary.Opacity * 0.5);
        return OutlineBrush;
    }

    /// <summary>
    /// Builds text in the Inter font at the given size; a default weight becomes Regular so callers
    /// can omit the weight.
    /// </summary>
    private static FormattedText Caption(string text, double size, IBrush brush, FontWeight weight = default)
    {
        return new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, new Typeface("fonts:Inter#Inter", weight: weight == default
            ? FontWeight.Regular : weight), size, brush);
    }

    /// <summary>
    /// Draws text in TextBrush, centred horizontally within area, wrapped at its width and limited
    /// to its height. Both limits are kept at least 1, so a zero or negative area still gives valid
    /// limits.
    /// </summary>
    private void DrawCaption(DrawingContext context, string text, Rect area, double size,
        FontWeight weight = default)
    {
        var caption = Caption(text, size, TextBrush, weight);
        caption.MaxTextWidth = Math.Max(1, area.Width);
        caption.MaxTextHeight = Math.Max(1, area.Height);
        caption.TextAlignment = TextAlignment.Center;
        context.DrawText(caption, area.TopLeft);
    }
}
