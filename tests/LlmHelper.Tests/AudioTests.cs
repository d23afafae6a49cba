/*
 * Tests the audio pipeline end to end. The script parser splits blocks and reports problems per
 * segment, and the cast resolver turns segments into TTS requests. The Azure provider builds SSML,
 * prices requests and calls its regional endpoints. HTTP retries, cache keys, speech-to-text
 * pricing and SRT output are also checked. Network calls go through a fake message handler, and
 * retry waits go through an injected delay, so no real service is contacted and no test actually
 * sleeps.
 */
using System.Net;
using System.Text;
using LlmHelper.Core.Audio;
using LlmHelper.Core.Audio.Providers;

namespace LlmHelper.Tests;

public class AudioTests
{
    private const string Script = """
        @Ana
        [[voice=en-US-AvaNeural; speed=1.25]]
        Hello there.
        Second line.
        =====

        =====
        [[silence=800]]
        =====
        [[speaker=Ben; pace=fast; speed=9]]
        Too fast.
        =====
        [[file=intro.wav]]
        ignored text
        =====
        Untagged line.
        """;

    [Fact]
    public void Parse_SplitsBlocks_ReadsSpeakersAndDirectives_AndReportsPerSegment()
    {
        var segments = ScriptParser.Parse(Script);

        // The five kinds, in order, are Ana's dialogue, the silence, Ben's line, the file, and the
        // untagged line. The empty block does not appear.
        Assert.Equal([SegmentKind.Dialogue, SegmentKind.Pause, SegmentKind.Dialogue, SegmentKind.File, SegmentKind.Dialogue], segments.Select(s => s.Kind));
        var ana = segments[0];
        // A tuple compares several fields in one assertion. The two text lines are joined with
        // Environment.NewLine, and SourceLine is the block's first line, 1.
        Assert.Equal(("Ana", "Hello there." + Environment.NewLine + "Second line.", 1.25, 1), (ana.Speaker, ana.Text, ana.GetDouble("speed"), ana.SourceLine));
        Assert.Equal("en-US-AvaNeural", ana.Get("voice"));
        Assert.Empty(ana.Errors);
        // A silence segment carries its value as a string and has empty text.
        Assert.Equal(("800", ""), (segments[1].Get("silence"), segments[1].Text));

        var ben = segments[2];
        Assert.Equal("Ben", ben.Speaker);
        // Both problems are on Ben's directive line, 10: the unknown 'pace' key and speed=9, which
        // is outside 0.25 to 4. Both are reported, and parsing does not stop at the first one.
        Assert.Equal(2, ben.Errors.Count);
        // StartsWith leaves room for any text after the sentence.
        Assert.StartsWith("Line 10: unknown directive 'pace'.", ben.Errors[0]);
        Assert.Equal("Line 10: speed=9 must be a number from 0.25 to 4.", ben.Errors[1]);

        Assert.Equal("", segments[3].Text);
        // Text after a file directive is dropped with a note, not an error, and the note cites the
        // directive's line, 13.
        Assert.Equal(["Line 13: text after a file directive is ignored."], segments[3].Notes);
        Assert.Null(segments[4].Speaker);
    }

    [Fact]
    public void Parse_ReportsMalformedHeadersAndEmptySegments()
    {
        // The lines are: 1 @A, 2 @B, 3 [[voice]], 4 Hi, 5 =====, 6 a directive with both file and
        // silence, 7 =====, 8 @C. Unlike an empty block, a block holding only a speaker still
        // becomes a segment, and it carries an error.
        var segments = ScriptParser.Parse("@A\n@B\n[[voice]]\nHi\n=====\n[[file=a.wav; silence=5]]\n=====\n@C\n");

        Assert.Equal(["Line 2: speaker given twice (@A and @B).", "Line 3: 'voice' should be key=value."], segments[0].Errors);
        Assert.Equal(["Line 6: a segment can't be both file= and silence=."], segments[1].Errors);
        Assert.Equal(["Line 8: segment has no text to speak."], segments[2].Errors);
    }

