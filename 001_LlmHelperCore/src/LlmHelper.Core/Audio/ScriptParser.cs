using System.Globalization;

namespace LlmHelper.Core.Audio;

/// <summary>What kind of work a script line is.</summary>
public enum SegmentKind
{
    Dialogue,
    Pause,
    File
}

/// <summary>
/// One parsed line of a script: the speaker cue with its metadata lines,
/// or a pause row. `Directives` are the well-known `key=value` pairs (voice, provider,
/// model, style, speed, lang, break); `Errors` are problems that block the render
/// while `Notes` are advisories.
/// </summary>
public sealed record ScriptSegment(
    int Index,
    SegmentKind Kind,
    string Text,                              // dialogue text, or "<ms>" for a pause
    string? Speaker,                          // cue text; null when untagged (uses the cast default)
    IReadOnlyDictionary<string, string> Directives,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Notes,
    int SourceLine)
{
    public bool IsBlocked => Errors.Count > 0;

    /// <summary>Directive value by well-known key, or null.</summary>
    public string? Get(string key) => Directives.TryGetValue(key, out var value) ? value : null;

    /// <summary>Directive as a number, or null when absent or unparseable.</summary>
    public double? GetDouble(string key) =>
        Get(key) is { } value && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
            ? n
            : null;
}
