/*
 * Maps ContextPack rows: the key, required and length-capped text columns, and indexes on Name and
 * ContentHash. It also sets up a one-to-many link to Query whose delete rule detaches the queries
 * instead of deleting them.
 */
namespace LlmHelper.Data;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using LlmHelper.Core;


public sealed class ContextPackConfiguration : IEntityTypeConfiguration<ContextPack>
{
    public void Configure(EntityTypeBuilder<ContextPack> builder)
    {
        builder.HasKey(c => c.ContextPackId);

        builder.Property(c => c.Name)
               .IsRequired()
               .HasMaxLength(200);

        builder.Property(c => c.Description)
               .HasMaxLength(2000);

        builder.Property(c => c.Provider);   // LlmProvider?

        builder.Property(c => c.ModelFamily)
               .HasMaxLength(200);

        builder.Property(c => c.ContentCanonical)
               .IsRequired();

        // A length of 64 fits the hex SHA-256 string that ContextPackService stores: 32 bytes at
        // two characters each.
        builder.Property(c => c.ContentHash)
               .IsRequired()
               .HasMaxLength(64);

        builder.Property(c => c.EstimatedTokens);
        builder.Property(c => c.IsArchived).IsRequired();
        builder.Property(c => c.CreatedUtc).IsRequired();
        builder.Property(c => c.UpdatedUtc).IsRequired();

        builder.HasIndex(c => c.Name);
        // UpsertFromPromptAsync finds a reusable pack by this hash, so the index serves that
        // lookup; it is not unique, because an archived pack and a live pack can share a hash.
        builder.HasIndex(c => c.ContentHash);

        // One‑to‑many: ContextPack → Query (no navigation property on Query side)
        builder.HasMany(c => c.Queries)
               .WithOne()
               .HasForeignKey(q => q.ContextPackId)
               .OnDelete(DeleteBehavior.SetNull);
    }
}
