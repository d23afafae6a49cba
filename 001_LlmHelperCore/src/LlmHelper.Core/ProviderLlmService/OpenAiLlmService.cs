/*
 * Sends a prompt to an OpenAI model by one of three routes, chosen in SendAsync. Flex tier,
 * non-image attachments or chat history go to a hand-built HTTP chat-completions call with
 * retries. Deep-research models start a background job on the responses endpoint. Everything else
 * goes through the SDK ChatClient as text plus image parts. A background job comes back as an
 * LlmResult with IsBackgroundJob set and null Content, and the caller polls
 * GetBackgroundResponseAsync with that job id until the status is completed. Each call fetches the
 * API key from the key provider and builds its own HTTP client with a bearer header.
 */
using LlmHelper.Core.ProviderLlmService.Abstractions;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SharpToken;

namespace LlmHelper.Core.ProviderLlmService
{
    public class OpenAiLlmService : IProviderLlmService
    {
        private static readonly JsonSerializerOptions JsonCaseInsensitive = new()
        { PropertyNameCaseInsensitive = true };

        private readonly IHttpClientFactory httpClientFactory;
        private readonly IApiKeyProvider apiKeyProvider;
        public OpenAiLlmService(IHttpClientFactory httpClientFactory, IApiKeyProvider apiKeyProvider)
        {
            this.httpClientFactory = httpClientFactory;
            this.apiKeyProvider = apiKeyProvider;
        }
        public LlmProvider Provider => LlmProvider.OpenAi;

        public async Task<LlmResult> SendAsync(
            LlmModel model,
            string prompt,
            LlmRequestOptions? options = null,
            CancellationToken cancellationToken = default)
        {
            if (model.Provider != LlmProvider.OpenAi)
                throw new ArgumentException("OpenAiLlmService can only handle OpenAI models.", nameof(model));

            var apiKey = await apiKeyProvider.GetOrPromptForKeyAsync(LlmProvider.OpenAi, cancellationToken);
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new InvalidOperationException("OpenAI API key not provided.");


            // True only if at least one attachment is not an image, so image-only attachments stay
            // on the SDK path; the == true comparison turns a null options or a null list into
            // false.
            var sawAttachments = options?.Attachments?.Any(a => !a.IsImage) == true;
            var hasHistory = options?.History is { Count: > 0 };

            // Route to HTTP path when sending non-image attachments, history or Flex where SDK lacks support.
            if (options?.ServiceTier == ServiceTier.Flex || sawAttachments || hasHistory)
            {
                // The HTTP method needs non-null options, so a default instance stands in when the
                // caller passed none.
                return await SendChatCompletionsHttpAsync(
                        model, prompt, apiKey, options ?? new LlmRequestOptions(), cancellationToken);
            }

            // ---- existing SDK path below ----
            var client = new OpenAI.Chat.ChatClient(model.ProviderModelId, apiKey);
            // This check runs after the HTTP routing above, so a deep-research model called with
            // Flex, history or non-image attachments goes to chat completions instead of a
            // background job.
            if (string.Equals(model.Family, "deep-research", StringComparison.OrdinalIgnoreCase) ||
    model.Tags.Contains("deep-research", StringComparer.OrdinalIgnoreCase))
            {
                // Background job path
                return await SendDeepResearchAsync(model, prompt, apiKey, cancellationToken);
            }

            // The prompt text is always the first part, followed by any image parts.
            var parts = new List<OpenAI.Chat.ChatMessageContentPart>
        {
            OpenAI.Chat.ChatMessageContentPart.CreateTextPart(prompt)
        };

            if (options?.Attachments is { Count: > 0 } atts)
            {
                // Every attachment reaching this loop is an image, because any non-image
                // attachment would already have routed the call to the HTTP path.
                foreach (var a in atts)
                {
                    parts.Add(OpenAI.Chat.ChatMessageContentPart.CreateImagePart(BinaryData.FromBytes(a.Data), a.MediaType));
                }
            }
            var res = await client.CompleteChatAsync(
                new[] { new OpenAI.Chat.UserChatMessage(parts) },
                cancellationToken: cancellationToken
            );

            var val = res.Value;
            var contentBuilder = new System.Text.StringBuilder();
            // Text parts are joined with no separator, and null or empty parts are skipped.
            foreach (var part in val.Content)
            {
                if (!string.IsNullOrEmpty(part.Text))
                    contentBuilder.Append(part.Text);
            }

            var usage = val.Usage;
            // A reply without usage data reports zero tokens rather than failing.
            var promptTokens = usage?.InputTokenCount ?? 0;
            var completionTokens = usage?.OutputTokenCount ?? 0;
            return new LlmResult { Content = contentBuilder.ToString(), PromptTokens = promptTokens, CompletionTokens = completionTokens };
        }
        /// <summary>
        /// Tiers other than Flex and Auto map to null, which leaves service_tier out of the request
        /// body altogether.
        /// </summary>
        internal static string? ResolveServiceTierName(ServiceTier tier) => tier switch
        {
            ServiceTier.Flex => "flex",
            ServiceTier.Auto => "auto",
            _ => null
        };

