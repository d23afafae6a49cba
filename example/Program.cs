// The caller's part: wires LlmHelper.Core and LlmHelper.Data together the way a program does and runs each step once.
using System.Text;
using LlmHelper.Core;
using LlmHelper.Core.Audio;
using LlmHelper.Core.Audio.Providers;
using LlmHelper.Core.ProviderLlmService;
using LlmHelper.Core.ProviderLlmService.Abstractions;
using LlmHelper.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TokenCounter = LlmHelper.Core.ProviderLlmService.LlmHelper;

// The first argument is the prompt and is required. A second argument, if present, is a speech
// script path.
if (args.Length == 0)
{
    Console.WriteLine("usage: LlmHelper.Example \"<prompt, optionally shared context, a ===== line, then the question>\" [script.txt]");
    // Exit code 1 signals missing arguments. A normal run returns 0 at the end.
    return 1;
}

// CreateDirectory does nothing if the folder already exists, so a rerun overwrites the files
// inside it.
var output = Directory.CreateDirectory("example-output").FullName;
Console.WriteLine($"Output folder: {output}");

var services = new ServiceCollection();
services.AddHttpClient();
services.AddHttpClient("OpenAI");
services.AddHttpClient("Ollama");
// Perplexity requests resolve relative paths against the configured base address.
services.AddHttpClient("Perplexity", c => c.BaseAddress = new Uri("https://api.perplexity.ai/"));
services.AddDbContextFactory<LlmContext>(o => o.UseSqlite(LlmContext.GetDefaultConnectionString()));
// The services get their keys from this class, which reads environment variables.
services.AddSingleton<IApiKeyProvider, EnvironmentKeys>();
services.AddSingleton<OpenAiLlmService>().AddSingleton<PerplexityLlmService>().AddSingleton<OllamaLlmService>().AddSingleton<OllamaModelDiscovery>();
services.AddSingleton<IContextPackService, ContextPackService>().AddSingleton<ITagService, TagService>().AddSingleton<IQuerySearchService, QuerySearchService>();
// The credential callback returns null unless both AZURE_SPEECH_KEY and AZURE_SPEECH_REGION are
// set.
services.AddSingleton(sp => new AzureTtsProvider(sp.GetRequiredService<IHttpClientFactory>().CreateClient(), _ => Task.FromResult(
    Environment.GetEnvironmentVariable("AZURE_SPEECH_KEY") is { } key && Environment.GetEnvironmentVariable("AZURE_SPEECH_REGION") is { } region
        ? new AzureSpeechCredentials(key, region) : null)));
var sp = services.BuildServiceProvider();
var dbFactory = sp.GetRequiredService<IDbContextFactory<LlmContext>>();

// Migrations run before any service touches the database, so the tables from the initial schema
// exist by then.
LlmContextMigrations.ApplyMigrations();
Console.WriteLine($"Database ready: {LlmContext.GetDefaultConnectionString()}");

// This same model is used both to upsert the pack and as the first OpenAI call.
var gpt = new LlmModel { Id = "openai::gpt-4o-mini", DisplayName = "GPT-4o mini", ProviderModelId = "gpt-4o-mini", Provider = LlmProvider.OpenAi, IsChat = true };
var packs = sp.GetRequiredService<IContextPackService>();
// When SplitForCaching finds no shared prefix, the prefix is null and no pack is stored. Queries
// saved later then have a null ContextPackId.
var (prefix, question) = packs.SplitForCaching(args[0]);
var pack = prefix is null ? null : await packs.UpsertFromPromptAsync(prefix, gpt);
Console.WriteLine(pack is null ? "No shared context in the prompt." : $"Shared context stored as pack #{pack.ContextPackId}; active packs: {(await packs.LoadActivePacksAsync()).Count}.");
var tags = sp.GetRequiredService<ITagService>();
// The lookup compares names exactly. The tag is created only when it is absent, so reruns reuse it
// instead of hitting the unique name index.
var tag = (await tags.LoadAllTagsAsync()).FirstOrDefault(t => t.Name == "example") ?? await tags.CreateTagAsync("example", "#FF2E7D32");
// This start time is taken before any query is saved. The search at the end uses it as its lower
// bound, which leaves out rows from earlier runs.
var startedUtc = DateTime.UtcNow;
var answers = new StringBuilder($"# LlmHelper example\n\n**Question:** {question}\n");

