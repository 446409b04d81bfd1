/*
 * Keeps a fixed set of named colour palettes and turns them into Avalonia colours and brushes. Any
 * lookup, including a null or unknown name, goes through Of, so callers always get a full palette.
 * Apply sets the app to the dark variant and rewrites the shared brush resources. The per-call
 * colour methods serve code that needs a raw Color rather than a resource, including the two
 * expense colours, which Apply never writes.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace TalnoVel.Windows.Themes;

/// <summary>
/// The colour themes: Apply writes a theme's brushes (Brush.*) into the application's resources,
/// where the views find them by name. An unknown name gets the neutral Graphite theme.
/// </summary>
public static class ThemeManager
{
    /// <summary>
    /// Each value is a hex colour string parsed by Avalonia's Color.Parse. A malformed entry throws
    /// only when that colour is read or applied, not when the palette is built.
    /// </summary>
    private sealed record Palette(string BgPrimary, string BgSecondary, string BgTertiary, string TextPrimary, string TextMuted,
        string Border, string Accent, string Warning, string ExpenseVideo, string ExpenseAudio);

    /// <summary>
    /// Keys are matched with the default case-sensitive comparer. "graphite" is not the same as
    /// "Graphite" and falls back like any unknown name.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Palette> Palettes = new Dictionary<string, Palette>
    {
        ["Bifrost"] = new("#0E1522", "#152033", "#1D2B42", "#E8EEF8", "#8FA0BA", "#2A3A55", "#5BC0EB", "#F4B740", "#9B7BF7", "#4FD1A5"),
        ["Graphite"] = new("#151618", "#1E2023", "#282B2F", "#ECEDEF", "#9A9EA6", "#33373D", "#4C8DFF", "#F2A93B", "#A47CF3", "#43C59E"),
        ["Deep Blue"] = new("#0B1230", "#111B42", "#182455", "#E6ECFF", "#8C99C4", "#24336B", "#4F7BFF", "#F5B33F", "#B07CFF", "#3FD0B0"),
        ["Cold Silver Blue"] = new("#1A2129", "#222B35", "#2C3743", "#E9EEF3", "#9AA7B5", "#3A4757", "#7FB2E5", "#EDB04A", "#A58BE8", "#5CC9A7"),
        ["Silver Graphite"] = new("#24262A", "#2E3035", "#393C42", "#F1F2F4", "#A7ABB3", "#484C54", "#9DB4D4", "#E9AE4C", "#B294E6", "#63C7A4"),
        ["Charcoal Lime"] = new("#141614", "#1C1F1C", "#262A25", "#ECF0E8", "#99A192", "#333A31", "#A6E22E", "#F0A53A", "#9F86F0", "#4CCB95"),
        ["Espresso Graphite"] = new("#19140F", "#221B15", "#2D241C", "#F1E9E1", "#A89686", "#3C3026", "#D08A4E", "#E9B13C", "#A886E8", "#5BC49B"),
    };

    /// <summary>
    /// The names are copied into an array once, when the class is initialised. Later changes to the
    /// dictionary would not show up here.
    /// </summary>
    public static IReadOnlyList<string> ThemeNames { get; } = Palettes.Keys.ToArray();

    /// <summary>
    /// Null and unrecognised names both resolve to the Graphite palette, so a stale saved theme
    /// name still yields valid colours.
    /// </summary>
    private static Palette Of(string? theme) => theme is not null && Palettes.TryGetValue(theme, out var palette) ? palette : Palettes["Graphite"];

    /// <summary>
    /// The hex string is parsed again on every call. Nothing is cached.
    /// </summary>
    public static Color AccentColor(string? theme) => Color.Parse(Of(theme).Accent);
    public static Color BorderColor(string? theme) => Color.Parse(Of(theme).Border);
    public static Color WarningColor(string? theme) => Color.Parse(Of(theme).Warning);
    public static Color ExpenseVideoColor(string? theme) => Color.Parse(Of(theme).ExpenseVideo);
    public static Color ExpenseAudioColor(string? theme) => Color.Parse(Of(theme).ExpenseAudio);

    public static void Apply(string theme)
    {
        // Before an Application exists, or outside one, Apply returns without doing anything.
        // Calling it too early loses the theme rather than failing.
        if (Application.Current is not { } application) return;
        var palette = Of(theme);
        // Every palette is dark, so the variant is forced to Dark whichever theme is chosen.
        application.RequestedThemeVariant = ThemeVariant.Dark;
        // Only these eight keys become "Brush.*" resources. ExpenseVideo and ExpenseAudio are
        // reachable only through their Color methods. Each call replaces the brush objects, so
        // views that resolve the resources dynamically pick up the new theme.
        foreach (var (name, value) in new[]
        {
            ("BgPrimary", palette.BgPrimary), ("BgSecondary", palette.BgSecondary), ("BgTertiary", palette.BgTertiary),
            ("TextPrimary", palette.TextPrimary), ("TextMuted", palette.TextMuted), ("Border", palette.Border),
            ("Accent", palette.Accent), ("Warning", palette.Warning),
        })
            application.Resources["Brush." + name] = new SolidColorBrush(Color.Parse(value));
    }
}
