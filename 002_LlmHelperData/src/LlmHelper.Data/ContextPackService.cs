/*
 * Stores and reuses cached prompt prefixes as ContextPack rows. SplitForCaching cuts prompt text
 * at the first delimiter line into a prefix and a suffix. UpsertFromPromptAsync hashes a prefix
 * and either returns the non-archived pack with that hash or inserts a new one. A sentinel pack
 * with id 0 stands for the choice to build a pack from the prompt. Every database method opens its
 * own context from the injected factory and disposes of it before returning, so no tracked state
 * carries over between calls.
 */
namespace LlmHelper.Data;

using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using LlmHelper.Core;


/// <summary>
/// Database-backed implementation of the context cache abstraction.
/// </summary>
public sealed class ContextPackService : IContextPackService
{
    private IDbContextFactory<LlmContext> contextFactory;

    /// <summary>
    /// Delimiter between cached prefix and fresh query suffix.
    /// </summary>
    private const string CacheDelimiter = "\n=====\n";

    public ContextPackService(IDbContextFactory<LlmContext> dbContextFactory) => this.contextFactory = dbContextFactory;

    /// <summary>
    /// Id 0 is the only marker that IsSentinel checks for; IsArchived is true so that
    /// LoadActivePacksAsync-style filters would not treat it as a live pack.
    /// </summary>
    public ContextPack CreateSentinel() => new()
    {
        ContextPackId = 0,
        Name = "<New cache from prompt>",
        Description = "Create a new cached prefix from the prompt itself",
        Provider = null,
        ModelFamily = null,
        ContentCanonical = string.Empty,
        ContentHash = string.Empty,
        EstimatedTokens = 0,
        IsArchived = true,               // never saved
        CreatedUtc = DateTime.MinValue,
        UpdatedUtc = DateTime.MinValue
    };

    /// <summary>
    /// For a null pack the comparison is null == 0, which is false, so null is not a sentinel.
    /// </summary>
    public bool IsSentinel(ContextPack? pack) => pack?.ContextPackId == 0;

    public (string? cachedPrefix, string querySuffix) SplitForCaching(string fullText)
    {
        // Framed by line ends so a "=====" line at either end still counts as the delimiter.
        string text = "\n" + (fullText ?? string.Empty).Replace("\r\n", "\n").Trim() + "\n";

        // This is true only when the input was null, empty or whitespace, because the framing adds
        // nothing but two newlines.
        if (string.IsNullOrWhiteSpace(text))
        {
            return (null, string.Empty);
        }

        int delimiterIndex = text.IndexOf(CacheDelimiter, StringComparison.Ordinal);

        if (delimiterIndex < 0)
        {
            // No delimiter – entire text is just a suffix
            return (null, text.Trim());
        }

        // Example: "A\r\n=====\r\nB" becomes "\nA\n=====\nB\n". The delimiter starts at index 2,
        // so the prefix is "A" and the suffix is "B". Only the first delimiter splits the text;
        // any later one stays inside the suffix.
        string? prefix = text[..delimiterIndex].Trim();
        string suffix = text[(delimiterIndex + CacheDelimiter.Length)..].Trim();

        // Text that begins with a "=====" line leaves an empty prefix, which is reported as null
        // so callers see no cacheable part.
        if (string.IsNullOrWhiteSpace(prefix))
        {
            prefix = null;
        }

        return (prefix, suffix);
    }

    /// <summary>
    /// Lowercases ProviderModelId, or Id when that is null, and matches substrings in order. For
    /// example, "x-haiku-3-5" misses the first two checks and returns 2048, while an id matching
    /// none of them gets 1024.
    /// </summary>
    public int GetMinimumCacheableTokens(LlmModel model)
    {
        string id = model.ProviderModelId?.ToLowerInvariant()
                    ?? model.Id.ToLowerInvariant();

        // Per-family minimum thresholds
        if (id.Contains("opus-4-5") || id.Contains("opus-4.5")) return 4096;
        if (id.Contains("haiku-4-5") || id.Contains("haiku-4.5")) return 4096;
        if (id.Contains("haiku-3-5") || id.Contains("haiku-3.5") || id.Contains("haiku-3")) return 2048;

        return 1024; // default for Sonnet & most others
    }

