/*
 * Opens a context on the default SQLite file and applies any pending migrations, creating the
 * database if it does not exist yet.
 */
namespace LlmHelper.Data;

using Microsoft.EntityFrameworkCore;

static public class LlmContextMigrations
{
    static public void ApplyMigrations()
    {
        using LlmContext db = new(new DbContextOptionsBuilder<LlmContext>()
                                                           .UseSqlite(LlmContext.GetDefaultConnectionString())
                                                           .Options);

        db.Database.Migrate();
    }
}
