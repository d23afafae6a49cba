namespace LlmHelper.Core;

/// <summary>
/// A non-standard LLM endpoint: a self-hosted OpenAI-compatible server, an Ollama instance, or any
/// local/LAN inference server.
/// </summary>
public class LocalLlmEndpoint
{
    public int LocalLlmEndpointId { get; init; }

    // Human-readable name, shown next to each model and used as its family.
    public string? Name { get; set; }

    // Base URL of the endpoint; a trailing slash is ignored.
    public string? BaseUrl { get; set; }

    // Optional bearer key for remote self-hosted servers.
    public string? ApiKey { get; set; }

    // Newline-separated model names the endpoint reported on refresh. Null until the first
    // successful discovery.
    public string? ModelsCsv { get; set; }

    // When the model list was last refreshed successfully. Null means never.
    public DateTime? ModelsRefreshedUtc { get; set; }

    public DateTime CreatedUtc { get; init; }

    /// <summary>Discovered model names, or empty when the endpoint has never been refreshed.</summary>
    public IEnumerable<string> ModelNames()
    {
        if (string.IsNullOrWhiteSpace(ModelsCsv))
        {
            return [];
        }
        return ModelsCsv.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
