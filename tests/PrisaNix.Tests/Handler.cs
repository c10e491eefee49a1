/*
 * Fake HttpMessageHandler for tests: each request is recorded in Seen with its body read as text,
 * then answered by the function given to the constructor.
 */
using System.Net;
using System.Net.Http;

namespace PrisaNix.Tests;

/// <summary>Answers every request with what the test gives, and keeps the requests.</summary>
sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string? Body)> Seen { get; } = [];

    public static Handler Json(HttpStatusCode status, string body) =>
        new(_ => new HttpResponseMessage(status) { Content = new StringContent(body) });

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // A request without content is recorded with a null body.
        Seen.Add((request, request.Content == null ? null : await request.Content.ReadAsStringAsync()));
        return answer(request);
    }
}