    [Fact]
    public void Resolve_CastsEachLine_WithOverridesAndErrors()
    {
        var settings = new AudioProjectSettings
        {
            Cast =
            [
                new CastMember { Name = "Ana", Provider = "azure", Model = "neural", Voice = "en-US-AvaNeural", Speed = 0.9 },
                new CastMember { Name = "Ben", Provider = "azure", Voice = "en-US-AndrewNeural", Style = "calm", IsDefault = true },
            ],
            Language = "en-GB",
        };
        var script = "@Ana\n[[style=cheerful; lang=de-DE]]\nHi\n=====\nPlain\n=====\n@Zed\nWho?\n=====\n[[provider=OpenAI]]\nSwitch\n" +
                     "=====\n[[provider=openai; voice=marin; speed=1.5]]\nSwitched\n=====\n[[silence=300]]";

        // The six segments resolve in order: Ana, the untagged Plain, Zed, the OpenAI line without
        // a voice, the openai line with a voice, and the silence.
        var resolved = CastResolver.Resolve(ScriptParser.Parse(script), settings);

        // Directives override the cast member. Style becomes cheerful and the language becomes
        // de-DE instead of the project's en-GB, while the model, voice and speed 0.9 come from
        // Ana's entry.
        Assert.Equal(new TtsRequest("azure", "neural", "en-US-AvaNeural", "Hi", "cheerful", 0.9, "de-DE"), resolved[0].Request);
        // An untagged line goes to Ben as the IsDefault member. He has no model, so Model is "",
        // Speed stays null, and the language falls back to the project's en-GB.
        Assert.Equal(new TtsRequest("azure", "", "en-US-AndrewNeural", "Plain", "calm", null, "en-GB"), resolved[1].Request);
        Assert.True(resolved[2].IsBlocked);
        Assert.Null(resolved[2].Request);
        // An unknown speaker blocks the line without building a request. The error lists the cast
        // names in order.
        Assert.Equal("Line 7: speaker 'Zed' isn't in the cast (Ana, Ben).", resolved[2].Errors.Single());
        // The provider is lowercased, so OpenAI reads as openai. Switching provider without a
        // voice is blocked because Ben's voice belongs to azure.
        Assert.Equal("Line 10: provider=openai also needs voice= (the cast voice belongs to azure).", resolved[3].Errors.Single());
        // Given a voice, the switch goes through. Ben's style calm is kept and the directive's
        // speed 1.5 is used.
        Assert.Equal(new TtsRequest("openai", "", "marin", "Switched", "calm", 1.5, "en-GB"), resolved[4].Request);
        Assert.False(resolved[4].IsBlocked);
        Assert.Null(resolved[5].Member);
        // With an empty cast, a member named Narrator is supplied.
        Assert.Equal("Narrator", CastResolver.Resolve(ScriptParser.Parse("Hi"), new AudioProjectSettings()).Single().Member!.Name);
    }

    [Fact]
    public void Azure_ValidatesEstimatesAndBuildsEscapedSsml()
    {
        var azure = new AzureTtsProvider(new HttpClient(), _ => Task.FromResult<AzureSpeechCredentials?>(null));
        var request = new TtsRequest("azure", "", "en-US-AvaNeural", "Fish & <chips>", "cheerful", 0.8, null);

        // The ampersand and angle brackets are escaped. Speed 0.8 becomes rate -20%, from (0.8 −
        // 1) × 100. With no language set, xml:lang is en-US here.
        Assert.Equal("<speak version=\"1.0\" xmlns=\"http://www.w3.org/2001/10/synthesis\" xmlns:mstts=\"https://www.w3.org/2001/mstts\" xml:lang=\"en-US\">" +
                     "<voice name=\"en-US-AvaNeural\"><mstts:express-as style=\"cheerful\"><prosody rate=\"-20%\">Fish &amp; &lt;chips&gt;</prosody></mstts:express-as></voice></speak>",
            AzureTtsProvider.BuildSsml(request));
        // At speed 1.0 the prosody element is left out entirely.
        Assert.DoesNotContain("prosody", AzureTtsProvider.BuildSsml(request with { Speed = 1.0 }));
        Assert.Empty(azure.Validate(request));
        // Model hd, voice Ava and speed 3 together produce three problems.
        Assert.Equal(3, azure.Validate(new TtsRequest("azure", "hd", "Ava", "x", null, 3, null)).Count);
        // "Fish & <chips>" is 14 characters, priced at 15 USD per million. The count uses the raw
        // text, not the longer escaped SSML.
        Assert.Equal(14 * 15m / 1_000_000m, azure.EstimateUsd(request));
        // A voice name containing DragonHD is priced at 22 USD per million characters instead.
        Assert.Equal(14 * 22m / 1_000_000m, azure.EstimateUsd(request with { Voice = "en-US-Ava:DragonHDLatestNeural" }));
    }

