/*
 * Holds an API key with its id and type; only ApiKey is reassignable.
 */
namespace LlmHelper.Core;
public class ApiInformation
{
    public int ApiInformationId { get; init; }

    // The secret.
    public string? ApiKey { get; set; }

    public string? ApiType { get; init; }
}
