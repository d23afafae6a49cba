/*
 * Stores and edits tags and their links to queries through Entity Framework Core. Each method
 * opens its own short-lived context from the factory and disposes it before returning. Nothing
 * tracked is shared between calls, and the tags handed back are no longer attached to a context.
 * Edits by id require the tag to exist, while deleting a tag or removing a link does nothing when
 * the row is absent.
 */
using LlmHelper.Core;
using Microsoft.EntityFrameworkCore;

namespace LlmHelper.Data;

public sealed class TagService : ITagService
{
    private readonly IDbContextFactory<LlmContext> _dbContextFactory;
    public TagService(IDbContextFactory<LlmContext> dbContextFactory) => _dbContextFactory = dbContextFactory;

    public async Task<IReadOnlyList<Tag>> LoadAllTagsAsync(CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        // The read uses no tracking and is sorted by name, so callers get the tags in alphabetical
        // order.
        return await db.Tags.AsNoTracking().OrderBy(t => t.Name).ToListAsync(ct);
    }

    public async Task<Tag> CreateTagAsync(string name, string? color = null, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        // The name is trimmed before saving, so "  work " is stored as "work"; the color may stay
        // null.
        var tag = new Tag { Name = name.Trim(), Color = color, CreatedUtc = DateTime.UtcNow };
        db.Tags.Add(tag);
        await db.SaveChangesAsync(ct);
        return tag;
    }

    public async Task<Tag> RenameTagAsync(int tagId, string newName, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        // FirstAsync throws InvalidOperationException when no tag has this id.
        var tag = await db.Tags.FirstAsync(t => t.TagId == tagId, ct);
        tag.Name = newName.Trim();
        await db.SaveChangesAsync(ct);
        return tag;
    }

    public async Task<Tag> ChangeColorAsync(int tagId, string? color, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        var tag = await db.Tags.FirstAsync(t => t.TagId == tagId, ct);
        tag.Color = color;
        await db.SaveChangesAsync(ct);
        return tag;
    }

    public async Task DeleteTagAsync(int tagId, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        // FirstOrDefaultAsync is used here so that deleting a missing id is silently ignored.
        var tag = await db.Tags.FirstOrDefaultAsync(t => t.TagId == tagId, ct);
        if (tag is not null)
        {
            db.Tags.Remove(tag);
            await db.SaveChangesAsync(ct);
        }
    }

    public async Task AssignTagAsync(int queryId, int tagId, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        // Checking first means assigning the same query and tag twice still leaves a single link
        // row.
        if (!await db.QueryTags.AnyAsync(qt => qt.QueryId == queryId && qt.TagId == tagId, ct))
        {
            db.QueryTags.Add(new QueryTag { QueryId = queryId, TagId = tagId });
            await db.SaveChangesAsync(ct);
        }
    }

    public async Task RemoveTagAsync(int queryId, int tagId, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        // If the pair is not linked, nothing is saved.
        var link = await db.QueryTags.FirstOrDefaultAsync(x => x.QueryId == queryId && x.TagId == tagId, ct);
        if (link is not null)
        {
            db.QueryTags.Remove(link);
            await db.SaveChangesAsync(ct);
        }
    }
}
