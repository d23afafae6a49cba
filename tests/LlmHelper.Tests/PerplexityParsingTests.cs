/*
 * Checks the static parts of the Perplexity service without HTTP: building the Agent API request
 * body from a model and options, mapping presets to base models, parsing an Agent reply into text,
 * usage and citations, and turning sources into a numbered Markdown list appended to the answer.
 * Expected JSON is compared as exact strings, so property order and the leaving out of unset
 * fields are part of what is checked.
 */
using System.Text.Json;
using LlmHelper.Core;
using LlmHelper.Core.ProviderLlmService;
using LlmHelper.Core.ProviderLlmService.Abstractions;

namespace LlmHelper.Tests;

public class PerplexityParsingTests
{
    [Fact]
    public void BuildAgentRequestJson_SendsHistoryPresetToolFiltersAndLanguage()
    {
        // ProviderModelId holds the preset name in any case, and it is sent lowercased.
        var model = new LlmModel { Provider = LlmProvider.Perplexity, ProviderModelId = "High", SearchContextSize = "low" };
        var options = new LlmRequestOptions
        {
            History = [new ChatTurn(ChatRole.User, "Q1"), new ChatTurn(ChatRole.Assistant, "A1")],
            SearchDomainFilter = ["arxiv.org"],
            SearchRecencyFilter = " Week ",
            SearchLanguageFilter = ["DE", "en"],
        };

        // With history, input becomes an array of message items that ends with the new question.
        // Without history, as in the next test, input is a plain string.
        Assert.Equal("""{"input":[{"type":"message","role":"user","content":"Q1"},{"type":"message","role":"assistant","content":"A1"},{"type":"message","role":"user","content":"Q2"}],"preset":"high","tools":""" +
                     """[{"type":"web_search","search_context_size":"low","filters":{"search_domain_filter":["arxiv.org"],"search_recency_filter":"week"}}],"language_preference":"de"}""",
            PerplexityLlmService.BuildAgentRequestJson(model, "Q2", options));
    }

    [Fact]
    public void BuildAgentRequestJson_WithoutSearch_RunsThePresetsBaseModelInOneStep()
    {
        var fast = new LlmModel { Provider = LlmProvider.Perplexity, ProviderModelId = "fast" };

        Assert.Equal("""{"input":"Q","preset":"fast"}""", PerplexityLlmService.BuildAgentRequestJson(fast, "Q", null));
        // DisableSearch drops both the preset and the tools: the preset's base model runs with
        // max_steps 1, and the domain filter is ignored.
        Assert.Equal("""{"input":"Q","model":"openai/gpt-5.6-luna","max_steps":1}""",
            PerplexityLlmService.BuildAgentRequestJson(fast, "Q", new LlmRequestOptions { DisableSearch = true, SearchDomainFilter = ["x.org"] }));
        // Preset lookup ignores case.
        Assert.Equal("openai/gpt-5.6-sol", PerplexityLlmService.PresetBaseModel("XHIGH"));
    }

    [Fact]
    public void ParseAgentResponse_JoinsMessageText_FootnotesResults_AndReadsUsage()
    {
        // Only output_text parts of message items are kept, so the reasoning text never reaches
        // Content.
        var payload = """
            {"status":"completed","model":"perplexity/high","output":[
              {"type":"search_results","results":[{"id":2,"title":"Two","url":"https://b"},{"title":"https://c","url":"https://c"}]},
              {"type":"message","content":[{"type":"output_text","text":"Part one."},{"type":"reasoning","text":"hidden"},{"type":"output_text","text":"Part two."}]}],
             "usage":{"input_tokens":12,"output_tokens":34,"input_tokens_details":{"cache_read_input_tokens":5},"cost":{"total_cost":0.0125}}}
            """;

        var result = PerplexityLlmService.ParseAgentResponse(payload);

        var nl = Environment.NewLine;
        // The result with id 2 keeps that number. The one without an id continues after the
        // highest, giving 3, and because its title equals its URL it is printed as a bare URL.
        Assert.Equal($"Part one.{nl}Part two.{nl}{nl}---{nl}**Sources:**{nl}2. [Two](https://b){nl}3. https://c{nl}", result.Content);
        Assert.Equal((12, 34, 5, 0.0125m, "perplexity/high"), (result.InputTokens, result.OutputTokens, result.CacheReadInputTokens, result.CostUsd, result.ResponseModel));
        // CitationsJson holds the raw results array, here two entries.
        Assert.Equal(2, JsonDocument.Parse(result.CitationsJson!).RootElement.GetArrayLength());
    }

    [Theory]
    [InlineData("""{"status":"failed","error":{"message":"quota exceeded"}}""", "Perplexity Agent API returned status 'failed': quota exceeded")]
    [InlineData("""{"status":"cancelled"}""", "Perplexity Agent API returned status 'cancelled' with no error detail.")]
    public void ParseAgentResponse_ThrowsOnAnErrorOrFailedStatus(string payload, string message)
    {
        // A failed status reports the error message, and a status without an error object gets a
        // fixed text.
        Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => PerplexityLlmService.ParseAgentResponse(payload)).Message);
    }

    [Fact]
    public void AppendSourcesAsFootnotes_KeepsIds_NumbersTheRestAfterTheHighest_AndSkipsTakenNumbers()
    {
        var nl = Environment.NewLine;
        // The second entry with id 3 is dropped, and the entry without an id takes 4, the number
        // after the highest id. An empty title is printed as a bare URL.
        var content = PerplexityLlmService.AppendSourcesAsFootnotes("Answer", [(3, "C", "https://c"), (null, "", "https://d"), (1, "A", "https://a"), (3, "C again", "https://c2")]);

        // Entries are listed in number order, not input order.
        Assert.Equal($"Answer{nl}{nl}---{nl}**Sources:**{nl}1. [A](https://a){nl}3. [C](https://c){nl}4. https://d{nl}", content);
        // With no sources the content is returned unchanged, with no separator.
        Assert.Equal("Answer", PerplexityLlmService.AppendSourcesAsFootnotes("Answer", []));
    }

    [Fact]
    public void AppendCitationsAsFootnotes_NumbersCitationsInOrder()
    {
        var nl = Environment.NewLine;
        using var citations = JsonDocument.Parse("""["https://a","https://b"]""");

        // Citations are numbered from 1 in array order, and an empty array leaves the text alone.
        Assert.Equal($"A{nl}{nl}---{nl}**Sources:**{nl}1. https://a{nl}2. https://b{nl}", PerplexityLlmService.AppendCitationsAsFootnotes("A", citations.RootElement));
        Assert.Equal("A", PerplexityLlmService.AppendCitationsAsFootnotes("A", JsonDocument.Parse("[]").RootElement));
    }
}
