/*
 * Maps local endpoint rows, requiring a Name of at most 100 characters and a BaseUrl of at most
 * 300.
 */
namespace LlmHelper.Data;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using LlmHelper.Core;


public sealed class LocalLlmEndpointConfiguration : IEntityTypeConfiguration<LocalLlmEndpoint>
{
    public void Configure(EntityTypeBuilder<LocalLlmEndpoint> builder)
    {
        builder.HasKey(e => e.LocalLlmEndpointId);
        builder.Property(e => e.Name).IsRequired().HasMaxLength(100);
        builder.Property(e => e.BaseUrl).IsRequired().HasMaxLength(300);
        // Because the index is unique, saving a second endpoint with the same BaseUrl fails in the
        // database.
        builder.HasIndex(e => e.BaseUrl).IsUnique();
    }
}
