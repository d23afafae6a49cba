/*
 * Declares the service contracts for context packs, for searching saved queries and for tags.
 * Callers resolve the implementations through dependency injection, as the example program does.
 * Every async member takes an optional cancellation token.
 */
namespace LlmHelper.Core;

public interface IContextPackService
{
    ContextPack CreateSentinel();

    bool IsSentinel(ContextPack? pack);

    (string? cachedPrefix, string querySuffix) SplitForCaching(string fullText);

    int GetMinimumCacheableTokens(LlmModel model);

    Task<IReadOnlyList<ContextPack>> LoadActivePacksAsync(CancellationToken ct = default);

    /// <summary>
    /// The result can be null, so callers must check it before reading the pack's id.
    /// </summary>
    Task<ContextPack?> UpsertFromPromptAsync(string prefix, LlmModel model, CancellationToken ct = default);

    Task ArchivePacksAsync(IEnumerable<int> packIds, CancellationToken ct = default);
}

public interface IQuerySearchService
{
    /// <summary>
    /// With the defaults, up to 50 matches are returned, starting at offset 0, and both date bounds
    /// are optional.
    /// </summary>
    Task<List<Query>> SearchAsync(
        string? searchText,
        IReadOnlyList<int> tagIds,
        DateTime? fromUtc = null,
        DateTime? toUtc = null,
        int skip = 0,
        int maxResults = 50,
        CancellationToken ct = default);
}

public interface ITagService
{
    Task<IReadOnlyList<Tag>> LoadAllTagsAsync(CancellationToken ct = default);

    /// <summary>
    /// The tags table has a unique index on Name, so callers look up an existing tag before
    /// creating one.
    /// </summary>
    Task<Tag> CreateTagAsync(string name, string? color = null, CancellationToken ct = default);

    Task<Tag> RenameTagAsync(int tagId, string newName, CancellationToken ct = default);

    Task<Tag> ChangeColorAsync(int tagId, string? color, CancellationToken ct = default);

    Task DeleteTagAsync(int tagId, CancellationToken ct = default);

    Task AssignTagAsync(int queryId, int tagId, CancellationToken ct = default);

    Task RemoveTagAsync(int queryId, int tagId, CancellationToken ct = default);
}
