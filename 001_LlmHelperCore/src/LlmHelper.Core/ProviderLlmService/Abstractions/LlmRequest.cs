namespace LlmHelper.Core.ProviderLlmService.Abstractions;

public enum ChatRole
{
    User,
    Assistant
}

public enum ServiceTier
{
    // Sends no service_tier: the account's default.
    Default,
    Flex,
    Auto
}

/// <summary>An earlier turn of the conversation.</summary>
public sealed record ChatTurn(ChatRole Role, string Content);

/// <summary>A file sent with the prompt.</summary>
public sealed record LlmAttachment(byte[] Data, string MediaType, string? FileName = null)
{
    public bool IsImage => MediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

    public string Base64 => Convert.ToBase64String(Data);
}

/// <summary>Per-request options; each provider reads the ones it supports.</summary>
public sealed class LlmRequestOptions
{
    public IReadOnlyList<LlmAttachment>? Attachments { get; init; }

    public IReadOnlyList<ChatTurn>? History { get; init; }

    public ServiceTier ServiceTier { get; init; }

    public TimeSpan? TimeoutOverride { get; init; }

    // On a 429 in the Flex tier, retry at once in the "auto" tier instead of waiting.
    public bool FallbackToAutoOnFlex429 { get; init; }

    public bool DisableSearch { get; init; }

    public IReadOnlyList<string>? SearchDomainFilter { get; init; }

    public string? SearchRecencyFilter { get; init; }

    public IReadOnlyList<string>? SearchLanguageFilter { get; init; }

    public string? SearchMode { get; init; }

    public int? SearchMaxResults { get; init; }

    public string? SearchCountry { get; init; }
}

/// <summary>A provider's answer, or the state of a background job.</summary>
public sealed class LlmResult
{
    public string? Content { get; init; }

    public int PromptTokens { get; init; }

    public int CompletionTokens { get; init; }

    public bool IsBackgroundJob { get; init; }

    public string? BackgroundJobId { get; init; }

    public string? BackgroundJobStatus { get; init; }

    public LlmProvider Provider { get; init; }

    public string? ModelId { get; init; }

    // Cost the provider reported for this request, when it reports one.
    public decimal? ReportedCostUsd { get; init; }

    // The provider's citations or search results, as JSON.
    public string? CitationsJson { get; init; }
}
