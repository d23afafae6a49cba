/*
 * Maps the ApiInformation entity, with ApiInformationId as the key, ApiKey required, and ApiType
 * required and at most 255 characters.
 */
namespace LlmHelper.Data;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using LlmHelper.Core;


public sealed class ApiInformationConfiguration : IEntityTypeConfiguration<ApiInformation>
{
    public void Configure(EntityTypeBuilder<ApiInformation> builder)
    {
        builder.HasKey(a => a.ApiInformationId);
        builder.Property(a => a.ApiKey).IsRequired();
        builder.Property(a => a.ApiType).IsRequired().HasMaxLength(255);
    }
}
