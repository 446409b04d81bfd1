/*
 * Exception for license failures that can carry an optional HTTP status code and transport error;
 * both stay null when not supplied.
 */
using System.Net.Http;

namespace TalnoVel.Windows.Models;

public sealed class LicenseException : Exception
{
    public LicenseException(string message, int? statusCode = null, Exception? innerException = null, HttpRequestError? transportError = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
        TransportError = transportError;
    }

    public int? StatusCode { get; }
    public HttpRequestError? TransportError { get; }
}
