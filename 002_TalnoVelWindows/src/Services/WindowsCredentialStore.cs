/*
 * Stores named secrets as generic credentials in Windows Credential Manager through the advapi32
 * API. Each key is a target name, and each value is stored as UTF-16 bytes. Read returns null when
 * nothing is stored, and Write replaces any earlier value under the same key.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace TalnoVel.Windows.Services;

/// <summary>
/// Secrets in Windows Credential Manager: one generic credential per key, its value stored as
/// UTF-16 in the user's profile.
/// </summary>
public sealed class WindowsCredentialStore : ISecretStore
{
    private const uint Generic = 1, LocalMachinePersist = 2;

    public string? Read(string key)
    {
        // A failed CredRead, such as for a key that was never written, returns null without
        // checking the error code.
        if (!CredRead(key, Generic, 0, out var pointer)) return null;
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            // The blob holds UTF-16 text, two bytes per character, so the byte count is halved; an
            // empty blob reads as null.
            return credential.BlobSize == 0 ? null : Marshal.PtrToStringUni(credential.Blob, (int)credential.BlobSize / 2);
        }
        finally { CredFree(pointer); }
    }

    public void Write(string key, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // The value is trimmed before storing, so a later Read returns the trimmed text.
        var bytes = Encoding.Unicode.GetBytes(value.Trim());
        var blob = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var credential = new Credential { Type = Generic, TargetName = key, BlobSize = (uint)bytes.Length, Blob = blob, Persist = LocalMachinePersist, UserName = Environment.UserName };
            if (!CredWrite(ref credential, 0)) throw new IOException("Windows Credential Manager refused the secret (error " + Marshal.GetLastWin32Error() + ").");
        }
        finally { Marshal.FreeHGlobal(blob); }
    }

    /// <summary>
    /// The result is ignored, so removing a key that does not exist does nothing.
    /// </summary>
    public void Remove(string key) => CredDelete(key, Generic, 0);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags, Type; public string TargetName; public string? Comment; public long LastWritten;
        public uint BlobSize; public nint Blob; public uint Persist, AttributeCount; public nint Attributes;
        public string? TargetAlias; public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CredRead(string target, uint type, uint flags, out nint credential);
    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CredWrite(ref Credential credential, uint flags);
    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CredDelete(string target, uint type, uint flags);
    [DllImport("advapi32.dll")] private static extern void CredFree(nint buffer);
}
