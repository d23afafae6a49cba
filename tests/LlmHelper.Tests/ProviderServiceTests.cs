/*
 * Runs each provider service against FakeServer to pin down the exact requests it sends and how it
 * reads replies. This covers OpenAI chat completions with history and attachments, the flex-tier
 * retry and Deep Research background jobs; the Perplexity chat, Agent and Search endpoints; and
 * Ollama chat and model discovery. Each test builds the service from server.Factory() and a Keys
 * instance and sends a prompt. It then checks the result fields, the URI and body of the last
 * request, and the errors raised for a wrong provider, a missing key and a non-success status.
 */
using System.Net;
using System.Text.Json;
using LlmHelper.Core;
using LlmHelper.Core.ProviderLlmService;
using LlmHelper.Core.ProviderLlmService.Abstractions;
using static LlmHelper.Tests.FakeServer;

namespace LlmHelper.Tests;

public class ProviderServiceTests
{
    /// <summary>
    /// The two models belong to different providers, so each service can be shown to refuse the
    /// other's model.
    /// </summary>
    private static readonly LlmModel Gpt = new() { Provider = LlmProvider.OpenAi, ProviderModelId = "gpt-4.1" };
    private static readonly LlmModel Sonar = new() { Provider = LlmProvider.Perplexity, ProviderModelId = "sonar" };

    /// <summary>
    /// A canned chat-completions reply shared by the OpenAI tests; its usage becomes PromptTokens
    /// 11 and CompletionTokens 3.
    /// </summary>
    private const string Completion = """{"choices":[{"message":{"role":"assistant","content":"Answer"}}],"usage":{"prompt_tokens":11,"completion_tokens":3}}""";

    /// <summary>
    /// GetRawText returns the body text as it was sent, so assertions catch any change in property
    /// order or spacing.
    /// </summary>
    private static string Raw(JsonElement element) => element.GetRawText();

    [Fact]
    public async Task OpenAi_SendsHistoryAndAttachments_ThroughChatCompletions()
    {
        var server = new FakeServer((_, _) => Json(Completion));
        var options = new LlmRequestOptions
        {
            History = [new ChatTurn(ChatRole.User, "Q1"), new ChatTurn(ChatRole.Assistant, "A1")],
            Attachments = [new LlmAttachment([1, 2], "application/pdf", "a.pdf"), new LlmAttachment([3], "image/png")],
        };

        var result = await new OpenAiLlmService(server.Factory(), new Keys("sk-1")).SendAsync(Gpt, "Q2", options);

        Assert.Equal(("Answer", 11, 3), (result.Content, result.PromptTokens, result.CompletionTokens));
        Assert.Equal("https://api.openai.com/v1/chat/completions", server.Last.RequestUri!.ToString());
        Assert.Equal("Bearer sk-1", server.Last.Headers.Authorization!.ToString());
        // History comes first as plain-text messages. The new question becomes a content array
        // holding a text part, a file part for the PDF and an image_url part for the image, each
        // carried as a base64 data URI; the bytes 1 and 2 encode as AQI=.
        Assert.Equal("""{"model":"gpt-4.1","messages":[{"role":"user","content":"Q1"},{"role":"assistant","content":"A1"},{"role":"user","content":[{"type":"text","text":"Q2"},""" +
                     """{"type":"file","file":{"filename":"a.pdf","file_data":"data:application/pdf;base64,AQI="}},{"type":"image_url","image_url":{"url":"data:image/png;base64,Aw=="}}]}]}""",
            Raw(server.LastBody));
    }

    [Fact]
    public async Task OpenAi_Flex429_FallsBackToAuto_WhenAsked()
    {
        // The reply depends on the tier that was sent: flex gets 429 and anything else succeeds,
        // so a successful answer proves a second request was made with auto.
        var server = new FakeServer((_, body) => body.GetProperty("service_tier").GetString() == "flex"
            ? Json("""{"error":"busy"}""", HttpStatusCode.TooManyRequests) : Json(Completion));

        var result = await new OpenAiLlmService(server.Factory(), new Keys("sk-1"))
            .SendAsync(Gpt, "Q", new LlmRequestOptions { ServiceTier = ServiceTier.Flex, FallbackToAutoOnFlex429 = true });

        Assert.Equal("Answer", result.Content);
        Assert.Equal(["flex", "auto"], server.Seen.Select(s => s.Body.GetProperty("service_tier").GetString()));
    }

