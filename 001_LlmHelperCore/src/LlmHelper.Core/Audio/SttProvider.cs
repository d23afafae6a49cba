namespace LlmHelper.Core.Audio;

/// <summary>A request to transcribe one audio file.</summary>
public sealed record SttRequest(string WavPath, string Model, string Language, string Prompt);

/// <summary>One transcribed span, with an optional <paramref name="Speaker"/>.</summary>
public sealed record SttSegment(double Start, double End, string Text, string? Speaker = null);

/// <summary>A provider's transcript and its timeline.</summary>
public sealed record SttResult(string Text, IReadOnlyList<SttSegment> Segments);

/// <summary>A selectable speech-to-text model. <paramref name="UsdPerMinute"/> is the rate used for cost estimates.</summary>
public sealed record SttModelInfo(string Id, string Description, bool Timestamps, decimal UsdPerMinute);
