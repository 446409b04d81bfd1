/*
 * Turns a failed HTTP licensing request into a LicenseException. The message starts with a user
 * hint chosen by the transport error category, then adds a diagnostic chain of inner exceptions
 * with their HRESULT and, for Win32 errors, native codes. The combined text goes to
 * DiagnosticsPrivacy.Sanitize together with the 1,200-character limit and the request's licence
 * key, device ID and device name. The original exception and its error category stay attached to
 * the result.
 */
using TalnoVel.Windows.Models;
using System.ComponentModel;
using System.Net.Http;

namespace TalnoVel.Windows.Services;

internal static class LicenseTransportError
{
    /// <summary>
    /// Caps how many inner exceptions are listed, so a deep chain cannot grow the message without
    /// bound.
    /// </summary>
    private const int MaximumCauseDepth = 8;
    private const int MaximumMessageLength = 1_200;

    public static LicenseException Create(HttpRequestException exception, string host, LicenseRequest request)
    {
        var message = exception.HttpRequestError switch
        {
            HttpRequestError.SecureConnectionError =>
                $"Cannot establish a secure connection to {host}. Check the PC's date/time, trusted certificates, and VPN/proxy HTTPS filtering.",
            HttpRequestError.NameResolutionError => $"Cannot resolve {host}. Check DNS and VPN/proxy settings.",
            HttpRequestError.ConnectionError => $"Cannot connect to {host}. Check internet access and VPN/proxy settings.",
            HttpRequestError.ProxyTunnelError => $"Cannot establish the proxy tunnel to {host}. Check the proxy configuration.",
            _ => $"The connection to {host} failed. Check internet access and VPN/proxy settings.",
        };
        var causes = new List<string>();
        Exception? current = exception.InnerException;
        // The walk starts at the first inner exception, so the outer HttpRequestException appears
        // only through its error category.
        for (var degree = 0; current is not null && degree < MaximumCauseDepth; degree++, current = current.InnerException)
        {
            var nativeCode = current is Win32Exception win32 ? $", native {win32.NativeErrorCode} (0x{win32.NativeErrorCode:X8})" : "";
            causes.Add($"{current.GetType().Name} [HRESULT 0x{current.HResult:X8}{nativeCode}]: {current.Message}");
        }
        // The order is reversed so the deepest cause comes first. With inner B wrapping C, the
        // text is "C <- B". With no inner exception, only the outer HRESULT is shown.
        var detail = causes.Count > 0
            ? string.Join(" <- ", causes.AsEnumerable().Reverse())
            : $"HRESULT 0x{exception.HResult:X8}";
        var sanitized = DiagnosticsPrivacy.Sanitize(
            $"{message}\nDetails: {exception.HttpRequestError}; {detail}",
            MaximumMessageLength,
            [request.LicenseKey, request.DeviceId, request.DeviceName]);
        return new LicenseException(sanitized, innerException: exception, transportError: exception.HttpRequestError);
    }
}
