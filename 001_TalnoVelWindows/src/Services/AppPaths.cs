namespace TalnoVel.Windows.Services;

/// <summary>
/// Where the app keeps its files. Everything lives under one data directory: the user's local
/// application data folder in "TalnoVel" (the preview edition uses its own folder), unless
/// TALNOVEL_DATA_DIRECTORY (TALNOVEL_PREVIEW_DATA_DIRECTORY in the preview) names another.
/// Stored references live in a References folder beside the managed Media folder.
/// </summary>
public sealed class AppPaths
{
    public AppPaths(string dataDirectory)
    {
        DataDirectory = Path.GetFullPath(dataDirectory);
    }

    public static AppPaths ForCurrentUser()
    {
        var preview = PreviewRuntime.IsEnabled;
        var configured = Environment.GetEnvironmentVariable(preview ? "TALNOVEL_PREVIEW_DATA_DIRECTORY" : "TALNOVEL_DATA_DIRECTORY");
        return new AppPaths(!string.IsNullOrWhiteSpace(configured)
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                preview ? PreviewRuntime.DirectoryName : "TalnoVel"));
    }

    public string DataDirectory { get; }
    public string MediaDirectory => Path.Combine(DataDirectory, "Media");
    public string ReferenceDirectory => Path.Combine(DataDirectory, "References");
    public string DefaultGenerationStorageDirectory => MediaDirectory;
    public string StateFilePath => Path.Combine(DataDirectory, "state.json");
    public string PricingCacheFilePath => Path.Combine(DataDirectory, "fal-pricing-cache.json");
    public string KiePricingCacheFilePath => Path.Combine(DataDirectory, "kie-pricing-cache.json");
    public string UsageCacheFilePath => Path.Combine(DataDirectory, "fal-usage-cache.json");
    public string BridgeImportRequestsDirectory => Path.Combine(DataDirectory, "premiere-bridge", "import-requests");
    public string BridgeInboxDirectory => Path.Combine(DataDirectory, "premiere-bridge", "inbox");
    public string BridgeHotkeyRequestsDirectory => Path.Combine(DataDirectory, "premiere-bridge", "hotkey-requests");
    public string BridgeConfigurationFilePath => Path.Combine(DataDirectory, "premiere-bridge", "bifrost-config.json");
    public string PremiereHeartbeatFilePath => Path.Combine(DataDirectory, "premiere-bridge", "premiere-heartbeat.json");
}
