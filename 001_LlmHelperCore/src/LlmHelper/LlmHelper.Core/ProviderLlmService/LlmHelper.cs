using SharpToken;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LlmHelper.Core.ProviderLlmService
{
    public static class LlmHelper
    {
        /// <summary>
		/// Counts how many tokens a prompt costs for a given model, using the tokenizer that model uses.
		/// This is an estimate, not an exact bill (it also ignores chat-template overhead and image
		/// tokens) but it's accurate enough to know whether a prompt fits a context window. It needs no
		/// network, so the same call works for both local and remote models, though the counts differ
		/// between tokenizers.
		/// </summary>
		/// <param name="model">The model whose tokenizer to use.</param>
		/// <param name="prompt">The prompt to count the tokens of.</param>
		/// <returns>The token count.</returns>
        public static Task<int> CountTokensAsync(LlmModel model, string prompt)
        {
            // The tokenizer is picked from the model id (e.g. o200k_base for newer GPT models, cl100k_base for GPT-3.5 / GPT-4).
            // When the model isn't recognized, we fall back to "cl100k_base", a widely used tokenizer for counting tokens in LLM prompts.

            try
            {
                return Task.FromResult(GptEncoding.GetEncodingForModel(model.ProviderModelId).CountTokens(prompt));
            }
            catch
            {
                return Task.FromResult(GptEncoding.GetEncoding("cl100k_base").CountTokens(prompt));
            }
        }

		public static readonly JsonSerializerOptions Options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
		{
			DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
			WriteIndented = false,
		};
	}
}
