namespace LlmHelper.Core.Audio;

/// <summary>A voice in the project's cast: a named character you can cast lines to.</summary>
public sealed record CastMember
{
    /// <summary>Name a script line's speaker is matched against.</summary>
    public string Name { get; init; } = "Narrator";

    public string Provider { get; init; } = "openai";

    /// <summary>Blank to let the render inherit the global model.</summary>
    public string Model { get; init; } = "";

    /// <summary>Provider-side voice name.</summary>
    public string Voice { get; init; } = "marin";

    public string Style { get; init; } = "";
    public double? Speed { get; init; }

    /// <summary>The project's untagged-line default. The first member doubles as one when none is marked.</summary>
    public bool IsDefault { get; init; }
}

/// <summary>
/// A script segment bound to a concrete cast voice: the fully-resolved
/// provider/model/voice/speed/style/lang plus any problems that
/// block its render. Blocked segments still reach the plan so the author sees every error at once.
/// </summary>
public sealed record ResolvedSegment(
    ScriptSegment Segment,
    CastMember? Member,
    TtsRequest? Request,
    IReadOnlyList<string> Errors)
{
    public bool IsBlocked => Errors.Count > 0;
}

/// <summary>
/// Resolves script segments against a project's cast. Per-line directives override the cast member,
/// which overrides the project settings; a blank model is passed on empty.
/// </summary>
public static class CastResolver
{
    public static IReadOnlyList<ResolvedSegment> Resolve(
        IReadOnlyList<ScriptSegment> segments, AudioProjectSettings settings)
    {
        var resolved = new List<ResolvedSegment>(segments.Count);
        var defaultMember = settings.Cast.FirstOrDefault(c => c.IsDefault) ?? settings.Cast.FirstOrDefault();

        foreach (var segment in segments)
        {
            var errors = new List<string>(segment.Errors);
            if (segment.Kind != SegmentKind.Dialogue)
            {
                resolved.Add(new ResolvedSegment(segment, null, null, errors)); // a pause has no voice
                continue;
            }

            CastMember? member;
            var speaker = segment.Speaker;
            if (speaker is not null)
            {
                member = settings.Cast.FirstOrDefault(c => c.Name.Equals(speaker, StringComparison.OrdinalIgnoreCase));
                if (member is null)
                {
                    errors.Add($"Line {segment.SourceLine}: speaker '{speaker}' isn't in the cast " +
                               $"({string.Join(", ", settings.Cast.Select(c => c.Name))}).");
                    resolved.Add(new ResolvedSegment(segment, null, null, errors));
                    continue;
                }
            }
            else
            {
                member = defaultMember;
                if (member is null)
                {
                    errors.Add($"Line {segment.SourceLine}: the project has no cast; add at least one speaker.");
                    resolved.Add(new ResolvedSegment(segment, null, null, errors));
                    continue;
                }
            }

            // Effective provider: a per-line provider= override can cast anyone through any provider
            // (the member's model is only carried when the provider is unchanged).
            var provider = (segment.Get("provider") ?? member.Provider).Trim().ToLowerInvariant();
            var providerOverridden = !provider.Equals(member.Provider, StringComparison.OrdinalIgnoreCase);
            var model = segment.Get("model")
                        ?? (providerOverridden ? null : member.Model); // carries the member's model only for its own provider
            var voice = segment.Get("voice") ?? member.Voice;
            if (providerOverridden && segment.Get("voice") is null)
                errors.Add($"Line {segment.SourceLine}: provider={provider} also needs voice= " +
                           $"(the cast voice belongs to {member.Provider}).");

            // speed falls through segment → member.
            var request = new TtsRequest(
                Provider: provider,
                Model: model ?? string.Empty,
                Voice: voice,
                Text: segment.Text,
                Style: segment.Get("style") ?? member.Style,
                Speed: segment.GetDouble("speed") ?? member.Speed,
                Language: segment.Get("lang") ?? settings.Language);

            resolved.Add(new ResolvedSegment(segment, member, request, errors));
        }

        return resolved;
    }
}