    [Fact]
    public void ParseVoices_ReadsShortNamesAndStyles_SkippingEntriesWithout()
    {
        // The middle entry has no ShortName and is skipped. The last has no DisplayName, so its
        // ShortName is used in its place. The empty style string is dropped.
        var json = """[{"ShortName":"en-US-AvaNeural","DisplayName":"Ava","Locale":"en-US","Gender":"Female","StyleList":["cheerful",""]},{"DisplayName":"nameless"},{"ShortName":"de-DE-KatjaNeural"}]""";

        var voices = AzureTtsProvider.ParseVoices(Encoding.UTF8.GetBytes(json));

        Assert.Equal(2, voices.Count);
        Assert.Equal(("en-US-AvaNeural", "Ava", "en-US", "Female"), (voices[0].Id, voices[0].DisplayName, voices[0].Language, voices[0].Gender));
        Assert.Equal(["cheerful"], voices[0].Styles);
        Assert.Equal(("de-DE-KatjaNeural", "de-DE-KatjaNeural", 0), (voices[1].Id, voices[1].DisplayName, voices[1].Styles.Count));
    }

    [Fact]
    public async Task Azure_SynthesizesThroughTheRegionsEndpoint_AndListsVoices()
    {
        // POST requests (synthesis) get four audio bytes back. Any other request gets a one-voice
        // JSON list.
        var server = new FakeServer((request, _) => request.Method == HttpMethod.Post
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([1, 0, 2, 0]) }
            : FakeServer.Json("""[{"ShortName":"en-US-AvaNeural","Locale":"en-US"}]"""));
        var azure = new AzureTtsProvider(new HttpClient(server), _ => Task.FromResult<AzureSpeechCredentials?>(new("key-1", "westeurope")));
        var request = new TtsRequest("azure", "", "en-US-AvaNeural", "Hello", null, null, "en-US");

        var result = await azure.SynthesizeAsync(request, CancellationToken.None);

        Assert.Equal([1, 0, 2, 0], result.Audio);
        Assert.Equal((TtsAudioFormat.Pcm16, 24000), (result.Format, result.SampleRate));
        // The region westeurope becomes the host name of both the synthesis and voice-list URLs.
        Assert.Equal("https://westeurope.tts.speech.microsoft.com/cognitiveservices/v1", server.Last.RequestUri!.ToString());
        Assert.Equal(["key-1"], server.Last.Headers.GetValues("Ocp-Apim-Subscription-Key"));
        Assert.Equal(["raw-24khz-16bit-mono-pcm"], server.Last.Headers.GetValues("X-Microsoft-OutputFormat"));
        // The request body is exactly the SSML that BuildSsml produces for the same request.
        Assert.Equal(AzureTtsProvider.BuildSsml(request), server.LastBody.GetString());

