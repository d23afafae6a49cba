using System.Globalization;
using System.Text;

namespace LlmHelper.Core.Audio;

/// <summary>Rough cost estimate for a transcription run, using the configured per-minute rate.</summary>
public static class SttCost
{
    /// <summary>Estimate the cost of transcribing <paramref name="duration"/> with <paramref name="model"/>; zero when the model is unknown.</summary>
    public static decimal Estimate(ISttProvider provider, string model, TimeSpan duration)
    {
        var info = provider.Models.FirstOrDefault(m => m.Id.Equals(string.IsNullOrWhiteSpace(model) ? provider.DefaultModel : model, StringComparison.OrdinalIgnoreCase));
        return info == null ? 0m : (decimal)duration.TotalMinutes * info.UsdPerMinute;
    }
}

/// <summary>Renders timestamped segments as an SRT subtitle document.</summary>
public static class SrtWriter
{
    public static string Write(IEnumerable<SttSegment> segments)
    {
        var builder = new StringBuilder();
        var index = 1;
        foreach (var segment in segments.Where(s => !string.IsNullOrWhiteSpace(s.Text)))
            builder.Append(index++.ToString(CultureInfo.InvariantCulture)).Append('\n')
                .Append(Time(segment.Start)).Append(" --> ").Append(Time(Math.Max(segment.End, segment.Start))).Append('\n')
                .Append(segment.Speaker == null ? string.Empty : $"{segment.Speaker}: ").Append(segment.Text.Trim()).Append("\n\n");
        return builder.ToString();
    }

    /// <summary>SRT timestamp: hh:mm:ss,mmm.</summary>
    public static string Time(double seconds)
    {
        var time = TimeSpan.FromMilliseconds(Math.Round(Math.Max(0, seconds) * 1000, MidpointRounding.AwayFromZero));
        return string.Create(CultureInfo.InvariantCulture, $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00},{time.Milliseconds:000}");
    }
}
