/*
 * Fetches an actor's TV credits and each show's TVDB id from TMDb, caching raw JSON responses in
 * memory and in a JSON file under the given state directory. GetActorSeriesAsync filters the
 * credits through SeriesFilter, resolves TVDB ids one show at a time, splits shows into found and
 * missing lists, then saves the cache. Requests share one static HttpClient, at most four run at
 * once per instance, and when a refresh fails an expired cached answer is returned instead.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using FavoriteActors.Localization;

namespace FavoriteActors.Tmdb;

public sealed class TmdbClient
{
    /// <summary>
    /// The environment variable is read once when the type initializes; request paths are relative,
    /// so a custom base address needs a trailing slash or its last segment is replaced.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("FAVORITEACTORS_TMDB_URL") ?? "https://api.themoviedb.org/3/"),
        Timeout = TimeSpan.FromSeconds(30),
    };

    /// <summary>
    /// Credits expire after a day and TVDB ids after 30 days; Save also uses TvdbTtl as the age at
    /// which any entry is pruned.
    /// </summary>
    private static readonly TimeSpan CreditsTtl = TimeSpan.FromHours(24);
    private static readonly TimeSpan TvdbTtl = TimeSpan.FromDays(30);

    private readonly string _cacheFile;
    private readonly ConcurrentDictionary<string, CacheEntry> _cache = new();
    /// <summary>
    /// Limits network fetches to four at a time; cache hits never wait on it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(4, 4);
    /// <summary>
    /// Keeps Save calls from pruning and writing the file at the same time.
    /// </summary>
    private readonly object _saveLock = new();

    public TmdbClient(string stateDirectory)
    {
        _cacheFile = Path.Combine(stateDirectory, "tmdb-cache.json");
        // A missing, unreadable or corrupt file leaves the cache empty instead of failing
        // construction.
        try
        {
            if (File.Exists(_cacheFile))
            {
                var loaded = JsonSerializer
                    .Deserialize<Dictionary<string, CacheEntry>>(File.ReadAllText(_cacheFile));
                foreach (var kv in loaded ?? [])
                {
                    // Loaded entries keep their stored At, so their age counts from the original
                    // fetch.
                    _cache[kv.Key] = kv.Value;
                }
            }
        }
        catch (Exception)
        {
            // Cache-ul este doar optimizare; dacă e corupt, pornim de la zero.
        }
    }

    /// <summary>
    /// The list of TVDB from the main rules for one character TMDB.
    /// </summary>
    public async Task<ActorSeries> GetActorSeriesAsync(string personId, PluginConfiguration config, CancellationToken ct)
    {
        var credits = await GetCreditsAsync(personId, config.TmdbApiKey, ct).ConfigureAwait(false);
        var result = new ActorSeries { Fetched = DateTimeOffset.UtcNow };

        foreach (var credit in SeriesFilter.MainRoles(credits, config))
        {
            // Awaited in sequence, so one actor's shows are resolved one request at a time.
            var tvdb = await GetTvdbIdAsync(credit.TmdbId, config.TmdbApiKey, ct).ConfigureAwait(false);
            // A show whose tvdb_id is missing or null yields 0 and is listed by name only.
            if (tvdb > 0)
            {
                result.Series.Add(new ListSeries { TvdbId = tvdb, Title = credit.Name });
            }
            else
            {
                result.WithoutTvdb.Add(credit.Name);
            }
        }

        // The whole cache is written once per actor, after all lookups.
        Save();
        return result;
    }

    /// <summary>
    /// Tests the API key and returns an error message, or null.
    /// </summary>
    public static async Task<string?> TestKeyAsync(string apiKey, CancellationToken ct)
    {
        // Goes straight to the network without the cache; any failure, including a missing key or
        // cancellation, comes back as its message.
        try
        {
            await GetAsync("configuration", apiKey, ct).ConfigureAwait(false);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    public async Task<List<TvCredit>> GetCreditsAsync(string personId, string apiKey, CancellationToken ct)
    {
        // The key holds only the person id, so a different API key still gets a fresh cached
        // result.
        var json = await CachedAsync(
            "credits:" + personId,
            CreditsTtl,
            () => GetAsync($"person/{Uri.EscapeDataString(personId)}/tv_credits?language=en-US", apiKey, ct)
        ).ConfigureAwait(false);

        return ParseCredits(json);
    }

    /// <summary>
    /// The JSON of creits transforms into a list.
    /// </summary>
    public static List<TvCredit> ParseCredits(string json)
    {
        var list = new List<TvCredit>();
        // A response without "cast" gives an empty list.
        var cast = JsonNode.Parse(json)?["cast"]?.AsArray() ?? [];
        foreach (var node in cast)
        {
            if (node is null)
            {
                continue;
            }

            list.Add(new TvCredit
            {
                TmdbId = (int?)node["id"] ?? 0,
                Name = (string?)node["name"] ?? (string?)node["original_name"] ?? string.Empty,
                Character = (string?)node["character"],
                EpisodeCount = (int?)node["episode_count"] ?? 0,
                GenreIds = node["genre_ids"]?.AsArray().Select(g => (int?)g ?? 0).ToArray() ?? [],
                FirstAirDate = (string?)node["first_air_date"],
            });
        }

        return list;
    }

    private async Task<int> GetTvdbIdAsync(int tvId, string apiKey, CancellationToken ct)
    {
        var json = await CachedAsync(
            "tvdb:" + tvId,
            TvdbTtl,
            () => GetAsync($"tv/{tvId}/external_ids", apiKey, ct)
        ).ConfigureAwait(false);

        return (int?)JsonNode.Parse(json)?["tvdb_id"] ?? 0;
    }

    private async Task<string> CachedAsync(string key, TimeSpan ttl, Func<Task<string>> fetch)
    {
        // hit stays set even when expired, so the failure handler below can return it.
        if (_cache.TryGetValue(key, out var hit) && DateTimeOffset.UtcNow - hit.At < ttl)
        {
            return hit.Json;
        }

        // WaitAsync receives no token, so a cancelled call still waits for a slot; the token only
        // reaches the HTTP request.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Two callers missing the same key both fetch, and the later write wins; failures
            // without an earlier entry propagate to the caller.
            var json = await fetch().ConfigureAwait(false);
            _cache[key] = new CacheEntry { At = DateTimeOffset.UtcNow, Json = json };
            return json;
        }
        catch (Exception) when (hit is not null)
        {
            // If TMDb is down we will use the old cache because even if if it takes more 24h its not fatal.
            // New episodes will appears later even if the TMDb wont be available.
            return hit.Json;
        }
        finally
        {
            _gate.Release();
        }
    }

    private static async Task<string> GetAsync(string path, string apiKey, CancellationToken ct)
    {
        // Thrown before any request, so a blank key never reaches TMDb.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException(L.T(
                "Lipsește cheia TMDb.",
                "The TMDb API key is missing."));
        }

        apiKey = apiKey.Trim();
        // A key starting with "eyJ" is sent as a Bearer header; any other key is appended as
        // api_key, so "configuration" becomes "configuration?api_key=…" and
        // "person/5/tv_credits?language=en-US" gets "&api_key=…".
        var bearer = apiKey.StartsWith("eyJ", StringComparison.Ordinal);
        var url = bearer
            ? path
            : path + (path.Contains('?') ? "&" : "?") + "api_key=" + Uri.EscapeDataString(apiKey);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (bearer)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        }

        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read before the status check so an error can carry TMDb's status_message,
        // for example "TMDb: HTTP 401 …", or the raw text when the body is not JSON.
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var message = (string?)TryParse(text)?["status_message"] ?? text;
            throw new HttpRequestException("TMDb: HTTP " + ((int)response.StatusCode) + " " + message);
        }

        return text;
    }

    /// <summary>
    /// Only JSON syntax errors are swallowed here.
    /// </summary>
    private static JsonNode? TryParse(string text)
    {
        try
        {
            return JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void Save()
    {
        lock (_saveLock)
        {
            try
            {
                // Entries older than 30 days are removed, credits included, even though credits
                // already count as stale after 24 hours.
                var cut = DateTimeOffset.UtcNow - TvdbTtl;
                foreach (var key in _cache.Where(x => x.Value.At < cut).Select(x => x.Key).ToList())
                {
                    _cache.TryRemove(key, out _);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(_cacheFile)!);
                // Writing to a temporary file and then moving it over the real one leaves the
                // previous cache file in place if the write fails.
                var tmp = _cacheFile + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(_cache));
                File.Move(tmp, _cacheFile, true);
            }
            catch (Exception)
            {
                // It doesnt break the app.
            }
        }
    }

    /// <summary>
    /// The persisted shape of a cache entry: At is the UTC fetch time and Json the raw response
    /// body.
    /// </summary>
    private sealed class CacheEntry
    {
        public DateTimeOffset At { get; set; }
        public string Json { get; set; } = string.Empty;
    }
}

/// <summary>
/// One TV credit of an actor.
/// </summary>
public sealed class TvCredit
{
    /// <summary>
    /// 0 when the response carried no id.
    /// </summary>
    public int TmdbId { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The role on chaacter.
    /// </summary>
    public string? Character { get; set; }

    public int EpisodeCount { get; set; }

    public int[] GenreIds { get; set; } = [];

    public string? FirstAirDate { get; set; }
}

/// <summary>
/// The TVDB list that will result (list one actor) and the no TVDB id.
/// </summary>
public sealed class ActorSeries
{
    /// <summary>
    /// Set before any request is made, so it marks the start of the fetch.
    /// </summary>
    public DateTimeOffset Fetched { get; set; }

    public List<ListSeries> Series { get; set; } = [];

    public List<string> WithoutTvdb { get; set; } = [];
}

/// <summary>
/// One serie from the list.
/// </summary>
public sealed class ListSeries
{
    /// <summary>
    /// Always above 0 for entries added by GetActorSeriesAsync.
    /// </summary>
    public int TvdbId { get; set; }

    public string Title { get; set; } = string.Empty;
}
