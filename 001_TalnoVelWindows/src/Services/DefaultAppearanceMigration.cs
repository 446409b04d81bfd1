/*
 * One-time migration: settings with no recorded appearance release get the new design and the
 * Bifrost theme.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public static class DefaultAppearanceMigration
{
    public static bool Apply(AppSettings settings, string releaseVersion)
    {
        // Any recorded release means the migration already ran.
        if (!string.IsNullOrEmpty(settings.DefaultAppearanceRelease)) return false;
        settings.InterfaceDesign = "New";
        settings.Theme = "Bifrost";
        settings.DefaultAppearanceRelease = releaseVersion;
        return true;
    }
}
