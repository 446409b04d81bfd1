/*
 * StubHttp is an HttpMessageHandler whose answer function turns each request into a status and a
 * body. Client wraps the handler in an HttpClient, and every request sent through it is added to
 * Requests in send order.
 */
using System.Net;
using System.Text;

namespace TalnoVel.Windows.Tests.Support;

/// <summary>An HttpClient whose answers come from a function, recording what was sent.</summary>
internal sealed class StubHttp(Func<HttpRequestMessage, (HttpStatusCode Status, string Body)> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    public HttpClient Client() => new(this);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        var (status, body) = answer(request);
        // Every answer goes back as UTF-8 JSON content, whatever the request asked for.
        return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }
}