        // Build JSON the HTTP API expects
        private async Task<LlmResult> SendChatCompletionsHttpAsync(
            LlmModel model, string prompt, string apiKey,
            LlmRequestOptions options, CancellationToken ct)
        {
            // The named client is given the base address, bearer key and optional timeout, and it
            // is disposed in the finally block whether the call returns or throws.
            var http = httpClientFactory.CreateClient("OpenAI");
            try
            {
                http.BaseAddress = new Uri("https://api.openai.com/v1/");
                http.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", apiKey);
                if (options.TimeoutOverride is { } to) http.Timeout = to;

                // Backoff starts at 1500 ms and doubles up to a 30000 ms cap: 1500, 3000, 6000,
                // 12000, 24000, then 30000.
                var delayMs = 1500;
                var tier = ResolveServiceTierName(options.ServiceTier);

                // There are at most six attempts. Only a 429 on a Flex request and a 408 loop
                // again; any other error status throws at once.
                for (var attempt = 1; attempt <= 6; attempt++)
                {
                    // The body is rebuilt on every attempt, so a tier switched to "auto" below
                    // takes effect on the next request.
                    using var resp = await SendOnceAsync(tier);
                    if (resp.IsSuccessStatusCode)
                    {
                        // GetProperty throws if choices, message or content is missing, and a JSON
                        // null content becomes an empty string.
                        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                        var root = doc.RootElement;
                        var content = root
                            .GetProperty("choices")[0]
                            .GetProperty("message")
                            .GetProperty("content")
                            .GetString() ?? "";

                        var usagePromptTokens = 0;
                        var usageCompletionTokens = 0;

                        if (root.TryGetProperty("usage", out var usage))
                        {
                            if (usage.TryGetProperty("prompt_tokens", out var pt))
                                usagePromptTokens = pt.GetInt32();
                            if (usage.TryGetProperty("completion_tokens", out var ct2))
                                usageCompletionTokens = ct2.GetInt32();
                        }

                        return new LlmResult
                        {
                            Content = content,
                            PromptTokens = usagePromptTokens,
                            CompletionTokens = usageCompletionTokens
                        };
                    }

                    switch ((int)resp.StatusCode)
                    {
                        // The guard tests the requested tier, not the current one, so it still
                        // matches after the switch to "auto". With fallback enabled, the first 429
                        // switches to "auto" and retries with no delay. Later 429s, or any 429
                        // without fallback, wait the backoff plus 0–249 ms of jitter. A 429 on a
                        // non-Flex request falls through to the default branch.
                        case 429 when options.ServiceTier == ServiceTier.Flex:
                            if (options.FallbackToAutoOnFlex429 && tier != "auto")
                            {
                                tier = "auto";
                            }
                            else
                            {
                                await Task.Delay(delayMs + Random.Shared.Next(0, 250), ct);
                                delayMs = Math.Min(delayMs * 2, 30000);
                            }
                            break;

                        // A 408 waits the same doubling backoff but without jitter.
                        case 408:
                            await Task.Delay(delayMs, ct);
                            delayMs = Math.Min(delayMs * 2, 30000);
                            break;

                        default:
                            // The response body goes into the exception message so the API's error
                            // details reach the caller.
                            var err = await resp.Content.ReadAsStringAsync(ct);
                            throw new HttpRequestException($"OpenAI error {(int)resp.StatusCode}: {err}");
                    }
                }

                // Reached only when all six attempts ended in a retried 408 or 429.
                throw new TimeoutException("Request did not succeed after retries.");
            }
            finally
            {
                http.Dispose();
            }

            // Captures prompt, options, model, http and ct from the enclosing method; only the
            // tier varies between calls.
            async Task<HttpResponseMessage> SendOnceAsync(string? t)
            {
                // With no attachments the user content is the plain prompt string. Otherwise it is
                // a list of parts with the text first.
                object input = prompt;
                if (options.Attachments is { Count: > 0 } atts)
                {
                    var parts = new List<object>
        {
            new { type = "text", text = prompt }
        };

                    foreach (var a in atts)
                    {
                        // Images are sent as image_url data URLs. Other files are sent as file
                        // parts with a data-URL payload and the filename "attachment" when none is
                        // given.
                        if (a.IsImage)
                        {
                            parts.Add(new
                            {
                                type = "image_url",
                                image_url = new { url = $"data:{a.MediaType};base64,{a.Base64}" }
                            });
                        }
                        else
                        {
                            parts.Add(new
                            {
                                type = "file",
                                file = new
                                {
                                    filename = a.FileName ?? "attachment",
                                    file_data = $"data:{a.MediaType};base64,{a.Base64}"
                                }
                            });
                        }
                    }

                    input = parts;
                }
                object body;
                // Build messages array
                var messages = new List<object>();

                // Prior turns
                if (options.History is { Count: > 0 } turns)
                {
                    foreach (var t2 in turns)
                    {
                        // Any role other than Assistant is sent as "user".
                        var role = t2.Role == ChatRole.Assistant ? "assistant" : "user";

                        messages.Add(new
                        {
                            role,
                            content = t2.Content   // string
                        });
                    }
                }

                // Current user turn (may contain text + attachments)
                messages.Add(new
                {
                    role = "user",
                    content = input            // string OR list
                });

                // Two anonymous shapes are needed because an anonymous type cannot drop a member,
                // and omitting service_tier is how a null tier is expressed.
                if (t is not null)
                {
                    body = new
                    {
                        model = model.ProviderModelId,
                        messages,
                        service_tier = t
                    };
                }
                else
                {
                    body = new
                    {
                        model = model.ProviderModelId,
                        messages
                    };
                }

                var json = JsonSerializer.Serialize(body, LlmHelper.Options);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                return await http.PostAsync("chat/completions", content, ct);
            }
        }

