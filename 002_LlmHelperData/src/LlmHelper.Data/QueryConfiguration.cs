/*
 * Maps Query rows: the required model and text, optional job, cache-token and grouping columns,
 * and a one-to-one link to Response.
 */
namespace LlmHelper.Data;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using LlmHelper.Core;


public sealed class QueryConfiguration : IEntityTypeConfiguration<Query>
{
    public void Configure(EntityTypeBuilder<Query> builder)
    {
        builder.HasKey(q => q.QueryId);
        builder.Property(q => q.ModelUsed).IsRequired().HasMaxLength(200);
        builder.Property(q => q.Text).IsRequired();
        builder.Property(q => q.TokenCount);
        builder.Property(q => q.CreatedUtc).IsRequired();
        builder.Property(q => q.Options).HasMaxLength(511);
        builder.Property(q => q.ExternalJobId).HasMaxLength(511);
        builder.Property(q => q.IsCompleted).IsRequired();
        // Indexed so that filtering on completion state does not need a full scan.
        builder.HasIndex(q => q.IsCompleted);

        builder.Property(q => q.CacheCreationInputTokens);
        builder.Property(q => q.CacheReadInputTokens);
        builder.Property(q => q.UncachedInputTokens);
        builder.Property(q => q.ContextPackId);
        // Indexed for lookups by pack. The pack relation itself is set in
        // ContextPackConfiguration, which nulls this column when its pack is deleted.
        builder.HasIndex(q => q.ContextPackId);

        builder.Property(q => q.ConversationId);
        builder.HasIndex(q => q.ConversationId);

        // The foreign key lives on Response, so each Response belongs to exactly one Query, and
        // deleting the Query deletes its Response.
        builder.HasOne(q => q.Response)
               .WithOne(r => r.Query)
               .HasForeignKey<Response>(r => r.QueryId)
               .OnDelete(DeleteBehavior.Cascade);
    }
}