    [Fact]
    public async Task OpenAi_RefusesOtherModels_AMissingKey_AndAFailedStatus()
    {
        var server = new FakeServer((_, _) => Json("""{"error":"bad model"}""", HttpStatusCode.BadRequest));
        var history = new LlmRequestOptions { History = [new ChatTurn(ChatRole.User, "Q1")] };

        // Each failure has its own exception type: a wrong provider gives ArgumentException, a
        // missing key gives InvalidOperationException, and an error status gives
        // HttpRequestException whose message holds the status and the raw body.
        await Assert.ThrowsAsync<ArgumentException>(() => new OpenAiLlmService(server.Factory(), new Keys("sk-1")).SendAsync(Sonar, "Q"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new OpenAiLlmService(server.Factory(), new Keys(null)).SendAsync(Gpt, "Q"));
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => new OpenAiLlmService(server.Factory(), new Keys("sk-1")).SendAsync(Gpt, "Q", history));
        Assert.Equal("""OpenAI error 400: {"error":"bad model"}""", error.Message);
    }

    [Fact]
    public async Task OpenAi_DeepResearch_StartsABackgroundJob_ThatPollsToItsAnswer()
    {
        var polls = 0;
        // A POST starts the job. Every GET is a poll: the first answers in_progress and later ones
        // answer completed.
        var server = new FakeServer((request, _) => request.Method == HttpMethod.Post
            ? Json("""{"id":"resp_1","status":"queued","background":true,"model":"o3-deep-research","created_at":1}""")
            : ++polls == 1
                ? Json("""{"id":"resp_1","status":"in_progress","model":"o3-deep-research","output":[]}""")
                : Json("""{"id":"resp_1","status":"completed","model":"o3-deep-research","usage":{"input_tokens":40,"output_tokens":9},"output":[""" +
                       """{"type":"web_search_call","id":"ws"},{"type":"message","content":[{"type":"output_text","text":"draft"}]},""" +
                       """{"type":"message","content":[{"type":"output_text","text":"Final"},{"type":"output_text","text":"report"}]}]}"""));
        var service = new OpenAiLlmService(server.Factory(), new Keys("sk-1"));
        // The request for this model goes to the Responses API as a background job, and
        // MaxOutputTokens is copied into max_output_tokens.
        var model = new LlmModel { Provider = LlmProvider.OpenAi, ProviderModelId = "o3-deep-research", Tags = ["Deep-Research"], MaxOutputTokens = 900 };

        var job = await service.SendAsync(model, "Survey it");
        // The send returns at once with the job id and the queued status, and no content.
        Assert.Equal((true, "resp_1", "queued"), (job.IsBackgroundJob, job.BackgroundJobId, job.BackgroundJobStatus));
        Assert.Equal("https://api.openai.com/v1/responses", server.Last.RequestUri!.ToString());
        Assert.Equal((true, 900, "auto"), (server.LastBody.GetProperty("background").GetBoolean(), server.LastBody.GetProperty("max_output_tokens").GetInt32(),
            server.LastBody.GetProperty("tool_choice").GetString()));

        var running = await service.GetBackgroundResponseAsync("resp_1");
        // A poll that is still running reports a background job with null content, at the job's
        // own URI.
        Assert.Equal((true, "in_progress", null), (running.IsBackgroundJob, running.BackgroundJobStatus, running.Content));
        Assert.Equal("https://api.openai.com/v1/responses/resp_1", server.Last.RequestUri!.ToString());

        var done = await service.GetBackgroundResponseAsync("resp_1");
        // On completion only the last message item is used, with its output_text parts joined by
        // newlines. The earlier draft and the web search call are dropped, and the input and
        // output token counts fill PromptTokens and CompletionTokens.
        Assert.Equal((false, "Final" + Environment.NewLine + "report", 40, 9), (done.IsBackgroundJob, done.Content, done.PromptTokens, done.CompletionTokens));
    }

