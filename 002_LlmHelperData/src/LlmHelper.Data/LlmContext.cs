/*
 * An EF Core context over SQLite that exposes one set per entity and builds its model from every
 * IEntityTypeConfiguration class in this assembly. When no options are injected, it falls back to
 * a database file under the user's application-data folder.
 */
namespace LlmHelper.Data;

using System;
using System.IO;
using Microsoft.EntityFrameworkCore;
using LlmHelper.Core;


public sealed class LlmContext : DbContext
{
    public const string ProgramName = "LlmHelper";

    public LlmContext(DbContextOptions<LlmContext> options) : base(options)
    {
    }

    public DbSet<Query> Queries => Set<Query>();
    public DbSet<Response> Responses => Set<Response>();
    public DbSet<ApiInformation> ApiInformations => Set<ApiInformation>();
    public DbSet<LocalLlmEndpoint> LocalLlmEndpoints => Set<LocalLlmEndpoint>();
    public DbSet<ContextPack> ContextPacks => Set<ContextPack>();
    public DbSet<Tag> Tags => Set<Tag>();
    public DbSet<QueryTag> QueryTags => Set<QueryTag>();

    public static string GetDefaultConnectionString()
    {
        string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string folder = Path.Combine(root, ProgramName);
        // Creates the folder if it is missing, so every call has this side effect even when only
        // the string is wanted.
        Directory.CreateDirectory(folder);
        string dbPath = Path.Combine(folder, "LlmHelper.db");
        return $"Data Source={dbPath}";
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Options passed in through the constructor win; the default file is used only when
        // nothing else configured a provider.
        if (!optionsBuilder.IsConfigured)
        {
            optionsBuilder.UseSqlite(GetDefaultConnectionString());
        }
    }

    protected override void OnModelCreating(ModelBuilder mb)
    {
        mb.ApplyConfigurationsFromAssembly(typeof(LlmContext).Assembly);
    }
}
