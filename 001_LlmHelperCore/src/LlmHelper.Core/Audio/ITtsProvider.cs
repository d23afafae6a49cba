namespace LlmHelper.Core.Audio;

/// <summary>How <see cref="TtsResult.Audio"/> is encoded.</summary>
public enum TtsAudioFormat
{
    // Raw little-endian 16-bit mono samples.
    Pcm16
}

/// <summary>A text-to-speech provider.</summary>
public interface ITtsProvider
{
    string Id { get; }

    string DefaultModel { get; }

    IReadOnlyList<TtsModelInfo> Models { get; }

    Task<bool> HasCredentialsAsync(CancellationToken ct);

    /// <summary>Problems that keep the request from being synthesized; empty when it can be.</summary>
    IReadOnlyList<string> Validate(TtsRequest request);

    decimal EstimateUsd(TtsRequest request);

    decimal ActualUsd(TtsRequest request, TimeSpan audioDuration);

    Task<TtsResult> SynthesizeAsync(TtsRequest request, CancellationToken ct);

    Task<IReadOnlyList<TtsVoice>> ListVoicesAsync(string? model, CancellationToken ct);
}
