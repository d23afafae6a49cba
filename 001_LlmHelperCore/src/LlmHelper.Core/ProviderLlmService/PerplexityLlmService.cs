/*
 * Sends a prompt to Perplexity over one of three HTTP routes and turns each reply into an
 * LlmResult with text, token counts and raw citation JSON. SendAsync gets the API key first and
 * then routes by model id. "search" goes to the search endpoint, an agent preset goes to the agent
 * endpoint, and any other id goes to chat completions. The agent and chat routes share
 * PostJsonWithRetryAsync, which retries transient failures within one overall timeout. The search
 * route makes a single call with a shorter default timeout. Source lists are added to the answer
 * text as a numbered Markdown block after a "---" rule.
 */
using LlmHelper.Core.ProviderLlmService.Abstractions;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace LlmHelper.Core.ProviderLlmService;

/// <summary>
/// Perplexity provider implementation using the Agent API for preset models, the
/// OpenAI-compatible chat completions endpoint for regular models, or the dedicated
/// Perplexity <c>/search</c> endpoint for the "search" model.
/// </summary>
public class PerplexityLlmService : IProviderLlmService
{
    /// <summary>
    /// Ten-minute budget for the agent and chat routes when the caller gives no TimeoutOverride;
    /// the search route defaults to 30 seconds instead. The budget covers the whole retry sequence,
    /// not each attempt.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(600);

