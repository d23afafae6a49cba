namespace LlmHelper.Core;

public enum LlmProvider
{
    OpenAi,
    Perplexity,
    Ollama
}

public enum LlmModelKind
{
    Chat
}

/// <summary>
/// A catalogue entry: one model of one provider, with what it supports.
/// </summary>
public class LlmModel
{
    // Catalogue id, unique across providers.
    public string Id { get; init; } = "";

    public string DisplayName { get; init; } = "";

    // The id the provider's API expects.
    public string ProviderModelId { get; init; } = "";

    public LlmProvider Provider { get; init; }

    // Endpoint of a local model; null for the hosted providers.
    public string? BaseUrl { get; init; }

    public LlmModelKind Kind { get; init; }

    public bool IsChat { get; init; }

    public bool SupportsStreaming { get; init; }

    public bool SupportsSystemPrompt { get; init; }

    public bool SupportsJsonOutput { get; init; }

    public string? Family { get; init; }

    public List<string> Tags { get; init; } = new();

    public int? MaxOutputTokens { get; init; }

    public int? DefaultMaxOutputTokens { get; init; }

    // Perplexity web search context size: "low", "medium" or "high".
    public string? SearchContextSize { get; init; }
}
