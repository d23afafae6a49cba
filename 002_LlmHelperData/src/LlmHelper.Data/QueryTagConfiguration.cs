/*
 * Maps the many-to-many join between Query and Tag as an entity of its own.
 */
namespace LlmHelper.Data;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using LlmHelper.Core;


public sealed class QueryTagConfiguration : IEntityTypeConfiguration<QueryTag>
{
    public void Configure(EntityTypeBuilder<QueryTag> builder)
    {
        // Composite key – no surrogate key needed
        builder.HasKey(qt => new { qt.QueryId, qt.TagId });

        // Deleting a Query or a Tag removes its join rows through these cascades and leaves the
        // other side intact.
        builder.HasOne<Query>(qt => qt.Query)
               .WithMany(q => q.QueryTags)
               .HasForeignKey(qt => qt.QueryId)
               .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne<Tag>(qt => qt.Tag)
               .WithMany(t => t.QueryTags)
               .HasForeignKey(qt => qt.TagId)
               .OnDelete(DeleteBehavior.Cascade);

        // Helpful index for reverse lookups:
        builder.HasIndex(qt => qt.TagId);
    }
}
