/*
 * Derives a stable device identity by salting and SHA-256 hashing a machine value, giving "pc-hw-"
 * followed by 64 lowercase hex digits. The value is the Windows MachineGuid when it can be read,
 * otherwise a random seed persisted in the app data directory. FromStableValue applies the same
 * hashing to a value supplied by the caller.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

public sealed class DeviceIdentityProvider(AppPaths paths)
{
    /// <summary>
    /// The salt is part of every hash input, so changing it changes every identity derived here.
    /// </summary>
    private const string Salt = "TalnoVel.hardware-license-device.v1";

    public DeviceIdentity GetIdentity()
    {
        var (stableValue, source) = ReadStableMachineValue();
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes($"{Salt}:{stableValue}"));
        return new(
            "pc-hw-" + Convert.ToHexString(digest).ToLowerInvariant(),
            source,
            Environment.MachineName);
    }

    public static DeviceIdentity FromStableValue(string stableValue, string source, string deviceName)
    {
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes($"{Salt}:{stableValue}"));
        return new("pc-hw-" + Convert.ToHexString(digest).ToLowerInvariant(), source, deviceName);
    }

    private (string Value, string Source) ReadStableMachineValue()
    {
        // Prefer the OS installation GUID. It survives profile resets and is
        // intentionally hashed before it leaves this process.
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Cryptography");
                // A missing key, a missing value or a blank string falls through to the seed file;
                // exceptions other than the two caught below propagate.
                if (key?.GetValue("MachineGuid") is string guid && !string.IsNullOrWhiteSpace(guid))
                    return (guid, "windows-machine-guid");
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException)
            {
                // Restricted environments fall back to a per-installation
                // random seed stored in the app's data directory.
            }
        }

        Directory.CreateDirectory(paths.DataDirectory);
        string seedPath = Path.Combine(paths.DataDirectory, "device-seed");
        if (File.Exists(seedPath))
        {
            // The seed is trimmed, so surrounding whitespace in the file does not change the
            // identity, and a blank file is overwritten with a new seed.
            string existing = File.ReadAllText(seedPath).Trim();
            if (!string.IsNullOrWhiteSpace(existing))
                return (existing, "persisted-device-seed");
        }

        // The seed is 32 hex digits without dashes. Later calls reuse it, so deleting the file
        // changes the identity.
        string generated = Guid.NewGuid().ToString("N");
        File.WriteAllText(seedPath, generated);
        return (generated, "persisted-device-seed");
    }
}
