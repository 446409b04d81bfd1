namespace TalnoVel.Windows.Services;

/// <summary>Switch for a self-contained Windows preview runtime.</summary>
public static class PreviewRuntime
{
    /// <summary>
    /// The preview uses its own name and directory so it stays separate from the regular install.
    /// </summary>
    public const string DisplayName = "TalnoVel Preview";
    public const string DirectoryName = "TalnoVel Preview";
    /// <summary>
    /// Preview mode is enabled only when the flag file sits next to the executable.
    /// </summary>
    public static bool IsEnabled => File.Exists(Path.Combine(AppContext.BaseDirectory, "talnovel-preview.flag"));
}
