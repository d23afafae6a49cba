namespace LlmHelper.Core.Audio;

/// <summary>A request to synthesize one block of speech.</summary>
/// <param name="Provider">Provider name or alias; may be null.</param>
/// <param name="Model">Provider-specific model id; may be null.</param>
/// <param name="Voice">Provider-specific voice id; may be null.</param>
/// <param name="Text">What to speak.</param>
/// <param name="Style">Style hint; may be null.</param>
/// <param name="Speed">Speech rate multiplier; may be null.</param>
/// <param name="Language">Language hint; may be null.</param>
public sealed record TtsRequest(string? Provider, string? Model, string? Voice, string Text, string? Style, double? Speed, string? Language);
