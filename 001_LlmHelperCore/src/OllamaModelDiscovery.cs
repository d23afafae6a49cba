/*
 * Queries an Ollama HTTP endpoint for installed model names and per-model capability flags, and
 * builds catalogue entries from an endpoint's ModelNames(). Each async method creates a named
 * client from the factory, sets its timeout and deserializes JSON into the private response shapes
 * below. ToLlmModels does no network work, and none of these methods keep state between calls.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace LlmHelper.Core;

/// <summary>
/// Ask a local Ollama endpoint what is actually installed.
/// </summary>
public sealed class OllamaModelDiscovery
{
    private readonly IHttpClientFactory _httpClientFactory;

    public OllamaModelDiscovery(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>Installed models, sorted. Empty list when the endpoint reports none.</summary>
    public async Task<IReadOnlyList<string>> ListModelsAsync(string baseUrl, CancellationToken ct = default)
    {
        // Trailing slashes are trimmed so a base ending in "/" does not produce a doubled slash
        // before "api/tags".
        var normalized = baseUrl.TrimEnd('/');
        var client = _httpClientFactory.CreateClient(nameof(LlmProvider.Ollama));
        // Set before any request, since HttpClient rejects timeout changes once it has sent one.
        client.Timeout = TimeSpan.FromSeconds(15);

        // GetFromJsonAsync throws on a non-success status; a null body or a missing "models" array
        // falls through to an empty list.
        var response = await client.GetFromJsonAsync<TagsResponse>(normalized + "/api/tags", ct);
        // Blank names are dropped and the rest sorted ignoring case; duplicate names are kept.
        return response?.Models?
            .Select(m => m.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList() ?? new List<string>();
    }

    /// <summary>
    /// Capability flags reported by /api/show for one model — e.g. "vision", "tools", "thinking".
    /// Throws on transport failure or a non-success status.
    /// </summary>
    public async Task<IReadOnlySet<string>> GetCapabilitiesAsync(string baseUrl, string modelName, CancellationToken ct = default)
    {
        var normalized = baseUrl.TrimEnd('/');
        var client = _httpClientFactory.CreateClient(nameof(LlmProvider.Ollama));
        client.Timeout = TimeSpan.FromSeconds(30);

        using var response = await client.PostAsJsonAsync(
            normalized + "/api/show",
            new { name = modelName, verbose = false },
            ct);
        // A non-2xx status throws here, before the body is read.
        response.EnsureSuccessStatusCode();

        var payload = await response.Content.ReadFromJsonAsync<ShowResponse>(ct);
        // The set ignores case, so "Vision" and "vision" become one entry.
        return payload?.Capabilities?
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .ToHashSet(StringComparer.OrdinalIgnoreCase)
            ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Build catalogue entries for an endpoint's installed models. Pure function: no I/O.
    /// </summary>
    public static IEnumerable<LlmModel> ToLlmModels(LocalLlmEndpoint endpoint)
    {
        var baseUrl = endpoint.BaseUrl.TrimEnd('/');
        foreach (var modelName in endpoint.ModelNames())
        {
            // The id embeds the trimmed base URL, so one model on two endpoints gets distinct ids,
            // e.g. base "h/" and model "m" give "ollama::h::m".
            yield return new LlmModel
            {
                Id = $"ollama::{baseUrl}::{modelName}",
                DisplayName = $"{modelName}  ·  {endpoint.Name}",
                ProviderModelId = modelName,
                Provider = LlmProvider.Ollama,
                BaseUrl = baseUrl,
                Kind = LlmModelKind.Chat,
                IsChat = true,
                SupportsStreaming = false,
                SupportsSystemPrompt = true,
                SupportsJsonOutput = true,
                Family = endpoint.Name,
                Tags = { "local" },
            };
        }
    }

    /// <summary>
    /// These shapes map only the JSON fields that are read; other properties are ignored.
    /// </summary>
    private sealed class TagsResponse
    {
        [JsonPropertyName("models")] public List<TagEntry>? Models { get; init; }
    }

    private sealed class TagEntry
    {
        [JsonPropertyName("name")] public string Name { get; init; } = "";
    }

    private sealed class ShowResponse
    {
        [JsonPropertyName("capabilities")] public List<string>? Capabilities { get; init; }
    }
}
