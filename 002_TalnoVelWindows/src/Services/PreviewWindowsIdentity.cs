/*
 * Assigns the process a fixed Windows AppUserModelID, but only when the preview runtime is enabled
 * on Windows; otherwise Configure does nothing.
 */
namespace TalnoVel.Windows.Services;

using System.Runtime.InteropServices;

public static class PreviewWindowsIdentity
{
    public static void Configure()
    {
        if (!PreviewRuntime.IsEnabled || !OperatingSystem.IsWindows())
        {
            return;
        }

        _ = SetCurrentProcessExplicitAppUserModelID("pro.talnovel.preview");
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
}
