using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace LlmHelper.Core.Audio;

/// <summary>One TTS result: the audio bytes plus how to play them.</summary>
public sealed record TtsResult(byte[] Audio, TtsAudioFormat Format, int SampleRate);

/// <summary>A voice a provider offers.</summary>
public sealed record TtsVoice(
    string                    Id,           // what you pass as voice=
    string                    DisplayName,
    string?                   Language,
    string?                   Gender,
    IReadOnlyList<string>     Styles);      // Azure express-as styles; [] when none

/// <summary>One of a provider's synthesis models.</summary>
public sealed record TtsModelInfo(
    string  Id,
    string  Description,
    bool    SupportsStyle,
    bool    SupportsSpeed,
    string? Pricing);

/// <summary>
/// Stable cache key for synthesized audio: v1, provider, model, voice, language, style, speed and text
/// joined by U+001F -> sha256 hex. Deterministic so repeat phrases hit the cache.
/// </summary>
public static class AudioCacheKey
{
    public const int Version = 1;

    public static string Compute(TtsRequest request, string resolvedModel)
    {
        var raw = string.Join('\u001f',
            "v" + Version.ToString(CultureInfo.InvariantCulture),
            request.Provider.ToLowerInvariant(),
            resolvedModel.ToLowerInvariant(),
            request.Voice,
            request.Language,
            request.Style ?? string.Empty,
            request.Speed?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty,
            request.Text);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }
}

/// <summary>
/// Shared HTTP retry/backoff for TTS calls (honors 429 Retry-After).
/// </summary>
public static class TtsHttp
{
    /// <summary>
    /// Builds a fresh request per attempt (HttpRequestMessage can't be resent), retries transient
    /// failures with capped backoff, and returns the audio bytes. Non-success responses throw
    /// HttpRequestException with body snippet + reason.
    /// </summary>
    public static async System.Threading.Tasks.Task<byte[]> SendWithRetryAsync(
        HttpClient http,
        System.Func<HttpRequestMessage> build,
        string providerName,
        CancellationToken ct,
        System.Func<System.TimeSpan, CancellationToken, System.Threading.Tasks.Task>? delay = null)
    {
        delay ??= System.Threading.Tasks.Task.Delay;
        for (var attempt = 1; ; attempt++)
        {
            HttpResponseMessage? response;
            using (var request = build())
            {
                try
                {
                    response = await http.SendAsync(request, ct).ConfigureAwait(false);
                }
                catch (HttpRequestException) when (attempt < 5)
                {
                    await delay(Backoff(attempt, null), ct).ConfigureAwait(false);
                    continue;
                }
                catch (System.Threading.Tasks.TaskCanceledException) when (!ct.IsCancellationRequested && attempt < 5)
                {
                    // Client-side timeout (not caller cancellation) - treat as transient
                    await delay(Backoff(attempt, null), ct).ConfigureAwait(false);
                    continue;
                }
            }

            using (response)
            {
                if (response.IsSuccessStatusCode)
                    return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);

                // Transient: 429 or 5xx -> back off (honoring Retry-After) and retry
                var status = (int)response.StatusCode;
                if ((status == 429 || status >= 500) && attempt < 5)
                {
                    await delay(Backoff(attempt, response.Headers.RetryAfter?.Delta), ct).ConfigureAwait(false);
                    continue;
                }

                var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (body.Length > 400) body = body[..400] + "...";
                // 401/403 = almost always a bad/expired key - tell the user instead of raw HTTP codes.
                var hint = status == 401 || status == 403 ? " (check the API key)" : string.Empty;
                throw new HttpRequestException(
                    $"{providerName} TTS failed: {status} {response.ReasonPhrase}{hint}: {body}",
                    null, response.StatusCode);
            }
        }
    }

    private static System.TimeSpan Backoff(int attempt, System.TimeSpan? retryAfter)
    {
        if (retryAfter is { } ra && ra > System.TimeSpan.Zero) return ra > System.TimeSpan.FromSeconds(60)
            ? System.TimeSpan.FromSeconds(60) : ra;
        var seconds = System.Math.Min(30, System.Math.Pow(2, attempt)); // 2,4,8,16,30
        return System.TimeSpan.FromSeconds(seconds);
    }
}
