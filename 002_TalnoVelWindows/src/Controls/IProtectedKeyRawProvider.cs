/*
 * Defines a COM-visible, IUnknown-based interface whose methods return HRESULTs as int and pass
 * results back through out parameters.
 */
using System.Runtime.InteropServices;

namespace TalnoVel.Windows.Controls;

[ComVisible(true)]
[Guid("d6dd68d1-86fd-4332-8666-9abedea2d24c")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IProtectedKeyRawProvider
{
    [PreserveSig]
    int GetProviderOptions(out int options);

    [PreserveSig]
    int GetPatternProvider(
        int pattern,
        [MarshalAs(UnmanagedType.IUnknown)] out object provider);

    /// <summary>
    /// UnmanagedType.Struct marshals the result as a COM VARIANT, so any VARIANT-compatible value
    /// can come back.
    /// </summary>
    [PreserveSig]
    int GetPropertyValue(
        int property,
        [MarshalAs(UnmanagedType.Struct)] out object value);

    [PreserveSig]
    int GetHostRawElementProvider(
        [MarshalAs(UnmanagedType.Interface)] out IProtectedKeyRawProvider provider);
}
