/*
 * Synthesizes speech through the Azure Speech REST service and lists the voices it offers.
 * Credentials come from an injected async delegate that is invoked again on every call, so a
 * changed key or region takes effect without rebuilding the provider. Validate reports request
 * problems as messages without throwing. SynthesizeAsync turns a request into SSML via BuildSsml,
 * posts it with the subscription key, and returns raw 24 kHz 16-bit mono PCM. Cost is character
 * count times a per-million rate picked by whether the voice name contains "HD".
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LlmHelper.Core.Audio.Providers;

/// <summary>Azure Speech key + region (the REST endpoint lives at <c>{region}.tts.speech.microsoft.com</c>).</summary>
public sealed record AzureSpeechCredentials(string Key, string Region);

/// <summary>
/// Azure Speech Service text-to-speech (cognitive services REST). The other half of the Azure Speech
/// resource the transcription helper uses - usually the same key + region. Pay-as-you-go:
/// $15 per 1M characters for the neural standard voices, $22/1M for the "HD"-suffixed ones.
/// Hundreds of voices across many languages; many have expressive styles (cheerful, sad, whispering...)
/// passed as <c>style=</c> and rendered via express-as SSML when the voice supports them.
/// </summary>
public sealed class AzureTtsProvider : ITtsProvider
{
    private readonly HttpClient http;
    /// <summary>
    /// A null result means no key is configured: HasCredentialsAsync reports false, and synthesis
    /// and voice listing throw through RequireCredentialsAsync.
    /// </summary>
    private readonly System.Func<CancellationToken, Task<AzureSpeechCredentials?>> credentials;

    public const string Neural = "neural";
    /// <summary>
    /// This header value must agree with the TtsResult built in SynthesizeAsync (Pcm16 at 24000
    /// Hz); changing one without the other mislabels the returned audio.
    /// </summary>
    public const string OutputFormat = "raw-24khz-16bit-mono-pcm";

    public AzureTtsProvider(HttpClient http, System.Func<CancellationToken, Task<AzureSpeechCredentials?>> credentials)
    {
        this.http = http;
        this.credentials = credentials;
        // Only one model entry exists, and Validate accepts just this id (any casing) or an empty
        // model.
        Models =
        [
            new TtsModelInfo(Neural, "Azure neural voices (hundreds, many languages). style= is an " +
                "express-as style the voice lists (cheerful, sad, whispering...). HD voices (names with " +
                "'HD') bill at the HD rate.", true, true, "$15/1M chars ($22 HD)")
        ];
    }

    public string Id => "azure";
    public string DefaultModel => Neural;
    public IReadOnlyList<TtsModelInfo> Models { get; }

    public async Task<bool> HasCredentialsAsync(CancellationToken ct)
        => await credentials(ct).ConfigureAwait(false) is not null;

    public IReadOnlyList<string> Validate(TtsRequest request)
    {
        // Every check runs and appends its own message, so one call reports all problems; an empty
        // list means the request passed.
        var problems = new List<string>();
        if (!string.IsNullOrWhiteSpace(request.Model)
            && !request.Model.Equals(Neural, System.StringComparison.OrdinalIgnoreCase))
            problems.Add($"Azure model '{request.Model}' isn't supported here; use '{Neural}' (or leave model empty).");
        // Only the presence of a hyphen is checked: "en-US-AndrewNeural" passes, while "Andrew"
        // and a null or blank voice are reported.
        if (string.IsNullOrWhiteSpace(request.Voice) || !request.Voice.Contains('-'))
            problems.Add($"Azure voice '{request.Voice}' should be a voice short name like " +
                         "en-US-AndrewNeural (see list_voices).");
        // A null speed is skipped; the bounds are inclusive, so exactly 0.5 and 2.0 pass.
        if (request.Speed is { } speed && (speed < 0.5 || speed > 2.0))
            problems.Add($"Azure speed {speed.ToString(CultureInfo.InvariantCulture)} is out of range; use 0.5 to 2.0.");
        return problems;
    }

    /// <summary>
    /// Ordinal and case-sensitive, so a name containing only lowercase "hd" bills at the standard
    /// rate.
    /// </summary>
    private static bool IsHd(string voice) => voice.Contains("HD", System.StringComparison.Ordinal);

    /// <summary>
    /// Worked example: 1,000 characters on a non-HD voice gives 1000 × 15 / 1,000,000 = 0.015; on
    /// an HD voice 0.022. Length counts UTF-16 code units.
    /// </summary>
    public decimal EstimateUsd(TtsRequest request)
        => request.Text.Length * (IsHd(request.Voice) ? 22m : 15m) / 1_000_000m;

    /// <summary>
    /// Billing depends on characters alone, so the audio duration is ignored and the actual cost
    /// equals the estimate.
    /// </summary>
    public decimal ActualUsd(TtsRequest request, System.TimeSpan audioDuration) => EstimateUsd(request);

    /// <summary>
    /// Builds the SSML document for a request: <c>&lt;voice name&gt;</c> wrapping an optional
    /// <c>&lt;mstts:express-as style&gt;</c> and <c>&lt;prosody rate&gt;</c>. Text + style are escaped.
    /// </summary>
    public static string BuildSsml(TtsRequest request)
    {
        var language = string.IsNullOrWhiteSpace(request.Language) ? "en-US" : request.Language;
        // Escaping turns &, <, >, quotes and apostrophes into entities so the spoken text cannot
        // close or inject SSML elements.
        var inner = SecurityElement.Escape(request.Text) ?? string.Empty;

        // Speed 1.0 = 0% prosody rate adjustment
        if (request.Speed is { } speed && System.Math.Abs(speed - 1.0) > 0.001)
        {
            // Example: speed 1.25 gives "+25%" and 0.8 gives "-20%"; negative numbers already
            // carry their minus sign, so only non-negative ones get a "+".
            var pct = (int)System.Math.Round((speed - 1.0) * 100);
            var ratePct = (pct >= 0 ? "+" : string.Empty) + pct.ToString(CultureInfo.InvariantCulture) + "%";
            inner = $"<prosody rate=\"{ratePct}\">{inner}</prosody>";
        }

        // Applied after prosody so the nesting is voice, then express-as, then prosody, then text.
        if (!string.IsNullOrWhiteSpace(request.Style))
            inner = $"<mstts:express-as style=\"{SecurityElement.Escape(request.Style.Trim())}\">{inner}</mstts:express-as>";

        var sb = new StringBuilder();
        sb.Append("<speak version=\"1.0\" xmlns=\"http://www.w3.org/2001/10/synthesis\" " +
                  "xmlns:mstts=\"https://www.w3.org/2001/mstts\" xml:lang=\"")
          .Append(SecurityElement.Escape(language)).Append("\">")
          .Append("<voice name=\"").Append(SecurityElement.Escape(request.Voice)).Append("\">")
          .Append(inner)
          .Append("</voice></speak>");
        return sb.ToString();
    }

    public async Task<TtsResult> SynthesizeAsync(TtsRequest request, CancellationToken ct)
    {
        var creds = await RequireCredentialsAsync(ct).ConfigureAwait(false);
        var ssml = BuildSsml(request);
        var uri = new System.Uri($"https://{creds.Region}.tts.speech.microsoft.com/cognitiveservices/v1");
        // The factory builds a fresh HttpRequestMessage and content for each attempt, since an
        // HttpClient request message cannot be sent twice and a retry needs a new one.
        var audio = await TtsHttp.SendWithRetryAsync(http, () =>
        {
            var req = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = new StringContent(ssml, Encoding.UTF8, "application/ssml+xml")
            };
            req.Headers.Add("Ocp-Apim-Subscription-Key", creds.Key);
            req.Headers.Add("X-Microsoft-OutputFormat", OutputFormat);
            req.Headers.UserAgent.ParseAdd("LlmHelper-Audio");
            return req;
        }, "Azure", ct).ConfigureAwait(false);
        // The response bytes are returned unchanged as raw PCM with no container header.
        return new TtsResult(audio, TtsAudioFormat.Pcm16, 24000);
    }

    // ---- Voices ------------------------------------------------------------------------------

    public async Task<IReadOnlyList<TtsVoice>> ListVoicesAsync(string? model, CancellationToken ct)
    {
        var creds = await RequireCredentialsAsync(ct).ConfigureAwait(false);
        var uri = new System.Uri($"https://{creds.Region}.tts.speech.microsoft.com/cognitiveservices/voices/list");
        var json = await TtsHttp.SendWithRetryAsync(http, () =>
        {
            var req = new HttpRequestMessage(HttpMethod.Get, uri);
            req.Headers.Add("Ocp-Apim-Subscription-Key", creds.Key);
            return req;
        }, "Azure", ct).ConfigureAwait(false);

        // Tolerant parse of the array: ShortName, DisplayName, Locale, Gender, StyleList
        return ParseVoices(json);
    }

    public static IReadOnlyList<TtsVoice> ParseVoices(byte[] json)
    {
        // Invalid JSON makes Parse throw, and a root that is not an array makes EnumerateArray
        // throw.
        using var doc = JsonDocument.Parse(json);
        var voices = new List<TtsVoice>();
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            var shortName = GetStringProperty(e, "ShortName");
            // Entries without a string ShortName are skipped instead of failing the whole list.
            if (shortName is null) continue;
            // A missing or non-array StyleList yields an empty list; null or empty style strings
            // are dropped.
            var styles = e.TryGetProperty("StyleList", out var styleElement)
                         && styleElement.ValueKind == JsonValueKind.Array
                ? styleElement.EnumerateArray().Select(s => s.GetString() ?? string.Empty)
                              .Where(s => s.Length > 0).ToList()
                : new List<string>();
            // DisplayName falls back to the short name, while Locale and Gender stay null when
            // absent.
            voices.Add(new TtsVoice(shortName, GetStringProperty(e, "DisplayName") ?? shortName,
                GetStringProperty(e, "Locale"), GetStringProperty(e, "Gender"), styles));
        }
        return voices;
    }

    private async Task<AzureSpeechCredentials> RequireCredentialsAsync(CancellationToken ct)
        => await credentials(ct).ConfigureAwait(false)
           ?? throw new System.InvalidOperationException(
               "No Azure Speech key: save AzureSpeechKey and AzureRegion in TranscriptionHelper " +
               "(or Workbench → Transcription) first.");

    /// <summary>
    /// Returns null when the property is missing or is not a JSON string, for example a number or
    /// JSON null.
    /// </summary>
    internal static string? GetStringProperty(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
