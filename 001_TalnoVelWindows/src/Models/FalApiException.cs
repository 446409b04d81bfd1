/*
 * Exception that carries a failure message plus an optional status code and raw response body.
 */
namespace TalnoVel.Windows.Models;

public sealed class FalApiException(string message, int? statusCode = null, string? responseBody = null) : Exception(message)
{
    public int? StatusCode { get; } = statusCode;
    public string? ResponseBody { get; } = responseBody;
}
