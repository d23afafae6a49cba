/*
 * Maps Tag rows with a required name of at most 100 characters, a color of at most 9, and a
 * required creation time.
 */
namespace LlmHelper.Data;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using LlmHelper.Core;


public sealed class TagConfiguration : IEntityTypeConfiguration<Tag>
{
    public void Configure(EntityTypeBuilder<Tag> builder)
    {
        builder.HasKey(t => t.TagId);

        builder.Property(t => t.Name).IsRequired().HasMaxLength(100);
        // Because the index is unique, two tags cannot share a name, and saving a duplicate fails
        // in the database.
        builder.HasIndex(t => t.Name).IsUnique();

        builder.Property(t => t.Color).HasMaxLength(9);      // "#AARRGGBB"
        builder.Property(t => t.CreatedUtc).IsRequired();
    }
}
