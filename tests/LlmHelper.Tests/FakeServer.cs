/*
 * Lets the provider services run their real HTTP code inside the test process. FakeServer is the
 * primary handler of every client its Factory builds, so each request is recorded with its parsed
 * body and answered by the test's own function. Keys hands the same fixed key, or none, to every
 * provider.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using LlmHelper.Core;
using LlmHelper.Core.ProviderLlmService.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace LlmHelper.Tests;

/// <summary>An in-test server: records each request and answers it through the given function.</summary>
internal sealed class FakeServer(Func<HttpRequestMessage, JsonElement, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Requests are appended in the order they are sent. Last and LastBody read the newest one and
    /// throw if nothing was sent.
    /// </summary>
    public List<(HttpRequestMessage Request, JsonElement Body)> Seen { get; } = [];

    public HttpRequestMessage Last => Seen[^1].Request;

    public JsonElement LastBody => Seen[^1].Body;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var text = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        // A body starting with { is parsed as JSON. Anything else, including no body, is stored as
        // a JSON string so it can still be inspected.
        var body = text.StartsWith('{') ? JsonDocument.Parse(text).RootElement : JsonSerializer.SerializeToElement(text);
        Seen.Add((request, body));
        return answer(request, body);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>IHttpClientFactory as the program registers it, every client sending through this server.</summary>
    public IHttpClientFactory Factory()
    {
        var services = new ServiceCollection();
        // Every client built from this collection, named or not, gets this instance as its primary
        // handler.
        services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => this));
        // The named Perplexity client gets a base address, so the URIs it sends resolve under the
        // Perplexity API host.
        services.AddHttpClient("Perplexity", c => c.BaseAddress = new Uri("https://api.perplexity.ai/"));
        return services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
    }
}

internal sealed class Keys(string? key) : IApiKeyProvider
{
    /// <summary>
    /// The key is returned for every provider without prompting. Null or empty lets tests reach the
    /// missing-key path.
    /// </summary>
    public Task<string?> GetOrPromptForKeyAsync(LlmProvider provider, CancellationToken cancellationToken = default) => Task.FromResult(key);
}
