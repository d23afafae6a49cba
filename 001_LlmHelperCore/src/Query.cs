namespace LlmHelper.Core;

public class Query
{
    public int QueryId { get; init; }

    // The model that generated this answer (a catalogue id).
    public required string ModelUsed { get; init; }

    public required string Text { get; init; }

    // Output tokens the model generated for this answer.
    public int TokenCount { get; set; }

    // Tokens written to the prompt cache by this request...
    public int CacheCreationInputTokens { get; set; }

    // ...and tokens read back from it.
    public int CacheReadInputTokens { get; set; }

    // Input tokens billed at the full, uncached rate.
    public int UncachedInputTokens { get; set; }

    // Optional link to the context pack this query was sent with.
    public int? ContextPackId { get; set; }

    // The conversation this answer belongs to; null for one-off answers.
    public Guid? ConversationId { get; set; }

    public Response? Response { get; init; }

    public string? Options { get; init; }

    public DateTime CreatedUtc { get; init; }

    public List<QueryTag> QueryTags { get; set; } = new();

    // Opaque tag grouping related remote jobs (one logical request executed across several providers).
    public string? ExternalJobId { get; init; }

    /// <summary>
    /// Whether this query has finished and its fields are final.
    /// </summary>
    public bool IsCompleted { get; set; }
}
