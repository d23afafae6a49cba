/*
 * Gives EF Core design-time tools, such as migrations, a context on the default SQLite file; the
 * args are ignored.
 */
namespace LlmHelper.Data;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;


public sealed class LlmContextFactory : IDesignTimeDbContextFactory<LlmContext>
{
    public LlmContext CreateDbContext(string[] args)
    {
        DbContextOptionsBuilder<LlmContext> builder = new();
        builder.UseSqlite(LlmContext.GetDefaultConnectionString());
        return new LlmContext(builder.Options);
    }
}
