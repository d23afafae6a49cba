namespace LlmHelper.Data;

using System.Linq;
using Microsoft.EntityFrameworkCore;
using LlmHelper.Core;


/// <summary>
/// Concrete implementation of <see cref="IQuerySearchService"/> using EF Core.
/// The service owns an <see cref="IDbContextFactory{LlmContext}"/> so each call
/// creates a short‑lived context – this avoids DbContext‑thread‑reuse problems.
/// </summary>
public sealed class QuerySearchService : IQuerySearchService
{
    private readonly IDbContextFactory<LlmContext> contextFactory;

    public QuerySearchService(IDbContextFactory<LlmContext> dbContextFactory)
    {
        contextFactory = dbContextFactory;
    }

    public async Task<List<Query>> SearchAsync(
        string? searchText,
        IReadOnlyList<int> tagIds,
        DateTime? fromUtc = null,
        DateTime? toUtc = null,
        int skip = 0,
        int maxResults = 50,
        CancellationToken ct = default)
    {
        await using LlmContext db = await contextFactory.CreateDbContextAsync(ct);

        // Start with all queries, include navigations we need for filtering/projection.
        IQueryable<Query> q = db.Queries
                                .AsNoTracking()
                                .Include(q => q.Response)
                                .Include(q => q.QueryTags)
                                    .ThenInclude(qt => qt.Tag)
                                .AsQueryable();

        // Text filter – simple Contains on Text or Response.Content
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            string term = searchText.Trim();
            q = q.Where(q => q.Text.Contains(term) ||
                             (q.Response != null && q.Response.Content.Contains(term)));
        }

        // Tag filter – at least one of the supplied tag ids must be attached to the query
        if (tagIds != null && tagIds.Count > 0)
        {
            // Build a Where clause over the QueryTags navigation.
            // EF translates this to a SQL IN (…) sub‑query.
            q = q.Where(q => q.QueryTags.Any(qt =>
                             tagIds.Contains(qt.TagId)));
        }

        // Date range (inclusive)
        if (fromUtc.HasValue)
        {
            q = q.Where(q => q.CreatedUtc >= fromUtc.Value);
        }

        if (toUtc.HasValue)
        {
            q = q.Where(q => q.CreatedUtc <= toUtc.Value);
        }

        // Ordering & paging – most recent first
        return await q.OrderByDescending(q => q.CreatedUtc)
                      .Skip(skip)
                      .Take(maxResults)
                      .ToListAsync(ct);
    }
}
