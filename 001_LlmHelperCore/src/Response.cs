namespace LlmHelper.Core;

public class Response
{
    public int ResponseId { get; init; }
    public int QueryId { get; init; }
    public Query? Query { get; init; }

    // Output tokens the model generated.
    public int TokenCount { get; set; }

    public required string Content { get; set; }

    /// <summary>
    /// Citations for this answer, stored as JSON. Null when the answer had no citations.
    /// </summary>
    public string? CitationsJson { get; set; }
}
