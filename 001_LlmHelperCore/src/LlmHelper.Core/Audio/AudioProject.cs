namespace LlmHelper.Core.Audio;

/// <summary>
/// The project-level settings: a schema version, the cast (name → provider/model/voice presets
/// the per-line directives override), and the join defaults.
/// </summary>
public sealed record AudioProjectSettings
{
    /// <summary>Schema version of the settings; 1 by default.</summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>Starts with one default member; the first member doubles as the default when none is marked IsDefault.</summary>
    public List<CastMember> Cast { get; init; } = [new CastMember { IsDefault = true }];

    /// <summary>Silence between lines, in milliseconds.</summary>
    public int GapMs { get; init; } = 300;

    /// <summary>Whether the joined audio is loudness-normalized.</summary>
    public bool Normalize { get; init; } = true;

    public string Language { get; init; } = "en-US";
}
