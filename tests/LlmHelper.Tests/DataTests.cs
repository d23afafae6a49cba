/*
 * Exercises the data layer against real SQLite files: migrations and the default database
 * location, filtered and paged search over saved queries, tag management, and the splitting and
 * storage of context packs. NewDatabase gives each test its own migrated file through the same
 * IDbContextFactory registration the program uses. SaveQueryAsync seeds that file with a query and
 * its response. The services open their own contexts from the factory, so tests read results back
 * through a fresh context instead of sharing one.
 */
using LlmHelper.Core;
using LlmHelper.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LlmHelper.Tests;

public class DataTests
{
    /// <summary>A fresh SQLite file, migrated, behind the factory the program registers.</summary>
    private static IDbContextFactory<LlmContext> NewDatabase()
    {
        // A new directory on every call keeps each test's rows apart from every other test's.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "test.db");
        var factory = new ServiceCollection()
            .AddDbContextFactory<LlmContext>(o => o.UseSqlite($"Data Source={path}"))
            .BuildServiceProvider()
            .GetRequiredService<IDbContextFactory<LlmContext>>();
        using var db = factory.CreateDbContext();
        // Migrate runs before the factory is handed out, because the services expect the tables to
        // exist already.
        db.Database.Migrate();
        return factory;
    }

    private static async Task<int> SaveQueryAsync(IDbContextFactory<LlmContext> factory, string text, string answer, DateTime createdUtc)
    {
        await using var db = await factory.CreateDbContextAsync();
        // The response is attached through the navigation property, so one SaveChanges call writes
        // both rows.
        var query = new Query { ModelUsed = "gpt-4o", Text = text, CreatedUtc = createdUtc, Response = new Response { Content = answer, TokenCount = 4 } };
        db.Queries.Add(query);
        await db.SaveChangesAsync();
        // QueryId is assigned during SaveChangesAsync, so it can only be read after saving.
        return query.QueryId;
    }

