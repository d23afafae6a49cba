using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Markdig;

namespace LlmHelper.Core;

/// <summary>
/// Renders the real markdown the model produced (<c>Markdig</c>: GitHub Flavoured Markdown —
/// tables, task lists, strikethrough, autolinks) into one standalone HTML page.
///
/// Local raster/vector images are inlined as <c>data:</c> URIs and remote <c>http(s)</c> images are
/// fetched and inlined, so the saved file is self-contained and renders with no network access, no
/// extra files and no server. Anything that cannot be embedded (missing file, too large, fetch
/// failed, not an image) is left as its original reference and reported back via
/// <see cref="MarkdownHtmlExportResult.Warnings"/> rather than producing a broken <c>&lt;img&gt;</c>.
/// </summary>
public static class MarkdownHtmlExporter
{
    // Advanced extensions = GFM essentials (tables, task lists, strikethrough) plus smart punctuation,
    // footnotes, definition lists, emoji and autolinks. No syntax *highlighting* pipeline is used, so
    // code blocks are emitted as plain escaped <code class="language-x"> — no extra dependency.
    // Raw HTML in the markdown is escaped as text, so nothing in it runs when the page is opened.
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .DisableHtml()
        .Build();

    private static readonly Regex ImgTag = new(
        @"<img\b[^>]*?\bsrc\s*=\s*(?<q>[""'])(?<src>.*?)\k<q>[^>]*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    private static readonly Regex SrcAttr = new(
        @"\bsrc\s*=\s*(?<q>[""'])(?<src>.*?)\k<q>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    // First ATX H1 in the raw markdown ("# Title", ignoring setext "Title\n===" and 4-space-indent code).
    private static readonly Regex FirstH1 = new(
        @"^\s{0,3}#\s+(?<title>.+?)\s*#*\s*$",
        RegexOptions.Multiline | RegexOptions.Compiled);

    // A fenced code block, to its closing fence or the end of the text; a "# " line inside it is code.
    private static readonly Regex FencedCode = new(
        @"^[ ]{0,3}(?<fence>`{3,}|~{3,}).*?(^[ ]{0,3}\k<fence>|\z)",
        RegexOptions.Multiline | RegexOptions.Singleline | RegexOptions.Compiled);

    private static readonly Dictionary<string, string> MimeByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".webp"] = "image/webp",
        [".svg"] = "image/svg+xml",
        [".bmp"] = "image/bmp",
        [".ico"] = "image/x-icon",
        [".avif"] = "image/avif",
        [".tif"] = "image/tiff",
        [".tiff"] = "image/tiff",
    };

    // No external CSS: a self-contained document is easier to mail, archive and open offline.
    private const string DefaultCss = """
        :root { color-scheme: light dark; --bg: #ffffff; --fg: #1f2328; --muted: #656d76; --border: #d0d7de; --code-bg: #f6f8fa; --link: #0969da; --quote: #57606a; }
        @media (prefers-color-scheme: dark) { :root { --bg: #0d1117; --fg: #e6edf3; --muted: #8d96a0; --border: #30363d; --code-bg: #161b22; --link: #4493f8; --quote: #8d96a0; } }
        html { background: var(--bg); }
        body { margin: 0; background: var(--bg); color: var(--fg); font: 16px/1.6 -apple-system, "Segoe UI", Roboto, Helvetica, Arial, sans-serif; }
        .markdown-body { max-width: 900px; margin: 0 auto; padding: 32px 24px 64px; word-wrap: break-word; }
        h1, h2, h3, h4, h5, h6 { margin: 1.5em 0 0.6em; line-height: 1.25; font-weight: 600; }
        h1 { font-size: 2em; padding-bottom: .3em; border-bottom: 1px solid var(--border); }
        h2 { font-size: 1.5em; padding-bottom: .3em; border-bottom: 1px solid var(--border); }
        h3 { font-size: 1.25em; } h4 { font-size: 1em; } h5, h6 { font-size: .9em; color: var(--muted); }
        p, ul, ol, dl, table, pre, blockquote { margin: 0 0 1em; }
        a { color: var(--link); text-decoration: none; } a:hover { text-decoration: underline; }
        img { max-width: 100%; height: auto; box-sizing: border-box; }
        code, pre, kbd { font-family: ui-monospace, SFMono-Regular, "Cascadia Mono", Consolas, "Liberation Mono", Menlo, monospace; font-size: .9em; }
        code { background: var(--code-bg); padding: .15em .35em; border-radius: 6px; }
        pre { background: var(--code-bg); padding: 16px; border-radius: 6px; overflow: auto; line-height: 1.45; }
        pre code { background: none; padding: 0; font-size: inherit; }
        blockquote { margin-left: 0; padding: 0 1em; color: var(--quote); border-left: .25em solid var(--border); }
        table { border-collapse: collapse; border-spacing: 0; display: block; max-width: 100%; overflow: auto; }
        th, td { padding: 6px 13px; border: 1px solid var(--border); } th { font-weight: 600; }
        tr:nth-child(2n) { background: var(--code-bg); }
        hr { height: .25em; padding: 0; margin: 24px 0; background: var(--border); border: 0; }
        ul.contains-task-list { list-style: none; padding-left: 1.2em; } .task-list-item input { margin: 0 .4em .2em -1.4em; vertical-align: middle; }
        .footnotes { font-size: .9em; color: var(--muted); border-top: 1px solid var(--border); margin-top: 2em; }
        @media print { .markdown-body { max-width: none; padding: 0; } a { color: inherit; } pre { white-space: pre-wrap; } }
        """;

    /// <summary>Read a markdown file, render it and write the HTML to <paramref name="outputHtmlPath"/>.</summary>
    public static async Task<MarkdownHtmlExportResult> ConvertFileAsync(
        string markdownPath,
        string outputHtmlPath,
        MarkdownHtmlExportOptions? options = null,
        HttpClient? http = null,
        CancellationToken ct = default)
    {
        var markdown = await File.ReadAllTextAsync(markdownPath, ct);
        var result = await ConvertAsync(markdown, Path.GetDirectoryName(Path.GetFullPath(markdownPath))!,
            Path.GetFileNameWithoutExtension(markdownPath), options, http, ct);

        var directory = Path.GetDirectoryName(Path.GetFullPath(outputHtmlPath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        await File.WriteAllTextAsync(outputHtmlPath, result.Html, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), ct);
        return result;
    }

    /// <param name="baseDirectory">Directory that relative image paths are resolved against.</param>
    /// <param name="fallbackTitle">Used when the markdown has no H1.</param>
    public static async Task<MarkdownHtmlExportResult> ConvertAsync(
        string markdown,
        string baseDirectory,
        string fallbackTitle,
        MarkdownHtmlExportOptions? options = null,
        HttpClient? http = null,
        CancellationToken ct = default)
    {
        options ??= new MarkdownHtmlExportOptions();

        var body = RenderBody(markdown);
        var embedded = new List<string>();
        var warnings = new List<string>();

        var (normalized, _) = await EmbedImagesAsync(body, baseDirectory, options, http, embedded, warnings, ct);

        var title = options.Title ?? ExtractTitle(markdown) ?? fallbackTitle;
        var html = WrapDocument(normalized, title, options.IncludeDefaultStyles);

        return new MarkdownHtmlExportResult(html, embedded, warnings);
    }

    /// <summary>The converted markup without the surrounding page shell or image handling.</summary>
    public static string RenderBody(string markdown) =>
        Markdown.ToHtml(markdown ?? string.Empty, Pipeline);

    /// <summary>The first H1's text, or null.</summary>
    public static string? ExtractTitle(string markdown)
    {
        var match = FirstH1.Match(FencedCode.Replace(markdown ?? string.Empty, string.Empty));
        if (!match.Success)
        {
            return null;
        }
        // Drop inline markup so "# **Q3** *plan*: [north](#n)" titles as "Q3 plan: north".
        var text = Regex.Replace(match.Groups["title"].Value, @"[*_`]", string.Empty);
        text = Regex.Replace(text, @"\[(?<text>[^\]]*)\]\([^)]*\)", "${text}");
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    private static async Task<(string Body, int Embedded)> EmbedImagesAsync(
        string body,
        string baseDirectory,
        MarkdownHtmlExportOptions options,
        HttpClient? http,
        List<string> embedded,
        List<string> warnings,
        CancellationToken ct)
    {
        if (!options.EmbedLocalImages && !options.EmbedRemoteImages)
        {
            return (body, 0);
        }

        // Resolve each distinct source once and reuse it; conversations often repeat a figure.
        var cache = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (Match match in ImgTag.Matches(body))
        {
            var src = match.Groups["src"].Value;
            if (cache.ContainsKey(src))
            {
                continue;
            }
            cache[src] = await ResolveDataUriAsync(src, baseDirectory, options, http, warnings, ct);
            if (cache[src] is not null)
            {
                embedded.Add(src);
            }
        }

        if (embedded.Count == 0)
        {
            return (body, 0);
        }

        // Only the resolved sources are replaced; every other <img> is left byte-for-byte as markdig
        // wrote it, so anything that failed to embed still resolves on-disk/over the network.
        var rewritten = ImgTag.Replace(body, match =>
        {
            var src = match.Groups["src"].Value;
            var dataUri = cache.TryGetValue(src, out var known) ? known : null;
            if (dataUri is null)
            {
                return match.Value;
            }
            return SrcAttr.Replace(match.Value, sm => $"src={sm.Groups["q"].Value}{dataUri}{sm.Groups["q"].Value}", 1);
        });
        return (rewritten, embedded.Count);
    }

    private static async Task<string?> ResolveDataUriAsync(
        string rawSrc,
        string baseDirectory,
        MarkdownHtmlExportOptions options,
        HttpClient? http,
        List<string> warnings,
        CancellationToken ct)
    {
        // markdig HTML-encodes attribute values, so "&amp;" inside a query string must be decoded first.
        var src = WebUtility.HtmlDecode(rawSrc).Trim();
        if (src.Length == 0 || src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            return null;   // already inline
        }

        if (src.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            src.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return options.EmbedRemoteImages ? await FetchRemoteAsync(src, options, http, warnings, ct) : null;
        }

        if (!options.EmbedLocalImages)
        {
            return null;
        }

        string path;
        if (src.StartsWith("file://", StringComparison.OrdinalIgnoreCase) &&
            Uri.TryCreate(src, UriKind.Absolute, out var fileUri))
        {
            path = fileUri.LocalPath;
        }
        else
        {
            // Drop any "?query" or "#fragment" the generator may have attached before touching the filesystem.
            var relative = Uri.UnescapeDataString(src.Split(['?', '#'], 2)[0]);
            path = Path.IsPathRooted(relative) ? relative : Path.Combine(baseDirectory ?? Directory.GetCurrentDirectory(), relative);
        }

        if (!File.Exists(path))
        {
            warnings.Add($"Image not found, left as a link: {src}");
            return null;
        }

        var info = new FileInfo(path);
        if (info.Length > options.MaxImageBytes)
        {
            warnings.Add($"Image too large to inline ({info.Length / 1024 / 1024} MB > {options.MaxImageBytes / 1024 / 1024} MB), left as a link: {src}");
            return null;
        }

        var bytes = await File.ReadAllBytesAsync(path, ct);
        var mime = MimeFor(Path.GetExtension(path), bytes);
        if (mime is null)
        {
            warnings.Add($"Not a recognised image type, left as a link: {src}");
            return null;
        }
        return ToDataUri(mime, bytes);
    }

    private static async Task<string?> FetchRemoteAsync(
        string url,
        MarkdownHtmlExportOptions options,
        HttpClient? http,
        List<string> warnings,
        CancellationToken ct)
    {
        var ownClient = http is null;
        http ??= new HttpClient();
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(options.RemoteImageTimeout);

            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                warnings.Add($"Remote image returned HTTP {(int)response.StatusCode}, left as a link: {url}");
                return null;
            }

            if (response.Content.Headers.ContentLength is { } declared && declared > options.MaxImageBytes)
            {
                warnings.Add($"Remote image too large to inline ({declared / 1024 / 1024} MB), left as a link: {url}");
                return null;
            }

            var bytes = await response.Content.ReadAsByteArrayAsync(cts.Token);
            if (bytes.Length > options.MaxImageBytes)
            {
                warnings.Add($"Remote image too large to inline ({bytes.Length / 1024 / 1024} MB), left as a link: {url}");
                return null;
            }

            // A server answering a query with HTML (404 page, login wall) must not be embedded as an image.
            var declaredType = response.Content.Headers.ContentType?.MediaType;
            var mime = declaredType is not null && declaredType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                ? declaredType
                : MimeFor(Path.GetExtension(new Uri(url).AbsolutePath), bytes);
            if (mime is null)
            {
                warnings.Add($"Remote resource is not an image, left as a link: {url}");
                return null;
            }
            return ToDataUri(mime, bytes);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            warnings.Add($"Remote image timed out after {options.RemoteImageTimeout.TotalSeconds:0}s, left as a link: {url}");
            return null;
        }
        catch (HttpRequestException ex)
        {
            warnings.Add($"Remote image failed ({ex.Message}), left as a link: {url}");
            return null;
        }
        finally
        {
            if (ownClient)
            {
                http.Dispose();
            }
        }
    }

    /// <summary>MIME for an image, by extension when known, else by content signature, else null (not an image).</summary>
    public static string? MimeFor(string? extension, ReadOnlySpan<byte> bytes)
    {
        if (extension is not null && MimeByExtension.TryGetValue(extension, out var fromExtension))
        {
            return fromExtension;
        }

        if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 'P' && bytes[2] == 'N' && bytes[3] == 'G')
        {
            return "image/png";
        }
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
        {
            return "image/jpeg";
        }
        if (bytes.Length >= 6 && bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == '8')
        {
            return "image/gif";
        }
        if (bytes.Length >= 12 && bytes[0] == 'R' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == 'F' &&
            bytes[8] == 'W' && bytes[9] == 'E' && bytes[10] == 'B' && bytes[11] == 'P')
        {
            return "image/webp";
        }
        if (bytes.Length >= 5)
        {
            var head = Encoding.ASCII.GetString(bytes[..Math.Min(bytes.Length, 256)]).TrimStart();
            if (head.StartsWith("<svg", StringComparison.OrdinalIgnoreCase) ||
                (head.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) && head.Contains("<svg", StringComparison.OrdinalIgnoreCase)))
            {
                return "image/svg+xml";
            }
        }
        return null;
    }

    public static string ToDataUri(string mime, byte[] bytes) =>
        "data:" + mime + ";base64," + Convert.ToBase64String(bytes);

    private static string WrapDocument(string body, string title, bool includeStyles)
    {
        var builder = new StringBuilder(body.Length + 4096);
        builder.Append("<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n");
        builder.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        builder.Append("<title>").Append(WebUtility.HtmlEncode(title)).Append("</title>\n");
        builder.Append("<meta name=\"generator\" content=\"LlmHelper MarkdownHtmlExporter (Markdig)\">\n");
        if (includeStyles)
        {
            builder.Append("<style>\n").Append(DefaultCss).Append("\n</style>\n");
        }
        builder.Append("</head>\n<body>\n<main class=\"markdown-body\">\n");
        builder.Append(body);
        builder.Append("\n</main>\n</body>\n</html>\n");
        return builder.ToString();
    }
}
