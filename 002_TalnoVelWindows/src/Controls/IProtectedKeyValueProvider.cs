/*
 * Declares a COM-visible interface to set, read and check the read-only state of a string value,
 * returning HRESULTs as int.
 */
using System.Runtime.InteropServices;

namespace TalnoVel.Windows.Controls;

[ComVisible(true)]
[Guid("c7935180-6fb3-4201-b174-7df73adbf64a")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IProtectedKeyValueProvider
{
    [PreserveSig]
    int SetValue([MarshalAs(UnmanagedType.LPWStr)] string value);

    [PreserveSig]
    int GetValue([MarshalAs(UnmanagedType.BStr)] out string value);

    /// <summary>
    /// UnmanagedType.Bool marshals this as a 4-byte Win32 BOOL.
    /// </summary>
    [PreserveSig]
    int GetIsReadOnly([MarshalAs(UnmanagedType.Bool)] out bool readOnly);
}