// Ask captures question, pack, tag and answers from the surrounding code. It catches every
// exception, so one failing provider does not stop the others.
async Task Ask(IProviderLlmService service, LlmModel model, bool poll = false)
{
    try
    {
        // No options are passed, so the call sends no history and no attachments and uses the
        // default service tier.
        var result = await service.SendAsync(model, question);
        // Only callers that pass poll keep fetching, once per second, until the result no longer
        // reports a background job.
        while (poll && result.IsBackgroundJob)
        {
            Console.WriteLine($"  {model.DisplayName}: job {result.BackgroundJobId} is {result.BackgroundJobStatus}");
            await Task.Delay(TimeSpan.FromSeconds(1));
            result = await service.GetBackgroundResponseAsync(result.BackgroundJobId!);
        }
        Console.WriteLine($"{model.DisplayName} ({result.PromptTokens} in, {result.CompletionTokens} out):\n{result.Content}\n");
        await using var db = await dbFactory.CreateDbContextAsync();
        // Prompt tokens go into UncachedInputTokens and the cache columns stay at 0. Null content
        // becomes "" because Responses.Content is NOT NULL.
        var query = new Query
        {
            ModelUsed = model.Id, Text = question, TokenCount = result.CompletionTokens, UncachedInputTokens = result.PromptTokens,
            ContextPackId = pack?.ContextPackId, CreatedUtc = DateTime.UtcNow, IsCompleted = true,
            Response = new Response { Content = result.Content ?? "", TokenCount = result.CompletionTokens, CitationsJson = result.CitationsJson },
        };
        db.Queries.Add(query);
        await db.SaveChangesAsync();
        // The tag is assigned only after SaveChangesAsync, because QueryId is filled in from the
        // database's generated key during the save.
        await tags.AssignTagAsync(query.QueryId, tag.TagId);
        // Only answers that succeed are appended, so a provider that fails leaves no section in
        // the Markdown.
        answers.Append($"\n## {model.DisplayName}\n\n{result.Content}\n");
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{model.DisplayName} failed: {ex.Message}\n");
    }
}

// Ollama: discover what the endpoint has, remember it, and talk to its first model.
var ollamaUrl = Environment.GetEnvironmentVariable("OLLAMA_URL") ?? "http://localhost:11434";
// If OLLAMA_URL is unset, the default address is the local Ollama port 11434.
var discovery = sp.GetRequiredService<OllamaModelDiscovery>();
try
{
    var names = await discovery.ListModelsAsync(ollamaUrl);
    Console.WriteLine($"Ollama at {ollamaUrl} has: {string.Join(", ", names)}");
    await using var db = await dbFactory.CreateDbContextAsync();
    // An existing row for this exact URL is reused and updated in place. A second Add would break
    // the unique BaseUrl index.
    var endpoint = await db.LocalLlmEndpoints.FirstOrDefaultAsync(e => e.BaseUrl == ollamaUrl);
    if (endpoint is null) db.LocalLlmEndpoints.Add(endpoint = new LocalLlmEndpoint { Name = "Local Ollama", BaseUrl = ollamaUrl, CreatedUtc = DateTime.UtcNow });
    // The models are saved one per line, together with the time of the refresh.
    endpoint.ModelsCsv = string.Join("\n", names);
    endpoint.ModelsRefreshedUtc = DateTime.UtcNow;
    await db.SaveChangesAsync();
    // First() throws InvalidOperationException when the endpoint yields no models. The catch below
    // handles that case.
    var local = OllamaModelDiscovery.ToLlmModels(endpoint).First();
    Console.WriteLine($"{local.ProviderModelId} can do: {string.Join(", ", await discovery.GetCapabilitiesAsync(ollamaUrl, local.ProviderModelId))}; " +
                      $"the question is {await TokenCounter.CountTokensAsync(local, question)} tokens.");
    // Ask handles its own failures, so errors that reach the catch below come from discovery, the
    // database or token counting.
    await Ask(sp.GetRequiredService<OllamaLlmService>(), local);
}
catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
{
    // Any exception other than these two types is not caught here and ends the program.
    Console.WriteLine($"Ollama at {ollamaUrl} failed: {ex.Message}\n");
}

