/*
 * Types that JSON replies from the OpenAI responses endpoint are read into. DeepResearchJobCreated
 * holds the reply to starting a background job. DeepResearchJobResult, with its output items,
 * content parts and usage, holds a polled job's status and final text.
 */
using System.Text.Json.Serialization;

namespace LlmHelper.Core.ProviderLlmService;

internal sealed class DeepResearchJobResult
{
    public string Id { get; init; }
    public string Status { get; init; }
    public bool Background { get; init; }
    public string Model { get; init; }
    public ResponseUsage? Usage { get; init; }
    public List<ResponseOutputItem> Output { get; init; } = new();
}
internal sealed class ResponseOutputItem
{
    public string? Id { get; set; }
    public string? Type { get; set; }
    public List<ResponseContentPart> Content { get; set; } = new();
}
internal sealed class ResponseContentPart
{
    public string? Type { get; set; }
    public string? Text { get; set; }
}
internal sealed class ResponseUsage
{
    /// <summary>
    /// The explicit snake_case names are needed because case-insensitive matching alone would not
    /// map input_tokens to InputTokens.
    /// </summary>
    [JsonPropertyName("input_tokens")]
    public int InputTokens { get; set; }

    [JsonPropertyName("output_tokens")]
    public int OutputTokens { get; set; }
}
/// <summary>
/// Every property carries an explicit JSON name because this type is deserialized with default,
/// case-sensitive options.
/// </summary>
internal sealed class DeepResearchJobCreated
{
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("background")]
    public bool Background { get; init; }

    [JsonPropertyName("model")]
    public string? Model { get; init; }

    [JsonPropertyName("created_at")]
    public long CreatedAt { get; init; }
}
