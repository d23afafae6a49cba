namespace LlmHelper.Core;

/// <summary>How <see cref="MarkdownHtmlExporter"/> builds the page; by default it is self-contained.</summary>
public sealed record MarkdownHtmlExportOptions
{
    // Page title; null takes the first H1, then the fallback title.
    public string? Title { get; init; }

    public bool IncludeDefaultStyles { get; init; } = true;

    public bool EmbedLocalImages { get; init; } = true;

    public bool EmbedRemoteImages { get; init; } = true;

    // Larger images are left as links.
    public long MaxImageBytes { get; init; } = 10 * 1024 * 1024;

    public TimeSpan RemoteImageTimeout { get; init; } = TimeSpan.FromSeconds(15);
}

/// <summary>The page, the image sources that were inlined, and what could not be.</summary>
public sealed record MarkdownHtmlExportResult(string Html, IReadOnlyList<string> Embedded, IReadOnlyList<string> Warnings);