    // ------------------------------------------------------------------
    // Load / Store / Archive – we use the same SQLite database
    // ------------------------------------------------------------------

    public async Task<IReadOnlyList<ContextPack>> LoadActivePacksAsync(CancellationToken ct = default)
    {
        await using LlmContext db = await contextFactory.CreateDbContextAsync(ct);

        // Results are untracked and sorted by name, and archived packs are left out.
        return await db.Set<ContextPack>()
                       .AsNoTracking()
                       .Where(p => !p.IsArchived)
                       .OrderBy(p => p.Name)
                       .ToListAsync(ct);
    }

    /// <summary>
    /// Used by the UI when the sentinel (“Create a new cache…”) is chosen.
    /// Creates or reuses (by content hash) a non-archived pack.
    /// </summary>
    public async Task<ContextPack?> UpsertFromPromptAsync(
        string prefix,
        LlmModel model,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(prefix))
        {
            return null;
        }

        // The trim and line-end normalisation make text that differs only in CRLF endings or outer
        // whitespace hash the same.
        string canonical = prefix.Trim().Replace("\r\n", "\n");
        string hash = ComputeSha256Hex(canonical);

        await using LlmContext db = await contextFactory.CreateDbContextAsync(ct);

        // Only non-archived packs are reused. If the only pack with this hash is archived, a new
        // pack with the same hash is inserted.
        ContextPack? existing = await db.Set<ContextPack>()
                                        .FirstOrDefaultAsync(p => p.ContentHash == hash && !p.IsArchived, ct);

        if (existing != null)
        {
            return existing;
        }

        ContextPack pack = new()
        {
            Name = $"Cached prefix {DateTime.Now:yyyy-MM-dd HH:mm}",
            Description = "Created from prompt delimiter split",
            Provider = model.Provider,
            ModelFamily = model.Family,
            ContentCanonical = canonical,
            ContentHash = hash,
            EstimatedTokens = 0,
            IsArchived = false,
            CreatedUtc = DateTime.UtcNow,
            UpdatedUtc = DateTime.UtcNow
        };

        db.Add(pack);
        await db.SaveChangesAsync(ct);

        return pack;
    }

    public async Task ArchivePacksAsync(IEnumerable<int> packIds, CancellationToken ct = default)
    {
        // The ids are materialised once so the sequence is enumerated a single time and the
        // Contains call below can be translated into a SQL IN list.
        List<int> idList = packIds.ToList();
        if (idList.Count == 0)
        {
            return;
        }

        await using LlmContext db = await contextFactory.CreateDbContextAsync(ct);

        // Ids that don't exist or are already archived are not loaded, so they are silently
        // skipped.
        List<ContextPack> toArchive = await db.Set<ContextPack>()
                                             .Where(p => idList.Contains(p.ContextPackId) && !p.IsArchived)
                                             .ToListAsync(ct);

        foreach (ContextPack pack in toArchive)
        {
            pack.IsArchived = true;
            pack.UpdatedUtc = DateTime.UtcNow;
        }

        // When nothing matched, the save round trip is skipped.
        if (toArchive.Count > 0)
        {
            await db.SaveChangesAsync(ct);
        }
    }


    /// <summary>
    /// Returns 64 uppercase hex characters for the UTF-8 bytes of the input, which fits the
    /// ContentHash column length.
    /// </summary>
    private static string ComputeSha256Hex(string input)
    {
        using SHA256 sha = SHA256.Create();
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(input);
        byte[] hash = sha.ComputeHash(bytes);
        return Convert.ToHexString(hash);
    }
}