    [Fact]
    public async Task Perplexity_ChatModel_FootnotesCitations()
    {
        var server = new FakeServer((_, _) => Json("""{"choices":[{"message":{"content":"Sky is blue [1]."}}],"usage":{"prompt_tokens":5,"completion_tokens":6},"citations":["https://a"]}"""));

        // History is sent as prior messages, and SearchMode and DisableSearch are copied into the
        // body after the messages.
        var result = await new PerplexityLlmService(server.Factory(), new Keys("pplx")).SendAsync(Sonar, "Why?", new LlmRequestOptions { SearchMode = "academic", DisableSearch = true, History = [new ChatTurn(ChatRole.User, "Q1"), new ChatTurn(ChatRole.Assistant, "A1")] });

        var nl = Environment.NewLine;
        // The reply's citations are appended as numbered footnotes and also kept raw in
        // CitationsJson.
        Assert.Equal($"Sky is blue [1].{nl}{nl}---{nl}**Sources:**{nl}1. https://a{nl}", result.Content);
        Assert.Equal(("""["https://a"]""", 5, 6), (result.CitationsJson, result.PromptTokens, result.CompletionTokens));
        Assert.Equal("https://api.perplexity.ai/chat/completions", server.Last.RequestUri!.ToString());
        Assert.Equal("""{"model":"sonar","messages":[{"role":"user","content":"Q1"},{"role":"assistant","content":"A1"},{"role":"user","content":"Why?"}],"search_mode":"academic","disable_search":true}""", Raw(server.LastBody));
    }

    [Fact]
    public async Task Perplexity_AgentPreset_PostsToTheAgentApi_AndReadsCostAndResults()
    {
        var server = new FakeServer((_, _) => Json("""{"status":"completed","output":[{"type":"message","content":[{"type":"output_text","text":"Done"}]},""" +
                                                   """{"type":"search_results","results":[{"id":1,"title":"A","url":"https://a"}]}],"usage":{"input_tokens":7,"output_tokens":2,"cost":{"total_cost":0.5}}}"""));
        // A preset name as the model id routes the request to the Agent API instead of chat
        // completions.
        var model = new LlmModel { Provider = LlmProvider.Perplexity, ProviderModelId = "medium" };

        var result = await new PerplexityLlmService(server.Factory(), new Keys("pplx")).SendAsync(model, "Q");

        Assert.Equal("https://api.perplexity.ai/v1/agent", server.Last.RequestUri!.ToString());
        Assert.Equal("""{"input":"Q","preset":"medium"}""", Raw(server.LastBody));
        Assert.StartsWith("Done", result.Content);
        Assert.EndsWith("1. [A](https://a)" + Environment.NewLine, result.Content);
        // total_cost becomes ReportedCostUsd, and the search results array becomes CitationsJson
        // unchanged.
        Assert.Equal((7, 2, 0.5m, """[{"id":1,"title":"A","url":"https://a"}]"""), (result.PromptTokens, result.CompletionTokens, result.ReportedCostUsd, result.CitationsJson));
    }

    [Fact]
    public async Task Perplexity_Search_ListsResults_AndClampsMaxResults()
    {
        const string results = """{"results":[{"title":"T1","url":"https://1","snippet":"S1","date":"2026-01-02"},{"url":"https://2"}]}""";
        var server = new FakeServer((_, _) => Json(results));
        // The model id search routes the request to the Search API.
        var search = new LlmModel { Provider = LlmProvider.Perplexity, ProviderModelId = "search" };

        var result = await new PerplexityLlmService(server.Factory(), new Keys("pplx"))
            .SendAsync(search, "tides", new LlmRequestOptions { SearchMaxResults = 99, SearchCountry = " us " });

        Assert.Equal("https://api.perplexity.ai/search", server.Last.RequestUri!.ToString());
        // A SearchMaxResults of 99 is clamped to 20, and the country is trimmed and uppercased.
        Assert.Equal("""{"query":"tides","max_results":20,"country":"US"}""", Raw(server.LastBody));
        var nl = Environment.NewLine;
        // A missing title becomes Untitled. Date and snippet are indented under their result, and
        // the list ends without a trailing newline.
        Assert.Equal($"## Search Results{nl}{nl}**1.** [T1](https://1){nl}   *2026-01-02*{nl}   S1{nl}{nl}**2.** [Untitled](https://2)", result.Content);
        // The whole response body is kept as CitationsJson.
        Assert.Equal(results, result.CitationsJson);
    }

    [Fact]
    public async Task Perplexity_RefusesOtherModels_AMissingKey_AndAFailedStatus()
    {
        var server = new FakeServer((_, _) => Json("""{"error":"bad"}""", HttpStatusCode.BadRequest));

        await Assert.ThrowsAsync<ArgumentException>(() => new PerplexityLlmService(server.Factory(), new Keys("pplx")).SendAsync(Gpt, "Q"));
        // An empty key counts as missing, just like null.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new PerplexityLlmService(server.Factory(), new Keys("")).SendAsync(Sonar, "Q"));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new PerplexityLlmService(server.Factory(), new Keys("pplx")).SendAsync(Sonar, "Q"));
        Assert.StartsWith("Perplexity API error 400 (chat/completions)", error.Message);
        // At most one request reached the server, so the wrong-provider and missing-key cases are
        // rejected before anything is sent.
        Assert.Empty(server.Seen.Skip(1));
    }

