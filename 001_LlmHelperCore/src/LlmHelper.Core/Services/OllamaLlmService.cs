using LlmHelper.Core.ProviderLlmService.Abstractions;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LlmHelper.Core.ProviderLlmService
{
	/// <summary>
	/// Talks to locally hosted Ollama models over Ollama's native REST API (<c>/api/chat</c>).
	/// Each model carries its own endpoint (BaseUrl), so the same service works against several machines.
	/// </summary>
	/// <remarks>Register it in DI with IHttpClientFactory: builder.Services.AddHttpClient("Ollama");</remarks>
	public class OllamaLlmService : IProviderLlmService
	{
		private readonly IHttpClientFactory _httpClientFactory;

		/// <summary>Generous default: a local model has no per-token bill, so you want it to finish rather than time out.</summary>
		public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(10);

		public LlmProvider Provider => LlmProvider.Ollama;

		public OllamaLlmService(IHttpClientFactory httpClientFactory)
		{
			_httpClientFactory = httpClientFactory;
		}

		/// <summary>
		/// Sends one user message to a locally hosted Ollama model over its native REST API (/api/chat) and returns
		/// the model's reply.
		/// </summary>
		/// <param name="model">The model configuration to use; the <see cref="LlmModel.BaseUrl"/> must point at a running Ollama instance (e.g. "http://localhost:11434").</param>
		/// <param name="prompt">The user message to send to the model.</param>
		/// <param name="options">Per-request options (history, image attachments, timeout override); non-image attachments are rejected.</param>
		/// <param name="cancellationToken">A cancellation token to signal that the operation should be cancelled.</param>
		/// <returns>The model's reply together with the prompt / completion token counts Ollama reports.</returns>
		public async Task<LlmResult> SendAsync(LlmModel model, string prompt, LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
		{
			if (model.Provider != LlmProvider.Ollama)
				throw new ArgumentException("OllamaLlmService only handles Ollama models.", nameof(model));

			if (string.IsNullOrWhiteSpace(model.BaseUrl))
				throw new InvalidOperationException($"Local model '{model.DisplayName}' has no endpoint (BaseUrl).");

			var baseUrl = model.BaseUrl.TrimEnd('/');
			var timeout = options?.TimeoutOverride ?? DefaultTimeout;

			// Cap the call at the timeout while still honouring the caller's token. The token has to cover the body read too,
			// as the usage figures arrive after the headers.
			using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			linked.CancelAfter(timeout);

			var messages = new List<ChatMessage>();
			// Earlier turns of the conversation, in order, so the model picks up where the chat left off.
			if (options?.History is { Count: > 0 } history)
				foreach (var turn in history)
					messages.Add(new ChatMessage { Role = turn.Role == ChatRole.Assistant ? "assistant" : "user", Content = turn.Content });

			// Native API has no document support; only images are passed (via the per-message "images" array).
			var unsupportedAttachments = options?.Attachments?.Where(attachment => !attachment.IsImage).ToList();
			if (unsupportedAttachments is { Count: > 0 })
				throw new NotSupportedException("Ollama chat currently supports image attachments only.");

			messages.Add(new ChatMessage
			{
				Role = "user",
				Content = prompt,
				Images = options?.Attachments?.Where(attachment => attachment.IsImage).Select(attachment => attachment.Base64).ToList(),
			});

			var request = new ChatRequest
			{
				Model = model.ProviderModelId,
				Messages = messages,
				Stream = false,
				// Ask Ollama to constrain the output to valid JSON when the model supports JSON output.
				Format = model.SupportsJsonOutput ? "json" : null,
			};

			var json = JsonSerializer.Serialize(request, LlmHelper.Options);

			var client = _httpClientFactory.CreateClient("Ollama");
			client.Timeout = timeout; // backstop in case the linked-token wiring is ever bypassed

			using var message = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/api/chat")
			{
				Content = new StringContent(json, Encoding.UTF8, "application/json"),
			};

			// A cancellation caused by the timeout rather than by the caller is turned into the domain timeout exception
			// so providers behave uniformly.
			HttpResponseMessage response;

			try
			{
				response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, linked.Token);

				using (response)
				{
					var responseText = await response.Content.ReadAsStringAsync(linked.Token);

					if (!response.IsSuccessStatusCode)
						throw new InvalidOperationException($"Ollama error {(int)response.StatusCode} from {baseUrl}: {responseText}");

					using var responseJson = JsonDocument.Parse(responseText);
					var root = responseJson.RootElement;

					var content = root.TryGetProperty("message", out var messageElement)
								  && messageElement.TryGetProperty("content", out var contentElement)
								  ? contentElement.GetString() ?? ""
								  : "";

					// These aren't always present, so fall back to zero rather than failing the whole request.
					var promptTokens = root.TryGetProperty("prompt_eval_count", out var promptTokensElement)
										? promptTokensElement.GetInt32()
										: 0;

					var completionTokens = root.TryGetProperty("eval_count", out var completionTokensElement)
											? completionTokensElement.GetInt32()
											: 0;

					return new LlmResult
					{
						Content = content,
						PromptTokens = promptTokens,
						CompletionTokens = completionTokens,
						Provider = LlmProvider.Ollama,
						ModelId = model.ProviderModelId,
					};
				}
			}
			catch (OperationCanceledException ex) when (linked.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
			{
				throw new TimeoutException($"Ollama request to {baseUrl} timed out after {timeout.TotalSeconds:F0}s.", ex);
			}
		}

		/// <summary>
		/// Ollama does not support background jobs, so this always throws.
		/// </summary>
		/// <param name="externalJobId">The external job ID representing the chat</param>
		public Task<LlmResult> GetBackgroundResponseAsync(string externalJobId)
		{
			throw new NotImplementedException("Ollama does not support background jobs.");
		}

		/// <summary>
		/// Counts how many tokens a prompt costs for a given Ollama model, using the tokenizer that model uses.
		/// This doesn't need a running Ollama instance.
		/// </summary>
		/// <param name="model">The model whose tokenizer to use.</param>
		/// <param name="prompt">The prompt to count the tokens of.</param>
		/// <param name="options">Per-call options, ignored here since counting doesn't call the model.</param>
		/// <param name="ct">A cancellation token, ignored here since counting doesn't call the model.</param>
		/// <returns>The token count.</returns>
		public Task<int> CountTokensAsync(LlmModel model, string prompt, LlmRequestOptions? options = null, CancellationToken ct = default)
		{
			return LlmHelper.CountTokensAsync(model, prompt);
		}

		// The wire format. [JsonPropertyName] maps each property to the name Ollama expects.
		private sealed class ChatRequest
		{
			[JsonPropertyName("model")] public string Model { get; init; } = "";
			[JsonPropertyName("messages")] public List<ChatMessage> Messages { get; init; } = [];
			[JsonPropertyName("stream")] public bool Stream { get; init; }
			[JsonPropertyName("format")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Format { get; init; }
		}

		private sealed class ChatMessage
		{
			[JsonPropertyName("role")] public string Role { get; init; } = "user";
			[JsonPropertyName("content")] public string Content { get; init; } = "";
			[JsonPropertyName("images")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<string>? Images { get; init; }
		}
	}
}
