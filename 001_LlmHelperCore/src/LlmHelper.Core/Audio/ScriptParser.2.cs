/*
 * Turns a script into ordered segments, reporting problems inside each segment instead of
 * throwing. Parse normalizes line endings, splits the script on separator lines into blocks tagged
 * with 1-based line numbers, and hands each block to AddSegment. AddSegment reads leading '@' and
 * '[[...]]' header lines, joins the remaining lines as text, and settles the speaker. It then
 * picks the segment kind from the file and silence keys and range-checks numeric settings. A
 * segment's index is the count of segments already added, so blank blocks leave no gaps.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LlmHelper.Core.Audio;

/// <summary>
/// Splits a conversation script into segments: blocks separated by a line of <c>=====</c>,
/// <c>[[k=v]]</c> lines at the start of a block carry its settings, a <c>@Name</c> line at the
/// start of a block says who is speaking, and the remaining lines are the segment text.
/// Designed so that a corrupted line yields an error entry for that segment instead of breaking
/// the whole script.
/// </summary>
public static class ScriptParser
{
    /// <summary>Keys accepted inside <c>[[ ... ]]</c>; unknown keys are reported.</summary>
    public static readonly IReadOnlySet<string> KnownKeys = new HashSet<string>(new[]
    {
        "speaker", "voice", "provider", "model", "speed", "style", "lang", "pause_after",
        "file", "trim_start", "trim_end", "gain_db", "silence",
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Needs five or more '=' characters; a line of four is ordinary text.
    /// </summary>
    private static readonly Regex Separator = new(@"^\s*={5,}\s*$", RegexOptions.Compiled);
    private static readonly Regex DirectiveLine = new(@"^\s*\[\[(.*)\]\]\s*$", RegexOptions.Compiled);

    /// <summary>Split the script into segments. Never throws; problems land in <see cref="ScriptSegment.Errors"/>.</summary>
    public static IReadOnlyList<ScriptSegment> Parse(string script)
    {
        // Replacing "\r\n" before a lone '\r' keeps a Windows line break from turning into two
        // lines.
        var lines = (script ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var result = new List<ScriptSegment>();
        var block = new List<(int Number, string Text)>();

        for (var i = 0; i < lines.Length; i++)
        {
            // Separator lines are not kept, and the block is cleared only after AddSegment has
            // read it.
            if (Separator.IsMatch(lines[i])) { AddSegment(block, result); block.Clear(); continue; }
            // Numbers are 1-based so messages match what an editor shows.
            block.Add((i + 1, lines[i]));
        }
        // Flushes the last block, which has no separator after it.
        AddSegment(block, result);
        return result;
    }

    private static void AddSegment(List<(int Number, string Text)> block, List<ScriptSegment> segments)
    {
        var first = block.FindIndex(l => !string.IsNullOrWhiteSpace(l.Text));
        // Because nothing is added here, a blank block does not use up a segment index.
        if (first < 0) return; // empty block between separators - nothing to say

        var directives = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var errors = new List<string>();
        var warnings = new List<string>();
        string? speaker = null;

        // Headers: '@Name' lines and '[[k=v; ...]]' lines, in any order, before the text.
        var i = first;
        // The index is declared outside the loop so the text loop below starts where the headers
        // stop.
        for (; i < block.Count; i++)
        {
            var line = block[i];
            var trimmed = line.Text.Trim();
            if (trimmed.Length == 0) continue;
            if (trimmed.StartsWith('@'))
            {
                var name = trimmed[1..].Trim();
                if (name.Length == 0) errors.Add($"Line {line.Number}: '@' needs a speaker name.");
                else if (speaker != null) errors.Add($"Line {line.Number}: speaker given twice (@{speaker} and @{name}).");
                else speaker = name;
                continue;
            }
            var match = DirectiveLine.Match(trimmed);
            // A directive line that comes after text is kept as part of the text.
            if (!match.Success) break; // first remaining line is the text
            // A key repeated across lines keeps its last value.
            ParseDirectives(match.Groups[1].Value, line.Number, directives, errors);
        }

        var builder = new StringBuilder();
        for (; i < block.Count; i++) builder.AppendLine(block[i].Text);
        // Inner line breaks are kept and outer whitespace is trimmed, including blank lines that
        // follow the headers.
        var text = builder.ToString().Trim();

        if (directives.TryGetValue("speaker", out var inline))
        {
            // The comparison ignores case, so '@Bob' with speaker=bob raises no error and keeps
            // "Bob".
            if (speaker != null && !speaker.Equals(inline, StringComparison.OrdinalIgnoreCase))
                errors.Add($"Line {block[first].Number}: speaker given twice (@{speaker} and speaker={inline}).");
            speaker ??= inline;
        }

        // When both file and silence are given, file wins and the conflict is reported below.
        var kind = directives.ContainsKey("file") ? SegmentKind.File
            : directives.ContainsKey("silence") ? SegmentKind.Pause : SegmentKind.Dialogue;
        if (kind == SegmentKind.File && directives.ContainsKey("silence"))
            errors.Add($"Line {block[first].Number}: a segment can't be both file= and silence=.");
        if (kind != SegmentKind.Dialogue && text.Length > 0)
        {
            warnings.Add($"Line {block[first].Number}: text after a {(kind == SegmentKind.File ? "file" : "silence")} directive is ignored.");
            text = string.Empty;
        }
        if (kind == SegmentKind.Dialogue && text.Length == 0)
            errors.Add($"Line {block[first].Number}: segment has no text to speak.");

        // Ranges are checked for every kind, even when a key has no effect on it.
        ValidateNumbers(directives, block[first].Number, errors);

        segments.Add(new ScriptSegment(segments.Count, kind, text, speaker, directives, errors, warnings, block[first].Number));
    }

    private static void ParseDirectives(string body, int line, Dictionary<string, string> directives, List<string> errors)
    {
        // For example, "a=1;;b=2" gives two entries, because empty pieces are dropped.
        foreach (var raw in body.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var equals = raw.IndexOf('=');
            // Rejects a piece with no '=' and one whose key is empty, such as "=x".
            if (equals <= 0) { errors.Add($"Line {line}: '{raw}' should be key=value."); continue; }
            // The split is at the first '=', so "style=a=b" gives the key style and the value
            // "a=b"; only the key is lowercased.
            var key = raw[..equals].Trim().ToLowerInvariant();
            var value = raw[(equals + 1)..].Trim();
            if (!KnownKeys.Contains(key))
            { errors.Add($"Line {line}: unknown directive '{key}'. Known: {string.Join(", ", KnownKeys.Order())}."); continue; }
            if (value.Length == 0) { errors.Add($"Line {line}: '{key}' has no value."); continue; }
            directives[key] = value;
        }
    }

    private static void ValidateNumbers(Dictionary<string, string> directives, int line, List<string> errors)
    {
        void Check(string key, double min, double max)
        {
            if (!directives.TryGetValue(key, out var raw)) return;
            // Invariant culture means "1,5" fails while "1.5" and "1e2" parse; both bounds are
            // inclusive.
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || value < min || value > max)
                errors.Add($"Line {line}: {key}={raw} must be a number from {min.ToString(CultureInfo.InvariantCulture)} to {max.ToString(CultureInfo.InvariantCulture)}.");
        }
        Check("speed", 0.25, 4);
        Check("pause_after", 0, 600_000);
        Check("silence", 1, 600_000);
        Check("trim_start", 0, 36_000);
        Check("trim_end", 0, 36_000);
        Check("gain_db", -40, 20);
    }
}
