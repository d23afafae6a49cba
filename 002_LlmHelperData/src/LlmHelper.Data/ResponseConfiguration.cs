/*
 * Maps Response rows with Content required and TokenCount and CitationsJson as plain columns; the
 * link to Query is set in QueryConfiguration.
 */
namespace LlmHelper.Data;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using LlmHelper.Core;


public sealed class ResponseConfiguration : IEntityTypeConfiguration<Response>
{
    public void Configure(EntityTypeBuilder<Response> builder)
    {
        builder.HasKey(r => r.ResponseId);
        builder.Property(r => r.TokenCount);
        builder.Property(r => r.Content).IsRequired();
        builder.Property(r => r.CitationsJson);
    }
}
