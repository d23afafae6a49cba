namespace LlmHelper.Core;

/// <summary>
/// A reusable prompt prefix that is sent ahead of queries so the provider can cache it.
/// </summary>
public class ContextPack
{
    public int ContextPackId { get; init; }

    public required string Name { get; set; }

    public string? Description { get; set; }

    // The provider the pack was made for; null when it suits any.
    public LlmProvider? Provider { get; set; }

    public string? ModelFamily { get; set; }

    // The prefix text, trimmed and with "\n" line ends.
    public required string ContentCanonical { get; set; }

    // SHA-256 of ContentCanonical, hex.
    public required string ContentHash { get; set; }

    public int EstimatedTokens { get; set; }

    public bool IsArchived { get; set; }

    public DateTime CreatedUtc { get; init; }

    public DateTime UpdatedUtc { get; set; }

    public List<Query> Queries { get; set; } = new();
}