    /// <summary>
    /// Agent API presets. Model ids matching one of these are sent to <c>POST /v1/agent</c>.
    /// </summary>
    public static readonly IReadOnlySet<string> AgentPresets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "fast", "low", "medium", "high", "xhigh"
    };

    /// <summary>
    /// Every request asks this factory for the named "Perplexity" client, so the relative paths
    /// used below resolve against that client's base address.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Queried once per SendAsync call, before any route is chosen or any request body is built.
    /// </summary>
    private readonly IApiKeyProvider _apiKeyProvider;

    public PerplexityLlmService(IHttpClientFactory httpClientFactory, IApiKeyProvider apiKeyProvider)
    {
        _httpClientFactory = httpClientFactory;
        _apiKeyProvider = apiKeyProvider;
    }

    public LlmProvider Provider => LlmProvider.Perplexity;

    /// <summary>
    /// Matching ignores case because AgentPresets uses an ordinal ignore-case comparer, so "High"
    /// matches "high". A null id returns false without reaching the set.
    /// </summary>
    public static bool IsAgentPreset(string providerModelId)
        => providerModelId is not null && AgentPresets.Contains(providerModelId);

    public async Task<LlmResult> SendAsync(
        LlmModel model,
        string prompt,
        LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Rejects other providers' models up front, so a misrouted model never reaches key lookup
        // or an HTTP request.
        if (model.Provider != LlmProvider.Perplexity)
        {
            throw new ArgumentException("PerplexityLlmService can only handle Perplexity models.", nameof(model));
        }

        // The key is resolved before routing, so a missing or blank key fails with the same
        // message on all three routes.
        var apiKey = await _apiKeyProvider.GetOrPromptForKeyAsync(LlmProvider.Perplexity, cancellationToken);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("Set PERPLEXITY_API_KEY in the API key dialog to use Perplexity models.");
        }

        // This test runs before the preset test, so "search" in any casing always takes the search
        // endpoint.
        if (string.Equals(model.ProviderModelId, "search", StringComparison.OrdinalIgnoreCase))
        {
            return await SendSearchAsync(prompt, apiKey, options, cancellationToken);
        }

        if (IsAgentPreset(model.ProviderModelId))
        {
            return await SendAgentAsync(model, prompt, apiKey, options, cancellationToken);
        }

        // Any other id, including unknown ones, is sent to chat completions as the model name, and
        // the API decides whether it exists.
        return await SendChatAsync(model, prompt, apiKey, options, cancellationToken);
    }

    // ---------------------------------------------------------------------
    // Agent API preset path (POST /v1/agent)
    // ---------------------------------------------------------------------

    private async Task<LlmResult> SendAgentAsync(
        LlmModel model,
        string prompt,
        string apiKey,
        LlmRequestOptions? options,
        CancellationToken ct)
    {
        // The same value sets the linked cancellation timer and each HttpClient's Timeout, so it
        // bounds the whole call including retry delays.
        var timeout = options?.TimeoutOverride ?? DefaultTimeout;
        var json = BuildAgentRequestJson(model, prompt, options);
        var response = await PostJsonWithRetryAsync("v1/agent", json, apiKey, timeout, ct);
        var parsed = ParseAgentResponse(response);

        // ModelId is the preset id the caller asked for, not the model slug echoed in the
        // response.
        return new LlmResult
        {
            Content = parsed.Content,
            PromptTokens = parsed.InputTokens,
            CompletionTokens = parsed.OutputTokens,
            ReportedCostUsd = parsed.CostUsd,
            Provider = LlmProvider.Perplexity,
            ModelId = model.ProviderModelId,
            CitationsJson = parsed.CitationsJson,
        };
    }

    /// <summary>
    /// Builds the JSON request body for the Agent API.
    /// </summary>
    public static string BuildAgentRequestJson(LlmModel model, string prompt, LlmRequestOptions? options)
    {
        // Lowercased once so the preset and the base-model choice match regardless of casing;
        // "XHigh" is sent as "xhigh".
        var preset = model.ProviderModelId.ToLowerInvariant();
        var body = new Dictionary<string, object>();

        // Conversation history is sent as a list of message inputs, followed by the new prompt.
        var history = options?.History;
        // With history, input becomes an array of typed message objects with the new prompt always
        // last. Two history turns therefore produce three items. Without history, input stays a
        // plain string.
        if (history is { Count: > 0 })
        {
            var input = new List<object>(history.Count + 1);
            foreach (var turn in history)
            {
                // Any role other than Assistant is sent as "user".
                input.Add(new
                {
                    type = "message",
                    role = turn.Role == ChatRole.Assistant ? "assistant" : "user",
                    content = turn.Content,
                });
            }

            input.Add(new { type = "message", role = "user", content = prompt });
            body["input"] = input;
        }
        else
        {
            body["input"] = prompt; // single raw input string
        }

        // "No search": run the preset's base model directly (no web_search tool, single step).
        if (options?.DisableSearch == true)
        {
            // On this branch SearchContextSize and all filters are dropped. The language
            // preference below still applies to both branches.
            body["model"] = PresetBaseModel(preset);
            body["max_steps"] = 1;
        }
        else
        {
            // A preset request relies on the preset's own search settings; the web_search tool is
            // added only to override them.
            body["preset"] = preset;

            var tool = new Dictionary<string, object> { ["type"] = "web_search" };
            if (!string.IsNullOrEmpty(model.SearchContextSize))
            {
                tool["search_context_size"] = model.SearchContextSize;
            }

            var filters = new Dictionary<string, object>();
            var domainFilter = options?.SearchDomainFilter;
            if (domainFilter is { Count: > 0 })
            {
                // The caller's domain list is serialized exactly as given.
                filters["search_domain_filter"] = domainFilter;
            }

            if (!string.IsNullOrWhiteSpace(options?.SearchRecencyFilter))
            {
                // Trimmed and lowercased, so " Week " becomes "week". The chat route sends this
                // value untouched.
                filters["search_recency_filter"] = options.SearchRecencyFilter.Trim().ToLowerInvariant();
            }

            if (filters.Count > 0)
            {
                tool["filters"] = filters;
            }

            // Only send the tool when it carries settings beyond its type.
            if (tool.Count > 1)
            {
                // Example: with only SearchContextSize "high", the tool has two keys and is sent.
                // With no context size and no filters, it holds only "type" and is left out.
                body["tools"] = new object[] { tool };
            }
        }

        var languages = options?.SearchLanguageFilter;
        // Only the first language is used, and only if it is not blank. ["EN ", "fr"] sends "en",
        // while ["", "fr"] sends no preference at all.
        if (languages is { Count: > 0 } && !string.IsNullOrWhiteSpace(languages[0]))
        {
            body["language_preference"] = languages[0].Trim().ToLowerInvariant(); // single language code
        }

        // Uses the shared LlmHelper.Options, like the chat route; the search route serializes with
        // default options instead.
        return JsonSerializer.Serialize(body, LlmHelper.Options);
    }

    /// <summary>The preset's base model for "no search" runs.</summary>
    public static string PresetBaseModel(string preset)
        => preset.ToLowerInvariant() is "high" or "xhigh" ? "openai/gpt-5.6-sol" : "openai/gpt-5.6-luna";

    /// <summary>
    /// Flattens <c>output[]</c> items: the <c>output_text</c> parts of <c>type:"message"</c>
    /// items become the answer text, and the entries of <c>search_results</c>/<c>people_search_results</c>
    /// items are appended as a numbered source list (see <see cref="AppendSourcesAsFootnotes"/>)
    /// and kept as raw JSON. Usage and cost are read from the top-level "usage" object.
    /// A top-level "error" object or a "failed"/"cancelled" status throws
    /// <see cref="InvalidOperationException"/>.
    /// </summary>
    public static AgentParseResult ParseAgentResponse(string payload)
    {
        // The document is disposed when the method returns, so every value kept is first copied
        // out as a string, number or raw JSON text.
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;

        // The status is read first only so error messages can quote it. It is null when absent or
        // not a string.
        var status = root.TryGetProperty("status", out var statusEl) && statusEl.ValueKind == JsonValueKind.String ? statusEl.GetString() : null;
        // An error object takes precedence over the status and throws even if the status looks
        // successful. The message text is used, or the whole error object as raw JSON when it has
        // no string message.
        if (root.TryGetProperty("error", out var errorEl) && errorEl.ValueKind == JsonValueKind.Object)
        {
            var message = errorEl.TryGetProperty("message", out var msgEl) && msgEl.ValueKind == JsonValueKind.String ? msgEl.GetString() : errorEl.GetRawText();
            throw new InvalidOperationException($"Perplexity Agent API returned status '{status}': {message}");
        }

        // Any other status, including a missing one, falls through to normal parsing.
        if (status is "failed" or "cancelled")
        {
            throw new InvalidOperationException($"Perplexity Agent API returned status '{status}' with no error detail.");
        }

        var content = new StringBuilder();
        var sources = new List<(int? Id, string Title, string Url)>();
        var rawSearchResults = new List<string>();

        // A missing or non-array output gives empty answer text rather than an error.
        if (root.TryGetProperty("output", out var output) && output.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in output.EnumerateArray())
            {
                var type = item.TryGetProperty("type", out var typeEl) && typeEl.ValueKind == JsonValueKind.String ? typeEl.GetString() : null;
                // Item types other than the three handled cases are skipped.
                switch (type)
                {
                    case "message":
                        if (item.TryGetProperty("content", out var contentArray) && contentArray.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var part in contentArray.EnumerateArray())
                            {
                                var partType = part.TryGetProperty("type", out var pt) && pt.ValueKind == JsonValueKind.String ? pt.GetString() : null;
                                // Only string text inside output_text parts counts; other part
                                // types and non-string text are skipped.
                                if (partType != "output_text" || !part.TryGetProperty("text", out var textEl) || textEl.ValueKind != JsonValueKind.String)
                                {
                                    continue;
                                }

                                // A line break goes between parts, never before the first, so
                                // parts "A" and "B" become "A", newline, "B".
                                if (content.Length > 0)
                                {
                                    content.AppendLine();
                                }

                                content.Append(textEl.GetString());
                            }
                        }

                        break;

                    case "search_results":
                    case "people_search_results":
                        // Each result is kept raw for persistence and as a footnote source.
                        if (item.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var r in results.EnumerateArray())
                            {
                                // The raw JSON is captured before any field is read, so each
                                // result reaches citationsJson even without url or title.
                                rawSearchResults.Add(r.GetRawText());
                                var url = ReadString(r, "url") ?? string.Empty;
                                // The title falls back to the URL, which later makes the footnote
                                // print the bare URL. A result with neither field gets empty
                                // strings.
                                var title = ReadString(r, "title") ?? url;
                                // Only an integer id is kept. A missing, non-numeric or fractional
                                // id becomes null, and AppendSourcesAsFootnotes assigns a number.
                                var id = r.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number && idEl.TryGetInt32(out var v) ? (int?)v : null;
                                sources.Add((id, title, url));
                            }
                        }

                        break;
                }
            }
        }

        var answer = content.ToString();
        // Footnotes are appended only when at least one search result was seen.
        if (sources.Count > 0)
        {
            answer = AppendSourcesAsFootnotes(answer, sources);
        }

        // Counts default to 0 and cost to null when usage or its fields are missing, so a reply
        // without usage still parses.
        var inputTokens = 0;
        var outputTokens = 0;
        var cacheReadTokens = 0;
        decimal? costUsd = null;
        if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
        {
            inputTokens = ReadInt(usage, "input_tokens");
            outputTokens = ReadInt(usage, "output_tokens");
            if (usage.TryGetProperty("input_tokens_details", out var details) && details.ValueKind == JsonValueKind.Object)
            {
                cacheReadTokens = ReadInt(details, "cache_read_input_tokens");
            }

            if (usage.TryGetProperty("cost", out var cost) && cost.ValueKind == JsonValueKind.Object
                && cost.TryGetProperty("total_cost", out var totalCost) && totalCost.ValueKind == JsonValueKind.Number)
            {
                // GetDecimal reads the reported cost straight into a decimal rather than through a
                // double.
                costUsd = totalCost.GetDecimal();
            }
        }

        // The model slug echoed by the response, or null when it is absent or not a string.
        var responseModel = ReadString(root, "model");
        // JSON array of the raw search result records.
        var citationsJson = rawSearchResults.Count > 0 ? "[" + string.Join(",", rawSearchResults) + "]" : null;

        return new AgentParseResult(answer, inputTokens, outputTokens, cacheReadTokens, costUsd, citationsJson, responseModel);
    }

    /// <summary>
    /// Appends a cited-source footnote block ("**Sources:**" + "n. [title](url)" links).
    /// Sources keep their id when present; sources without an id get numbers after the
    /// highest id. A source whose number is already taken is skipped, so no number appears
    /// twice. An empty source list returns the content unchanged.
    /// </summary>
    public static string AppendSourcesAsFootnotes(string content, IReadOnlyList<(int? Id, string Title, string Url)> sources)
    {
        if (sources.Count == 0)
        {
            return content;
        }

        // used records numbers already taken. assigned is sorted, so footnotes print in ascending
        // number order whatever the input order.
        var used = new HashSet<int>();
        var assigned = new SortedDictionary<int, (string Title, string Url)>();
        // Positional numbers start one above the highest explicit id, or at 1 when no source has
        // an id, so they never collide with explicit ids. Example: ids 3, null, 1, null, 3 get 3,
        // 4, 1, 5, and the second 3 is dropped. Output order is 1, 3, 4, 5.
        var nextPositional = sources.Where(s => s.Id.HasValue).Select(s => s.Id!.Value).DefaultIfEmpty(0).Max() + 1;
        foreach (var (id, title, url) in sources)
        {
            // nextPositional advances only for sources without an id.
            var number = id ?? nextPositional++;
            // The first source to claim a number keeps it; later sources with the same number are
            // dropped.
            if (used.Add(number))
            {
                assigned[number] = (title, url);
            }
        }

        var builder = new StringBuilder(content);
        // Without a blank line before it, Markdown would read the following "---" as a heading
        // underline for the answer's last line.
        builder.AppendLine();
        builder.AppendLine();
        builder.AppendLine("---");
        builder.AppendLine("**Sources:**");
        foreach (var (number, (title, url)) in assigned)
        {
            // A blank title, or one equal to the URL, prints the bare URL after the number instead
            // of a Markdown link.
            builder.AppendLine(string.IsNullOrWhiteSpace(title) || title == url ? $"{number}. {url}" : $"{number}. [{title}]({url})");
        }

        return builder.ToString();
    }

    /// <summary>
    /// A missing property or a non-string value yields null rather than an exception.
    /// </summary>
    private static string? ReadString(JsonElement el, string name)
        => el.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Yields 0 for a missing property, a non-number, a fractional value or a number outside the
    /// Int32 range.
    /// </summary>
    private static int ReadInt(JsonElement el, string name)
        => el.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : 0;

    /// <summary>
    /// Normalized view of <c>POST /v1/agent</c> output: flattened assistant text with
    /// footnotes appended, usage/cost from the top-level "usage" object, the raw search
    /// results (JSON array string) for persistence, and the echoed "model" slug.
    /// </summary>
    public sealed record AgentParseResult(
        string Content,
        int InputTokens,
        int OutputTokens,
        int CacheReadInputTokens,
        decimal? CostUsd,
        string? CitationsJson,
        string? ResponseModel);

    // ---------------------------------------------------------------------
    // Chat completions and search paths
    // ---------------------------------------------------------------------

    private async Task<LlmResult> SendChatAsync(
        LlmModel model,
        string prompt,
        string apiKey,
        LlmRequestOptions? options,
        CancellationToken ct)
    {
        var timeout = options?.TimeoutOverride ?? DefaultTimeout;

        // Earlier turns go first, then the new prompt.
        var messages = new List<object>();
        // A null options or history yields an empty collection, so the message list always ends
        // with the prompt. Roles map as in the agent route: Assistant stays "assistant",
        // everything else becomes "user".
        foreach (var turn in options?.History ?? [])
        {
            messages.Add(new { role = turn.Role == ChatRole.Assistant ? "assistant" : "user", content = turn.Content });
        }

        messages.Add(new { role = "user", content = prompt });

        var requestBody = new Dictionary<string, object?>
        {
            { "model", model.ProviderModelId },
            { "messages", messages }
        };

        // Each optional field is added only when set, so unset options are left out of the body
        // rather than sent as null.
        if (!string.IsNullOrEmpty(model.SearchContextSize))
        {
            requestBody["web_search_options"] = new { search_context_size = model.SearchContextSize };
        }

        if (options?.SearchDomainFilter is { Count: > 0 })
        {
            requestBody["search_domain_filter"] = options.SearchDomainFilter;
        }

        if (!string.IsNullOrEmpty(options?.SearchRecencyFilter))
        {
            // Sent as given, without the trimming and lowercasing the agent and search routes
            // apply.
            requestBody["search_recency_filter"] = options.SearchRecencyFilter;
        }

        if (!string.IsNullOrEmpty(options?.SearchMode))
        {
            requestBody["search_mode"] = options.SearchMode;
        }

        if (options?.SearchLanguageFilter is { Count: > 0 })
        {
            requestBody["search_language_filter"] = options.SearchLanguageFilter;
        }

        // This route turns search off with a flag and keeps the model and any other search fields,
        // unlike the agent route, which swaps the preset for a base model.
        if (options?.DisableSearch == true)
        {
            requestBody["disable_search"] = true;
        }

        var payload = JsonSerializer.Serialize(requestBody, LlmHelper.Options);
        var response = await PostJsonWithRetryAsync("chat/completions", payload, apiKey, timeout, ct);

        using var document = JsonDocument.Parse(response);
        var root = document.RootElement;
        // Only the first choice is read. A body without choices or message makes GetProperty throw
        // instead of returning empty content. A null content becomes an empty string.
        var content = root.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? string.Empty;
        var promptTokens = 0;
        var completionTokens = 0;
        // Without a usage object both token counts stay 0.
        if (root.TryGetProperty("usage", out var usage))
        {
            promptTokens = ReadInt(usage, "prompt_tokens");
            completionTokens = ReadInt(usage, "completion_tokens");
        }

        string? citationsJson = null;
        // Citations are stored raw and also rendered as footnotes. An empty array is stored as
        // "[]" and leaves the text unchanged.
        if (root.TryGetProperty("citations", out var citationsArray))
        {
            citationsJson = citationsArray.GetRawText();
            content = AppendCitationsAsFootnotes(content, citationsArray);
        }

        return new LlmResult
        {
            Content = content,
            PromptTokens = promptTokens,
            CompletionTokens = completionTokens,
            Provider = LlmProvider.Perplexity,
            ModelId = model.ProviderModelId,
            CitationsJson = citationsJson
        };
    }

    private async Task<LlmResult> SendSearchAsync(
        string query,
        string apiKey,
        LlmRequestOptions? options,
        CancellationToken ct)
    {
        // A single attempt with no retry; the default is 30 seconds rather than DefaultTimeout.
        var timeout = options?.TimeoutOverride ?? TimeSpan.FromSeconds(30);
        // The linked source cancels when either the caller's token or the timer fires, whichever
        // comes first.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        var callCt = timeoutCts.Token;

        var searchRequest = new Dictionary<string, object?> { { "query", query } };

        if (!string.IsNullOrWhiteSpace(options?.SearchRecencyFilter))
        {
            searchRequest["search_recency_filter"] = options.SearchRecencyFilter.Trim().ToLowerInvariant();
        }

        if (options?.SearchDomainFilter is { Count: > 0 })
        {
            searchRequest["search_domain_filter"] = options.SearchDomainFilter;
        }

        if (options?.SearchLanguageFilter is { Count: > 0 })
        {
            searchRequest["search_language_filter"] = options.SearchLanguageFilter;
        }

        // Clamped to 1–20, so 0 becomes 1 and 50 becomes 20. A null value leaves the field out.
        if (options?.SearchMaxResults is { } maxResults)
        {
            searchRequest["max_results"] = Math.Clamp(maxResults, 1, 20);
        }

        if (!string.IsNullOrWhiteSpace(options?.SearchCountry))
        {
            // Trimmed and uppercased, so " us" becomes "US".
            searchRequest["country"] = options.SearchCountry.Trim().ToUpperInvariant();
        }

        // Default serializer options are used here; the dictionary keys are already spelled the
        // way they are sent.
        var searchPayload = JsonSerializer.Serialize(searchRequest);

        using var request = new HttpRequestMessage(HttpMethod.Post, "search");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        request.Content = new StringContent(searchPayload, Encoding.UTF8, "application/json");

        var client = _httpClientFactory.CreateClient("Perplexity");
        client.Timeout = timeout;

        // ResponseHeadersRead returns once headers arrive. The body is then read under the same
        // token, so the timeout also bounds the read.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, callCt);
        var responseStr = await response.Content.ReadAsStringAsync(callCt);
        // Every non-success status throws at once with the body in the message; this route treats
        // no status as transient.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Perplexity Search API error {(int)response.StatusCode}: {responseStr}");
        }

        using var doc = JsonDocument.Parse(responseStr);
        var root = doc.RootElement;

        var formattedContent = new StringBuilder();
        // The embedded "\n" plus AppendLine leaves a blank line after the heading.
        formattedContent.AppendLine("## Search Results\n");

        // Without a results property, the content is just the heading.
        if (root.TryGetProperty("results", out var results))
        {
            var index = 1;
            foreach (var result in results.EnumerateArray())
            {
                // A missing title shows "Untitled", and a missing url gives an empty link target.
                var title = result.TryGetProperty("title", out var titleEl) ? titleEl.GetString() ?? "Untitled" : "Untitled";
                var url = result.TryGetProperty("url", out var urlEl) ? urlEl.GetString() ?? "" : "";
                var snippet = result.TryGetProperty("snippet", out var snippetEl) ? snippetEl.GetString() ?? "" : "";
                var date = result.TryGetProperty("date", out var dateEl) ? dateEl.GetString() : null;

                formattedContent.AppendLine($"**{index}.** [{title}]({url})");
                if (!string.IsNullOrWhiteSpace(date))
                {
                    formattedContent.AppendLine($"   *{date}*");
                }

                if (!string.IsNullOrWhiteSpace(snippet))
                {
                    formattedContent.AppendLine($"   {snippet}");
                }

                formattedContent.AppendLine();
                index++;
            }
        }

        // TrimEnd drops the blank line after the last entry. CitationsJson holds the whole
        // response body, not only the results array, and token counts are zero.
        return new LlmResult
        {
            Content = formattedContent.ToString().TrimEnd(),
            PromptTokens = 0,
            CompletionTokens = 0,
            Provider = LlmProvider.Perplexity,
            ModelId = "search",
            CitationsJson = responseStr
        };
    }

    /// <summary>
    /// Makes up to four attempts under one linked timeout, which covers sending, reading and
    /// backoff waits alike. Success returns the raw body string for the caller to parse.
    /// </summary>
    private async Task<string> PostJsonWithRetryAsync(string relativePath, string json, string apiKey, TimeSpan timeout, CancellationToken ct)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        var callCt = timeoutCts.Token;

        // The backoff doubles after each retry, capped at 10 seconds. Waits of 750, 1500 and 3000
        // ms come before attempts 2, 3 and 4.
        var backoff = TimeSpan.FromMilliseconds(750);
        Exception? lastEx = null;

        for (var attempt = 1; attempt <= 4; attempt++)
        {
            try
            {
                // A new request message and content are built on each attempt because an
                // HttpRequestMessage can be sent only once.
                using var request = new HttpRequestMessage(HttpMethod.Post, relativePath);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                var client = _httpClientFactory.CreateClient("Perplexity");
                client.Timeout = timeout;

                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, callCt);
                var body = await response.Content.ReadAsStringAsync(callCt);

                if (response.IsSuccessStatusCode)
                {
                    return body;
                }

                var status = (int)response.StatusCode;
                // 5xx, 408 and 429 are retried; other errors such as 400 or 401 throw at once. On
                // the fourth attempt even a transient status throws InvalidOperationException.
                var transient = status >= 500 || status == 408 || status == 429;
                if (transient && attempt < 4)
                {
                    // Recorded as lastEx before waiting, then the loop continues with the doubled
                    // backoff.
                    lastEx = new HttpRequestException($"Perplexity error {status} ({relativePath}): {response.ReasonPhrase}. Body: {body}");
                    await Task.Delay(backoff, callCt);
                    backoff = TimeSpan.FromMilliseconds(Math.Min(backoff.TotalMilliseconds * 2, 10000));
                    continue;
                }

                throw new InvalidOperationException($"Perplexity API error {status} ({relativePath}): {response.ReasonPhrase}. Body: {body}");
            }
            catch (OperationCanceledException ex) when (callCt.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // Timeout (not user cancellation) - surface clearly for UI handling.
                throw new TimeoutException($"Perplexity request timed out after {timeout.TotalSeconds:F0} seconds.", ex);
            }
            catch (Exception ex) when (IsTransientNetworkException(ex) && attempt < 4)
            {
                // Network-level failures retry on the same schedule; on the fourth attempt the
                // filter fails and the exception propagates unchanged. A caller cancellation that
                // reaches this clause still ends the loop, because the Task.Delay below throws at
                // once on the already cancelled linked token.
                lastEx = ex;
                await Task.Delay(backoff, callCt);
                backoff = TimeSpan.FromMilliseconds(Math.Min(backoff.TotalMilliseconds * 2, 10000));
            }
        }

        throw lastEx ?? new InvalidOperationException("Perplexity request failed for unknown reasons.");
    }

    public static string AppendCitationsAsFootnotes(string content, JsonElement citationsArray)
    {
        // Returns the content unchanged for a non-array or empty citations value.
        if (citationsArray.ValueKind != JsonValueKind.Array || citationsArray.GetArrayLength() == 0)
        {
            return content;
        }

        var builder = new StringBuilder(content);
        builder.AppendLine();
        builder.AppendLine();
        builder.AppendLine("---");
        builder.AppendLine("**Sources:**");

        // Numbered from 1 in array order, with no ids and no duplicate check, unlike
        // AppendSourcesAsFootnotes.
        var num = 1;
        foreach (var citation in citationsArray.EnumerateArray())
        {
            // String entries are printed as they are, without link markup.
            var raw = citation.GetString() ?? citation.ToString();
            builder.AppendLine($"{num}. {raw}");
            num++;
        }

        return builder.ToString();
    }

    public Task<LlmResult> GetBackgroundResponseAsync(string externalJobId)
    {
        // Always throws; this provider has no background-job route.
        throw new NotImplementedException("Perplexity does not support background jobs.");
    }

    public Task<int> CountTokensAsync(
        LlmModel model,
        string prompt,
        LlmRequestOptions? options = null,
        CancellationToken ct = default)
    {
        // Only the model and prompt are passed to the shared counter; options and the cancellation
        // token are not forwarded.
        return LlmHelper.CountTokensAsync(model, prompt);
    }

    private static bool IsTransientNetworkException(Exception ex)
    {
        // TaskCanceledException is included, which also covers HttpClient's own Timeout expiry.
        // The earlier catch clause turns the linked-token timeout into TimeoutException before
        // this filter is checked.
        return ex is HttpRequestException || ex is TaskCanceledException || ex.InnerException is HttpRequestException;
    }
}
