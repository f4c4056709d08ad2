/*
 * Fetches Destiny manifest tables from Bungie.net and looks definitions up by hash in English and
 * Italian. Each lookup goes from GetDefinitionAsync to GetTableAsync to LoadOnceAsync, which loads
 * the manifest index first and then the table's JSON from the path the index lists for that
 * language. Loads live in one dictionary of tasks keyed by "index" or "language/table". Non-null
 * results stay cached for the object's lifetime, and null ones are removed so the next call
 * fetches again. PrewarmAsync starts the same loads early.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;

namespace Lorritec.RichPresence.App.Services;

/// <summary>
/// One manifest definition, with only the members the presence reads.
/// </summary>
internal sealed class ManifestDefinition
{
    /// <summary>
    /// Filled by ReadFromJsonAsync with web defaults, so camelCase JSON members such as
    /// displayProperties match, and members not declared here are ignored.
    /// </summary>
    public ManifestDisplayProperties? DisplayProperties { get; set; }
    public long PlaceHash { get; set; }
    public long DestinationHash { get; set; }
    public long ActivityTypeHash { get; set; }
    public long DirectActivityModeHash { get; set; }
    public int DirectActivityModeType { get; set; }
    public bool IsPvp { get; set; }
    public string? Name => DisplayProperties?.Name;
    public string? Description => DisplayProperties?.Description;
}

internal sealed class ManifestDisplayProperties
{
    public string? Name { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// Either side is null when its language lacks the activity.
/// </summary>
internal sealed record ManifestActivityDefinitionPair(ManifestDefinition? Technical, ManifestDefinition? Display);

/// <summary>
/// Both sides are set; the side whose language lacks the definition has a null Name.
/// </summary>
internal sealed record ManifestNamedDefinitionPair(ManifestDefinition Technical, ManifestDefinition Display);

/// <summary>
/// Reads the Destiny manifest from Bungie.net: the index once, each table once per language, kept in
/// memory. A failed fetch is logged, gives null and is tried again on the next call.
/// </summary>
internal sealed class DestinyManifestService
{
    private static readonly string[] PrewarmedTables =
    {
        "DestinyActivityDefinition",
        "DestinyActivityModeDefinition",
        "DestinyActivityTypeDefinition",
        "DestinyPlaceDefinition",
        "DestinyDestinationDefinition"
    };

    private readonly HttpClient _httpClient = new()
    {
        BaseAddress = new Uri(AppConstants.BungieBaseUrl),
        Timeout = TimeSpan.FromSeconds(60)
    };

    /// <summary>
    /// Maps each key to its load task; the tasks are Task&lt;T?&gt; of different T, stored as Task
    /// and cast back in LoadOnceAsync.
    /// </summary>
    private readonly Dictionary<string, Task> _loads = new();

    public DestinyManifestService()
    {
        _httpClient.DefaultRequestHeaders.Add("X-API-Key", AppConstants.BungieApiKey);
    }

    public Task PrewarmAsync()
    {
        // Five tables in two languages start ten loads at once. FetchAsync turns fetch errors into
        // null, so one failed table does not fault the whole prewarm.
        return Task.WhenAll(PrewarmedTables.SelectMany(table => new Task[]
        {
            GetTableAsync(table, ManifestLanguage.TechnicalEnglish),
            GetTableAsync(table, ManifestLanguage.DisplayItalian)
        }));
    }

    public async Task<ManifestActivityDefinitionPair?> GetActivityDefinitionPairAsync(long activityHash)
    {
        var technical = await GetDefinitionAsync("DestinyActivityDefinition", activityHash, ManifestLanguage.TechnicalEnglish);
        var display = await GetDefinitionAsync("DestinyActivityDefinition", activityHash, ManifestLanguage.DisplayItalian);
        // The result is null only when neither language has the hash; otherwise the absent side
        // stays null.
        return technical is null && display is null ? null : new ManifestActivityDefinitionPair(technical, display);
    }

    public async Task<ManifestNamedDefinitionPair?> GetNamedDefinitionPairAsync(string definitionName, long hash)
    {
        var technical = await GetDefinitionAsync(definitionName, hash, ManifestLanguage.TechnicalEnglish);
        var display = await GetDefinitionAsync(definitionName, hash, ManifestLanguage.DisplayItalian);
        return technical is null && display is null
            ? null
            : new ManifestNamedDefinitionPair(technical ?? new ManifestDefinition(), display ?? new ManifestDefinition());
    }

    private async Task<ManifestDefinition?> GetDefinitionAsync(string table, long hash, ManifestLanguage language)
    {
        var definitions = await GetTableAsync(table, language);
        // Table keys are hashes written as decimal text, so the hash is formatted with the
        // invariant culture; for example, 1234 looks up "1234".
        return definitions is not null && definitions.TryGetValue(hash.ToString(CultureInfo.InvariantCulture), out var definition)
            ? definition
            : null;
    }

    private Task<Dictionary<string, ManifestDefinition>?> GetTableAsync(string table, ManifestLanguage language)
    {
        var languageCode = language == ManifestLanguage.DisplayItalian ? "it" : "en";
        return LoadOnceAsync($"{languageCode}/{table}", async () =>
        {
            // The index is loaded once and shared by every table; its key has no language because
            // one index lists the paths for all languages.
            var index = await LoadOnceAsync("index", async () => (await FetchAsync<ManifestIndexResponse>("Platform/Destiny2/Manifest/"))?.Response);
            // An absent index, language or table logs and gives null, which LoadOnceAsync then
            // forgets, so a later call retries.
            if (index?.JsonWorldComponentContentPaths is not { } languages
                || !languages.TryGetValue(languageCode, out var paths)
                || !paths.TryGetValue(table, out var path))
            {
                AppDiagnosticsService.Write($"MANIFEST | TABLE MISSING | {languageCode} | {table}");
                return null;
            }

            // The leading slash is trimmed so the path resolves under BaseAddress; a path starting
            // with a slash would replace the base address's whole path.
            return await FetchAsync<Dictionary<string, ManifestDefinition>>(path.TrimStart('/'));
        });
    }

    /// <summary>
    /// Concurrent callers of one key share one load; a load that gives null is forgotten.
    /// </summary>
    private Task<T?> LoadOnceAsync<T>(string key, Func<Task<T?>> load) where T : class
    {
        lock (_loads)
        {
            if (!_loads.TryGetValue(key, out var task))
            {
                // Task.Run starts the load outside the lock. The removal below takes the same
                // lock, so it cannot run before the task is stored under its key.
                task = Task.Run(async () =>
                {
                    var result = await load();
                    // Only null results are dropped; a finished non-null task stays in the
                    // dictionary, so later calls for that key get the cached result immediately.
                    if (result is null)
                    {
                        lock (_loads)
                        {
                            _loads.Remove(key);
                        }
                    }

                    return result;
                });
                _loads[key] = task;
            }

            return (Task<T?>)task;
        }
    }

    private async Task<T?> FetchAsync<T>(string path) where T : class
    {
        try
        {
            using var response = await _httpClient.GetAsync(path);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadFromJsonAsync<T>();
            }

            AppDiagnosticsService.Write($"MANIFEST | FETCH FAILED | {path} | {(int)response.StatusCode}");
        }
        catch (Exception ex)
        {
            AppDiagnosticsService.Write($"MANIFEST | FETCH FAILED | {path} | {ex.Message}");
        }

        return null;
    }

    private sealed class ManifestIndexResponse
    {
        public ManifestIndex? Response { get; set; }
    }

    private sealed class ManifestIndex
    {
        public Dictionary<string, Dictionary<string, string>>? JsonWorldComponentContentPaths { get; set; }
    }
}