        var voices = await azure.ListVoicesAsync(null, CancellationToken.None);
        Assert.Equal("en-US-AvaNeural", voices.Single().Id);
        Assert.Equal("https://westeurope.tts.speech.microsoft.com/cognitiveservices/voices/list", server.Last.RequestUri!.ToString());
    }

    [Fact]
    public async Task Azure_WithoutCredentials_RefusesBeforeCalling()
    {
        // The handler throws if it is ever called. The empty Seen list then shows that missing
        // credentials are detected before any request is made.
        var server = new FakeServer((_, _) => throw new InvalidOperationException("no call expected"));
        var azure = new AzureTtsProvider(new HttpClient(server), _ => Task.FromResult<AzureSpeechCredentials?>(null));

        Assert.False(await azure.HasCredentialsAsync(CancellationToken.None));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => azure.SynthesizeAsync(new TtsRequest("azure", "", "en-US-AvaNeural", "Hi", null, null, null), CancellationToken.None));
        Assert.StartsWith("No Azure Speech key", error.Message);
        Assert.Empty(server.Seen);
    }

    [Fact]
    public async Task TtsHttp_RetriesRateLimitsAndServerErrors_AndExplainsAuthFailures()
    {
        // The first send gets 429, then 502, then 200. The second send gets 401 right away, which
        // is not retried.
        var statuses = new Queue<HttpStatusCode>([HttpStatusCode.TooManyRequests, HttpStatusCode.BadGateway, HttpStatusCode.OK, HttpStatusCode.Unauthorized]);
        var server = new FakeServer((_, _) =>
        {
            var response = new HttpResponseMessage(statuses.Dequeue()) { Content = new StringContent("audio") };
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(7));
            return response;
        });
        var waits = new List<TimeSpan>();
        // The injected delay records each wait and returns at once, so the test never actually
        // sleeps.
        Task Delay(TimeSpan wait, CancellationToken _) { waits.Add(wait); return Task.CompletedTask; }
        // A factory builds a new message for every attempt, because HttpClient refuses to send the
        // same HttpRequestMessage twice.
        HttpRequestMessage Build() => new(HttpMethod.Get, "https://tts.test/");

        Assert.Equal("audio"u8.ToArray(), await TtsHttp.SendWithRetryAsync(new HttpClient(server), Build, "Azure", CancellationToken.None, Delay));
        Assert.Equal([TimeSpan.FromSeconds(7), TimeSpan.FromSeconds(4)], waits); // Retry-After, then the second attempt's backoff

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => TtsHttp.SendWithRetryAsync(new HttpClient(server), Build, "Azure", CancellationToken.None, Delay));
        // The 401 message names the provider and the status, adds an API-key hint, and ends with
        // the response body.
        Assert.Equal("Azure TTS failed: 401 Unauthorized (check the API key): audio", error.Message);
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
    }

    [Fact]
    public void AudioCacheKey_IsStable_IgnoresProviderCase_AndChangesWithTheText()
    {
        var request = new TtsRequest("Azure", "", "en-US-AvaNeural", "Hi", null, null, "en-US");
        var key = AudioCacheKey.Compute(request, "neural");

        // The key is 64 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{64}$", key);
        // Changing the case of the provider or model gives the same key.
        Assert.Equal(key, AudioCacheKey.Compute(request with { Provider = "azure" }, "NEURAL"));
        Assert.NotEqual(key, AudioCacheKey.Compute(request with { Text = "Hi!" }, "neural"));
        // A null speed and a speed of 1.0 give different keys, so a file cached for one is not
        // reused for the other.
        Assert.NotEqual(key, AudioCacheKey.Compute(request with { Speed = 1.0 }, "neural"));
    }

    [Fact]
    public void SttCost_PricesTheNamedOrDefaultModel_AndSrtWriterNumbersNonEmptyCues()
    {
        var stt = new FakeStt();
        // An empty model name falls back to the default, small, at 0.6 per minute, so 2.5 minutes
        // costs 1.5.
        Assert.Equal(1.5m, SttCost.Estimate(stt, "", TimeSpan.FromMinutes(2.5)));
        // BIG matches big without regard to case: 3 per minute × 1 minute = 3. An unknown model is
        // priced at 0.
        Assert.Equal(3m, SttCost.Estimate(stt, "BIG", TimeSpan.FromMinutes(1)));
        Assert.Equal(0m, SttCost.Estimate(stt, "other", TimeSpan.FromMinutes(1)));

        // The whitespace-only cue is skipped, so the numbering goes on as 1 and 2. Text is trimmed
        // and the speaker is prefixed as "Ana: ".
        var srt = SrtWriter.Write([new SttSegment(0.5, 2.25, " Hi "), new SttSegment(3, 3, "  "), new SttSegment(3661.0005, 3600, "Bye", "Ana")]);

        // A start of 3661.0005 seconds rounds to 01:01:01,001. The end, 3600, lies before the
        // start, so it is written equal to the start.
        Assert.Equal("1\n00:00:00,500 --> 00:00:02,250\nHi\n\n2\n01:01:01,001 --> 01:01:01,001\nAna: Bye\n\n", srt);
    }

    /// <summary>
    /// This fake gives SttCost two priced models, with small as the default.
    /// </summary>
    private sealed class FakeStt : ISttProvider
    {
        public string DefaultModel => "small";
        public IReadOnlyList<SttModelInfo> Models { get; } = [new("small", "", true, 0.6m), new("big", "", true, 3m)];
    }
}