await Ask(sp.GetRequiredService<OpenAiLlmService>(), gpt);
// Passing poll: true makes Ask keep fetching this model's background job until it finishes.
await Ask(sp.GetRequiredService<OpenAiLlmService>(), new LlmModel { Id = "openai::o3-deep-research", DisplayName = "o3 deep research", ProviderModelId = "o3-deep-research", Provider = LlmProvider.OpenAi, Family = "deep-research" }, poll: true);
foreach (var id in new[] { "sonar", "fast", "search" }) // a chat model, an Agent API preset, and search
    await Ask(sp.GetRequiredService<PerplexityLlmService>(), new LlmModel { Id = $"perplexity::{id}", DisplayName = $"Perplexity {id}", ProviderModelId = id, Provider = LlmProvider.Perplexity });

// The search has no text and uses the one tag with fromUtc set to startedUtc, so it finds this
// run's saved queries, up to the default 50.
var saved = await sp.GetRequiredService<IQuerySearchService>().SearchAsync(null, [tag.TagId], fromUtc: startedUtc);
Console.WriteLine($"Found again by tag '{tag.Name}': {string.Join(", ", saved.Select(q => $"#{q.QueryId} {q.ModelUsed}"))}");

var markdownPath = Path.Combine(output, "answers.md");
// The Markdown file is written first because the exporter converts from a file path.
await File.WriteAllTextAsync(markdownPath, answers.ToString());
var export = await MarkdownHtmlExporter.ConvertFileAsync(markdownPath, Path.Combine(output, "answers.html"));
Console.WriteLine($"Wrote {markdownPath} and answers.html ({export.Warnings.Count} warnings)");

// Speech runs only when a script path was given.
if (args.Length > 1)
{
    var azure = sp.GetRequiredService<AzureTtsProvider>();
    // Both cast members use the Azure provider's id, so each resolved request targets Azure.
    var cast = new AudioProjectSettings { Cast = [new CastMember { Name = "Ana", Provider = azure.Id, Voice = "en-US-AvaNeural" }, new CastMember { Name = "Ben", Provider = azure.Id, Voice = "en-GB-RyanNeural" }] };
    var audio = Directory.CreateDirectory(Path.Combine(output, "audio")).FullName;
    try
    {
        Console.WriteLine($"Azure offers {(await azure.ListVoicesAsync(null, CancellationToken.None)).Count} voices.");
        foreach (var line in CastResolver.Resolve(ScriptParser.Parse(await File.ReadAllTextAsync(args[1])), cast))
        {
            // When there is no request, the line's own errors are the only problems. Otherwise
            // Azure's validation results are added after them.
            var problems = line.Request is null ? line.Errors : [.. line.Errors, .. azure.Validate(line.Request)];
            // Blocked segments and segments without speech are skipped. Pauses and file segments
            // print their silence or file value.
            if (problems.Count > 0 || line.Request is null)
            {
                Console.WriteLine(problems.Count > 0 ? $"Segment {line.Segment.Index} blocked: {string.Join(" ", problems)}" : $"Segment {line.Segment.Index}: {line.Segment.Kind} {line.Segment.Get("silence") ?? line.Segment.Get("file")}");
                continue;
            }
            // The file name is the request's cache key plus ".pcm". Provider and model case do not
            // change the key.
            var file = Path.Combine(audio, AudioCacheKey.Compute(line.Request, azure.DefaultModel) + ".pcm");
            var cached = File.Exists(file);
            // Azure is called only when the file does not exist yet, so rerunning the same script
            // reuses the earlier audio.
            if (!cached) await File.WriteAllBytesAsync(file, (await azure.SynthesizeAsync(line.Request, CancellationToken.None)).Audio);
            // The cost printed is an estimate from the request alone and is shown even for cached
            // files.
            Console.WriteLine($"Segment {line.Segment.Index} ({line.Member!.Name}, ~${azure.EstimateUsd(line.Request):0.000000}): {(cached ? "cached" : "synthesized")} {file} (24 kHz 16-bit mono PCM)");
        }
    }
    catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
    {
        Console.WriteLine($"Speech failed: {ex.Message}");
    }
}
return 0;

/// <summary>API keys from the environment; null when unset.</summary>
sealed class EnvironmentKeys : IApiKeyProvider
{
    /// <summary>
    /// Every provider other than OpenAi reads PERPLEXITY_API_KEY, and that includes Ollama.
    /// </summary>
    public Task<string?> GetOrPromptForKeyAsync(LlmProvider provider, CancellationToken cancellationToken = default)
        => Task.FromResult(Environment.GetEnvironmentVariable(provider == LlmProvider.OpenAi ? "OPENAI_API_KEY" : "PERPLEXITY_API_KEY"));
}