        /// <summary>
        /// Fetches a background job by id and turns its state into an LlmResult. There is no
        /// cancellation token, and a non-success status throws through EnsureSuccessStatusCode.
        /// </summary>
        public async Task<LlmResult> GetBackgroundResponseAsync(
        string externalJobId)
        {
            var apiKey = await apiKeyProvider.GetOrPromptForKeyAsync(LlmProvider.OpenAi);
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new InvalidOperationException("OpenAI API key not provided.");

            using var http = httpClientFactory.CreateClient();
            http.BaseAddress = new Uri("https://api.openai.com/v1/");
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", apiKey);

            using var resp = await http.GetAsync($"responses/{externalJobId}");
            resp.EnsureSuccessStatusCode();

            var json = await resp.Content.ReadAsStringAsync();
            // Case-insensitive options are needed because most DTO properties have no explicit
            // JSON names.
            var body = JsonSerializer.Deserialize<DeepResearchJobResult>(json, JsonCaseInsensitive)
                       ?? throw new InvalidOperationException("Empty Deep Research response.");

            // Still running
            if (!string.Equals(body.Status, "completed", StringComparison.OrdinalIgnoreCase))
            {
                // Any status other than "completed" is reported as a still-running background job
                // with null content and zero tokens.
                return new LlmResult
                {
                    IsBackgroundJob = true,
                    BackgroundJobId = body.Id,
                    BackgroundJobStatus = body.Status,
                    Content = null,
                    PromptTokens = 0,
                    CompletionTokens = 0,
                    Provider = LlmProvider.OpenAi,
                    ModelId = body.Model
                };
            }

            // Completed -> extract final message text from last "message" item
            var lastMessage = body.Output.LastOrDefault(o =>
                string.Equals(o.Type, "message", StringComparison.OrdinalIgnoreCase));

            // A completed job with no "message" output item yields empty content, not null.
            string content = string.Empty;
            if (lastMessage is not null)
            {
                var sb = new StringBuilder();
                // Only non-blank output_text parts are kept, one per line, and the final Trim
                // drops the trailing newline. Parts "A" and "B" become "A", a newline, then "B".
                foreach (var part in lastMessage.Content)
                {
                    if (string.Equals(part.Type, "output_text", StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(part.Text))
                    {
                        sb.AppendLine(part.Text);
                    }
                }
                content = sb.ToString().Trim();
            }

            // Token counts default to zero when the reply has no usage block.
            var promptTokens = body.Usage?.InputTokens ?? 0;
            var completionTokens = body.Usage?.OutputTokens ?? 0;
            return new LlmResult
            {
                IsBackgroundJob = false,
                BackgroundJobId = body.Id,
                BackgroundJobStatus = body.Status,
                Content = content,
                PromptTokens = promptTokens,
                CompletionTokens = completionTokens,
                Provider = LlmProvider.OpenAi,
                ModelId = body.Model
            };
        }

        public Task<int> CountTokensAsync(
            LlmModel model,
            string prompt,
            LlmRequestOptions? options = null,
            CancellationToken ct = default)
        {
            // Only the model and prompt are passed on; the options and token are not.
            return LlmHelper.CountTokensAsync(model, prompt);
        }

        /// <summary>
        /// Starts a deep-research job in background mode with the web search preview tool and
        /// returns without waiting for the result.
        /// </summary>
        private async Task<LlmResult> SendDeepResearchAsync(
        LlmModel model,
        string prompt,
        string apiKey,
        CancellationToken cancellationToken)
        {
            using var http = httpClientFactory.CreateClient();
            http.BaseAddress = new Uri("https://api.openai.com/v1/");
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", apiKey);

            // max_output_tokens falls back from the model's MaxOutputTokens to its
            // DefaultMaxOutputTokens, then to 50000.
            var body = new
            {
                model = model.ProviderModelId, // e.g. "o3-deep-research-2025-06-26"
                input = prompt,
                background = true,
                tools = new object[]
                {
                    new { type = "web_search_preview" }
                },
                tool_choice = "auto",

                max_output_tokens = model.MaxOutputTokens ?? model.DefaultMaxOutputTokens ?? 50000
            };

            // Default serializer options write the anonymous members' names exactly as declared,
            // which already matches the snake_case the endpoint uses.
            var json = JsonSerializer.Serialize(body);
            using var request = new HttpRequestMessage(HttpMethod.Post, "responses")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };

            using var response = await http.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();

            var respJson = await response.Content.ReadAsStringAsync(cancellationToken);
            // Default, case-sensitive deserialization relies on the DTO's explicit JSON property
            // names.
            var dto = JsonSerializer.Deserialize<DeepResearchJobCreated>(respJson)
                      ?? throw new InvalidOperationException("Empty Deep Research response.");

            // We package that as a background job so the caller can poll.
            return new LlmResult
            {
                IsBackgroundJob = true,
                BackgroundJobId = dto.Id,
                BackgroundJobStatus = dto.Status,
                Content = null,
                Provider = LlmProvider.OpenAi,
                ModelId = model.ProviderModelId,
                PromptTokens = 0,
                CompletionTokens = 0
            };
        }
    }
}
