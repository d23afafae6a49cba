namespace LlmHelper.Core.Audio;

/// <summary>A speech-to-text provider: the model list that cost estimates read.</summary>
public interface ISttProvider
{
    string DefaultModel { get; }

    IReadOnlyList<SttModelInfo> Models { get; }
}
