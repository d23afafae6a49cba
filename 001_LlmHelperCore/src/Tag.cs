/*
 * Defines tags and the QueryTag join row that links tags to queries many-to-many. The pair of ids
 * is the join row's key.
 */
namespace LlmHelper.Core;

public class Tag
{
    public int TagId { get; init; }

    public required string Name { get; set; }

    // "#AARRGGBB"; null for the default colour.
    public string? Color { get; set; }

    public DateTime CreatedUtc { get; init; }

    public List<QueryTag> QueryTags { get; set; } = new();
}

public class QueryTag
{
    public int QueryId { get; set; }

    public Query? Query { get; set; }

    public int TagId { get; set; }

    public Tag? Tag { get; set; }
}
