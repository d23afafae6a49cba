namespace LlmHelper.Core.ProviderLlmService.Abstractions;

/// <summary>One provider's chat service.</summary>
public interface IProviderLlmService
{
    LlmProvider Provider { get; }

    Task<LlmResult> SendAsync(LlmModel model, string prompt, LlmRequestOptions? options = null, CancellationToken cancellationToken = default);

    /// <summary>Polls a background job that <see cref="SendAsync"/> started.</summary>
    Task<LlmResult> GetBackgroundResponseAsync(string externalJobId);

    Task<int> CountTokensAsync(LlmModel model, string prompt, LlmRequestOptions? options = null, CancellationToken ct = default);
}

/// <summary>Supplies a provider's API key; the application implements it (settings, a prompt, the environment).</summary>
public interface IApiKeyProvider
{
    /// <summary>The key, or null when none is known.</summary>
    Task<string?> GetOrPromptForKeyAsync(LlmProvider provider, CancellationToken cancellationToken = default);
}
