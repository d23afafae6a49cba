/*
 * Checks core helpers that need no network: counting tokens through two entry points, turning an
 * Ollama endpoint's model list into chat models, converting Markdown into a standalone HTML page
 * with images inlined, and choosing an image MIME type from an extension or from file bytes. The
 * Markdown tests write real files into a fresh temporary directory, so nothing from an earlier run
 * can affect the result.
 */
using LlmHelper.Core;
using LlmHelper.Core.ProviderLlmService;
using TokenCounter = LlmHelper.Core.ProviderLlmService.LlmHelper;

namespace LlmHelper.Tests;

public class CoreTests
{
    /// <summary>
    /// The expected counts below depend on this exact text, so editing it changes both 8 and 9.
    /// </summary>
    private const string Prompt = "Explain context windows in large language models.";

    [Fact]
    public async Task CountTokens_UsesTheModelsTokenizer_AndFallsBackToCl100k()
    {
        Assert.Equal(8, await TokenCounter.CountTokensAsync(new LlmModel { ProviderModelId = "gpt-4o" }, Prompt));
        // The same text gives 9 here and 8 for gpt-4o, so the Ollama model is counted with a
        // different encoding. The service gets a null client factory, so counting must not touch
        // HTTP.
        Assert.Equal(9, await new OllamaLlmService(null!).CountTokensAsync(new LlmModel { ProviderModelId = "llama3.2" }, Prompt));
    }

    [Fact]
    public void ToLlmModels_MakesOneLocalChatModelPerDiscoveredName()
    {
        // Blank lines and surrounding spaces in ModelsCsv are dropped, and the trailing slash of
        // BaseUrl is trimmed, as the assertions below show.
        var endpoint = new LocalLlmEndpoint { Name = "Desk", BaseUrl = "http://box:11434/", ModelsCsv = "qwen3\n\n llama3.2 \n" };

        var models = OllamaModelDiscovery.ToLlmModels(endpoint).ToList();

        Assert.Equal(["qwen3", "llama3.2"], models.Select(m => m.ProviderModelId));
        // Id joins the provider name, the trimmed base URL and the model name with double colons.
        Assert.Equal("ollama::http://box:11434::llama3.2", models[1].Id);
        Assert.All(models, m => Assert.True(m.Provider == LlmProvider.Ollama && m.BaseUrl == "http://box:11434" && m.Tags.Contains("local")));
        // An endpoint whose ModelsCsv was never set yields no models instead of throwing.
        Assert.Empty(OllamaModelDiscovery.ToLlmModels(new LocalLlmEndpoint { Name = "New", BaseUrl = "http://x" }));
    }

    [Fact]
    public async Task ConvertFileAsync_InlinesLocalImages_WarnsForMissingOnes_AndWritesThePage()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0];
        await File.WriteAllBytesAsync(Path.Combine(dir, "chart"), png); // no extension: typed by its signature
        // The Markdown covers several cases: raw HTML that must come out escaped, a heading whose
        // plain text becomes the title, the same image referenced twice, one missing image, and a
        // table.
        await File.WriteAllTextAsync(Path.Combine(dir, "notes.md"),
            "Intro <b>raw</b>\n\n# The **Q3** [plan](#p)\n\n![c](chart) ![c again](chart) ![gone](missing.png)\n\n| a | b |\n|---|---|\n| 1 | 2 |\n");

        // The out directory does not exist yet, so the exporter has to create it before writing.
        var output = Path.Combine(dir, "out", "notes.html");
        var result = await MarkdownHtmlExporter.ConvertFileAsync(Path.Combine(dir, "notes.md"), output);

        var html = await File.ReadAllTextAsync(output);
        Assert.Equal(result.Html, html);
        Assert.Contains("<title>The Q3 plan</title>", html);
        Assert.Contains("<table>", html);
        Assert.Contains("Intro &lt;b&gt;raw&lt;/b&gt;", html);
        Assert.Contains("<style>", html);
        // Splitting on the full data URI counts its occurrences. Both references to chart are
        // inlined, which gives three pieces and so 2.
        Assert.Equal(2, html.Split("src=\"data:image/png;base64," + Convert.ToBase64String(png)).Length - 1);
        Assert.Contains("src=\"missing.png\"", html);
        // Embedded lists the source once even though it is referenced twice.
        Assert.Equal(["chart"], result.Embedded);
        Assert.Equal(["Image not found, left as a link: missing.png"], result.Warnings);
    }

    [Fact]
    public async Task ConvertAsync_FallsBackToTheGivenTitle_AndLeavesImagesWhenEmbeddingIsOff()
    {
        var options = new MarkdownHtmlExportOptions { EmbedLocalImages = false, EmbedRemoteImages = false, IncludeDefaultStyles = false };

        // The body starts with a setext heading, yet the title comes out as the passed "answers",
        // so that heading form is not read as a title.
        var result = await MarkdownHtmlExporter.ConvertAsync("Title\n===\n\n![x](missing.png)", ".", "answers", options);

        Assert.Contains("<title>answers</title>", result.Html);
        Assert.DoesNotContain("<style>", result.Html);
        // With embedding off, the missing image produces no warning.
        Assert.Empty(result.Warnings);
        Assert.Null(MarkdownHtmlExporter.ExtractTitle("    # code, not a heading"));
    }

    [Fact]
    public void MimeFor_PrefersTheExtension_ThenTheSignature()
    {
        // The extension wins over the bytes, and its case does not matter.
        Assert.Equal("image/jpeg", MimeFor(".JPG", "GIF89a"));
        Assert.Equal("image/gif", MimeFor(null, "GIF89a"));
        // Leading spaces before an XML declaration still identify SVG, even when the extension is
        // .txt.
        Assert.Equal("image/svg+xml", MimeFor(".txt", "  <?xml version=\"1.0\"?><svg/>"));
        // HTML bytes with an .html extension give null, so such files are not treated as images.
        Assert.Null(MimeFor(".html", "<html></html>"));

        static string? MimeFor(string? extension, string content) => MarkdownHtmlExporter.MimeFor(extension, System.Text.Encoding.ASCII.GetBytes(content));
    }
}