    [Fact]
    public async Task Ollama_PostsHistoryAndImages_ToTheModelsEndpoint()
    {
        var server = new FakeServer((_, _) => Json("""{"message":{"role":"assistant","content":"{\"ok\":true}"},"prompt_eval_count":21,"eval_count":4}"""));
        // The model comes from discovery, so its base URL already has the trailing slash removed,
        // and the request URI below is built from it.
        var model = OllamaModelDiscovery.ToLlmModels(new LocalLlmEndpoint { Name = "Desk", BaseUrl = "http://box:11434/", ModelsCsv = "llava" }).Single();
        var options = new LlmRequestOptions { History = [new ChatTurn(ChatRole.Assistant, "Hi")], Attachments = [new LlmAttachment([9], "image/jpeg")] };

        var result = await new OllamaLlmService(server.Factory()).SendAsync(model, "What is this?", options);

        // ModelId echoes the model name, and prompt_eval_count and eval_count fill the two token
        // counts.
        Assert.Equal(("{\"ok\":true}", 21, 4, "llava"), (result.Content, result.PromptTokens, result.CompletionTokens, result.ModelId));
        Assert.Equal("http://box:11434/api/chat", server.Last.RequestUri!.ToString());
        // Images go into an images array as bare base64 on the user message, not as data URIs; the
        // byte 9 encodes as CQ==.
        Assert.Equal("""{"model":"llava","messages":[{"role":"assistant","content":"Hi"},{"role":"user","content":"What is this?","images":["CQ=="]}],"stream":false,"format":"json"}""", Raw(server.LastBody));
    }

    [Fact]
    public async Task Ollama_RefusesDocuments_AModelWithoutEndpoint_AndAFailedStatus()
    {
        var server = new FakeServer((_, _) => Json("""{"error":"model 'x' not found"}""", HttpStatusCode.NotFound));
        var service = new OllamaLlmService(server.Factory());
        var local = new LlmModel { Provider = LlmProvider.Ollama, ProviderModelId = "x", BaseUrl = "http://box:11434" };

        // A non-image attachment throws NotSupportedException.
        await Assert.ThrowsAsync<NotSupportedException>(() => service.SendAsync(local, "Q", new LlmRequestOptions { Attachments = [new LlmAttachment([1], "text/plain")] }));
        // A model without a BaseUrl throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SendAsync(new LlmModel { Provider = LlmProvider.Ollama, DisplayName = "x" }, "Q"));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.SendAsync(local, "Q"));
        // The error message names the status, the endpoint and the raw body.
        Assert.Equal("""Ollama error 404 from http://box:11434: {"error":"model 'x' not found"}""", error.Message);
        // Only the last call reached the server, so the first two failures happen before any
        // request is sent.
        Assert.Single(server.Seen);
    }

    [Fact]
    public async Task OllamaDiscovery_ListsModelsSorted_AndReadsCapabilities()
    {
        // Tag requests return the model list. Any other path answers with capabilities built from
        // the posted name, so the reply shows which model name was sent.
        var server = new FakeServer((request, body) => request.RequestUri!.AbsolutePath == "/api/tags"
            ? Json("""{"models":[{"name":"qwen3:8b"},{"name":""},{"name":"Llama3.2"}]}""")
            : Json($$"""{"capabilities":["completion","{{body.GetProperty("name").GetString()}}-vision"]}"""));
        var discovery = new OllamaModelDiscovery(server.Factory());

        // The empty name is dropped, the rest are sorted, and the trailing slash is handled when
        // building the URI.
        Assert.Equal(["Llama3.2", "qwen3:8b"], await discovery.ListModelsAsync("http://box:11434/"));
        Assert.Equal("http://box:11434/api/tags", server.Last.RequestUri!.ToString());
        var capabilities = await discovery.GetCapabilitiesAsync("http://box:11434", "llava");
        // The set compares case-insensitively: the reply holds llava-vision and still matches
        // LLAVA-VISION.
        Assert.True(capabilities.SetEquals(["completion", "LLAVA-VISION"]));
        Assert.Equal("http://box:11434/api/show", server.Last.RequestUri!.ToString());
    }
}