    [Fact]
    public void ApplyMigrations_CreatesTheDatabaseAtTheDefaultPlace_WithEveryTable()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        // XDG_CONFIG_HOME is pointed at a temp directory so the default path lands there. The old
        // value is restored in finally because environment variables are shared by the whole
        // process.
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        try
        {
            LlmContextMigrations.ApplyMigrations();

            // The default file is the config home, then LlmHelper, then LlmHelper.db.
            Assert.Equal($"Data Source={Path.Combine(home, "LlmHelper", "LlmHelper.db")}", LlmContext.GetDefaultConnectionString());
            using var db = new LlmContextFactory().CreateDbContext([]);
            // Aliasing the column to Value lets SqlQueryRaw map each row to a plain string.
            var tables = db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToList();
            // Superset allows extra tables, such as the one that records applied migrations.
            Assert.Superset(new HashSet<string> { "Queries", "Responses", "ApiInformations", "LocalLlmEndpoints", "ContextPacks", "Tags", "QueryTags" }, tables.ToHashSet());
            Assert.Empty(db.Database.GetPendingMigrations());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
        }
    }

    [Fact]
    public async Task SearchAsync_FiltersByTextTagAndDates_NewestFirst_WithPaging()
    {
        var factory = NewDatabase();
        // Three queries on consecutive days give a known newest-first order: oldest, middle,
        // newest.
        var day = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        var oldest = await SaveQueryAsync(factory, "What is a context window?", "The tokens a model sees.", day);
        var middle = await SaveQueryAsync(factory, "Name a colour", "Blue, like a context window frame.", day.AddDays(1));
        var newest = await SaveQueryAsync(factory, "Unrelated", "Nothing here.", day.AddDays(2));
        var tags = new TagService(factory);
        var tag = await tags.CreateTagAsync("keep");
        await tags.AssignTagAsync(oldest, tag.TagId);
        await tags.AssignTagAsync(newest, tag.TagId);
        var search = new QuerySearchService(factory);

        async Task<IEnumerable<int>> Ids(string? text, int[] tagIds, DateTime? from = null, DateTime? to = null, int skip = 0, int max = 50)
            => (await search.SearchAsync(text, tagIds, from, to, skip, max)).Select(q => q.QueryId);

        // The search text is trimmed. It matches oldest through its question and middle only
        // through its answer, and results come back newest first.
        Assert.Equal([middle, oldest], await Ids(" context window ", []));
        // With no text, only the queries linked to the tag remain.
        Assert.Equal([newest, oldest], await Ids(null, [tag.TagId]));
        // Both bounds equal middle's creation instant and it still matches, so both ends include
        // that exact time.
        Assert.Equal([middle], await Ids(null, [], day.AddDays(1), day.AddDays(1)));
        // Skipping 1 of the three newest-first results and taking 1 leaves middle.
        Assert.Equal([middle], await Ids(null, [], skip: 1, max: 1));
        // Text and tag filters combine, and Single proves only oldest satisfies both.
        var found = (await search.SearchAsync("tokens a model", [tag.TagId])).Single();
        // Results come back with their response and their tag links, including the tag names.
        Assert.Equal(("The tokens a model sees.", "keep"), (found.Response!.Content, found.QueryTags.Single().Tag!.Name));
    }

    [Fact]
    public async Task TagService_CreatesRenamesRecoloursAssignsAndDeletes()
    {
        var factory = NewDatabase();
        var queryId = await SaveQueryAsync(factory, "Q", "A", DateTime.UtcNow);
        var tags = new TagService(factory);

        // Names are trimmed, both when creating and when renaming.
        var work = await tags.CreateTagAsync("  work ", "#FF0000FF");
        var home = await tags.CreateTagAsync("home");
        Assert.Equal("work", work.Name);
        Assert.Equal("office", (await tags.RenameTagAsync(work.TagId, " office ")).Name);
        // Passing null clears the colour.
        Assert.Null((await tags.ChangeColorAsync(work.TagId, null)).Color);
        // Tags load ordered by name, not in the order they were created.
        Assert.Equal(["home", "office"], (await tags.LoadAllTagsAsync()).Select(t => t.Name));

        await tags.AssignTagAsync(queryId, work.TagId);
        // Assigning the same tag twice leaves a single link, as the one row checked below shows.
        await tags.AssignTagAsync(queryId, work.TagId);
        await tags.AssignTagAsync(queryId, home.TagId);
        await tags.RemoveTagAsync(queryId, home.TagId);
        await using (var db = await factory.CreateDbContextAsync())
            Assert.Equal([work.TagId], db.QueryTags.Select(qt => qt.TagId));

        // Deleting a tag also removes its links to queries.
        await tags.DeleteTagAsync(work.TagId);
        await using (var db = await factory.CreateDbContextAsync())
            Assert.Empty(db.QueryTags);
        Assert.Equal(["home"], (await tags.LoadAllTagsAsync()).Select(t => t.Name));
        // Renaming a tag that no longer exists throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tags.RenameTagAsync(work.TagId, "gone"));
    }

    [Fact]
    public void ContextPackService_SplitsAtTheDelimiter_AndKnowsTheSentinelAndCacheMinimums()
    {
        // A null factory is enough here, because splitting, sentinels and cache minimums never
        // open the database.
        var packs = new ContextPackService(null!);

        // Without a ===== line, the whole prompt, trimmed, becomes the question and there is no
        // shared context.
        Assert.Equal((null, "Just a question"), packs.SplitForCaching("  Just a question \r\n"));
        // A delimiter with nothing before it gives null context, not an empty string.
        Assert.Equal((null, "Question"), packs.SplitForCaching("=====\nQuestion"));
        // CRLF line endings inside the context are turned into LF, and both parts are trimmed.
        Assert.Equal(("Shared context\nline 2", "Question"), packs.SplitForCaching("Shared context\r\nline 2\r\n=====\r\nQuestion\n"));
        // Whitespace-only input gives an empty question.
        Assert.Equal((null, ""), packs.SplitForCaching(" \n "));

        var sentinel = packs.CreateSentinel();
        Assert.True(packs.IsSentinel(sentinel) && sentinel.IsArchived);
        Assert.False(packs.IsSentinel(null));

        // The minimum is chosen from the model id alone, and these three ids fall into three
        // different tiers.
        Assert.Equal(4096, packs.GetMinimumCacheableTokens(new LlmModel { ProviderModelId = "claude-opus-4-5" }));
        Assert.Equal(2048, packs.GetMinimumCacheableTokens(new LlmModel { ProviderModelId = "claude-3-haiku-3.5" }));
        Assert.Equal(1024, packs.GetMinimumCacheableTokens(new LlmModel { ProviderModelId = "claude-sonnet-4" }));
    }

    [Fact]
    public async Task ContextPackService_UpsertsByContent_ArchivesAndLoadsActivePacks()
    {
        var packs = new ContextPackService(NewDatabase());
        var model = new LlmModel { Provider = LlmProvider.OpenAi, ProviderModelId = "gpt-4o", Family = "gpt-4o" };

        var first = await packs.UpsertFromPromptAsync(" Shared context\r\nline 2 ", model);
        // Leading and trailing spaces and CRLF are normalized away, so this prompt maps to the
        // same pack as the first one.
        var again = await packs.UpsertFromPromptAsync("Shared context\nline 2", model);
        var other = await packs.UpsertFromPromptAsync("Other context", model);

        // Whitespace-only input returns null and stores nothing.
        Assert.Null(await packs.UpsertFromPromptAsync("  ", model));
        Assert.Equal(first!.ContextPackId, again!.ContextPackId);
        // The pack records the canonical text together with the model's provider and family.
        Assert.Equal(("Shared context\nline 2", LlmProvider.OpenAi, "gpt-4o"), (first.ContentCanonical, first.Provider, first.ModelFamily));
        // There are two active packs, not three, because the second call reused the first pack.
        Assert.Equal(2, (await packs.LoadActivePacksAsync()).Count);

        await packs.ArchivePacksAsync([first.ContextPackId]);

        Assert.Equal([other!.ContextPackId], (await packs.LoadActivePacksAsync()).Select(p => p.ContextPackId));
        // Once a pack is archived, the same content creates a new pack instead of reviving the old
        // one.
        Assert.NotEqual(first.ContextPackId, (await packs.UpsertFromPromptAsync("Shared context\nline 2", model))!.ContextPackId);
    }
}
