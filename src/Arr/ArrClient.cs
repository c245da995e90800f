/*
 * Talks to Radarr or Sonarr through the v3 REST API that both share, to read their settings, find
 * and create one import list per actor, look up titles and add them. Every request goes through
 * SendAsync, which refuses to run without both base URL and API key, sends the key in the
 * X-Api-Key header, and throws on a non-success status. List creation fetches the app's own schema
 * for the list type, then fills its top-level properties and its named "fields" entries through
 * SetField. GetActorListsAsync reads lists back by their implementation and pulls the TMDb id from
 * the Radarr personId field or from the Sonarr list URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using FavoriteActors.Localization;

namespace FavoriteActors.Arr;

/// <summary>Client pentru cele două aplicații *arr (Radarr / Sonarr) — aceeași API.</summary>
public sealed class ArrClient
{
    /// <summary>Calea unei liste Sonarr gestionată de plugin: <c>{jellyfin}/FavoriteActors/Sonarr/{tmdbId}</c>.</summary>
    public const string SonarrListPath = "/FavoriteActors/Sonarr/";

    /// <summary>
    /// A single static client is shared by every ArrClient instance, so the 30-second timeout
    /// applies to each request of both Radarr and Sonarr.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly string _baseUrl;
    private readonly string _apiKey;

    public ArrClient(ArrKind kind, string baseUrl, string apiKey)
    {
        Kind = kind;
        _baseUrl = baseUrl.TrimEnd('/');
        _apiKey = apiKey;
    }

    public ArrKind Kind { get; }

    /// <summary>Aplicația *arr e adresată (URL + cheie API)?</summary>
    public bool Configured => _baseUrl.Length > 0 && _apiKey.Length > 0;

    /// <summary>Versiunea aplicației + opțiunile de sincronizare ale listelor, pentru după configurare.</summary>
    public async Task<ArrOptions> GetOptionsAsync(CancellationToken ct)
    {
        var options = new ArrOptions();
        // Any failure is caught below, and whatever was read before it stays set; if the
        // rootfolder call fails, Version and ListSyncLevel are still returned alongside Error.
        try
        {
            var status = await SendAsync(HttpMethod.Get, "system/status", null, ct).ConfigureAwait(false);
            options.Version = (string?)status?["version"];

            var cfg = await SendAsync(HttpMethod.Get, "config/importlist", null, ct).ConfigureAwait(false);
            options.ListSyncLevel = (string?)cfg?["listSyncLevel"];

            foreach (var r in ((await SendAsync(HttpMethod.Get, "rootfolder", null, ct).ConfigureAwait(false))?.AsArray() ?? new JsonArray()))
            {
                var path = (string?)r?["path"] ?? string.Empty;
                options.RootFolders.Add(new ArrOption { Value = path, Name = path });
            }

            foreach (var q in ((await SendAsync(HttpMethod.Get, "qualityprofile", null, ct).ConfigureAwait(false))?.AsArray() ?? new JsonArray()))
            {
                // The quality profile id is stored as text so every option has a string Value; a
                // missing id becomes "0".
                options.QualityProfiles.Add(new ArrOption { Value = ((int?)q?["id"] ?? 0).ToString(), Name = (string?)q?["name"] ?? string.Empty });
            }
        }
        catch (Exception ex)
        {
            // adresa greșită / aplicația oprită: formularul de configurare nu cade
            options.Error = ex.Message;
        }

        return options;
    }

    /// <summary>Listele de import-liste ale aplicației, cu „tmdbId-ul” listat pe fiecare — Radarr: persoana
    /// urmărită (TMDbPersonImport.personId); Sonarr: actorul din adresa listei (lista pusă la adresa
    /// Jellyfin-ului). Celelalte liste nu sunt atinse.</summary>
    public async Task<List<ActorList>> GetActorListsAsync(CancellationToken ct)
    {
        var result = new List<ActorList>();
        // An empty response body gives null, which is treated here as an empty array.
        foreach (var list in (await SendAsync(HttpMethod.Get, "importlist", null, ct).ConfigureAwait(false))?.AsArray() ?? new JsonArray())
        {
            if (list is null)
            {
                continue;
            }

            // Radarr keeps only TMDbPersonImport lists and Sonarr only CustomImport lists whose
            // baseUrl holds the plugin path with a numeric id; any other list gets a null id and
            // is skipped below.
            string? id = Kind == ArrKind.Radarr
                ? (string?)list["implementation"] == "TMDbPersonImport" ? FieldValue(list, "personId") : null
                : (string?)list["implementation"] == "CustomImport" ? SonarrListTmdbId(FieldValue(list, "baseUrl")) : null;
            if (string.IsNullOrWhiteSpace(id))
            {
                continue;
            }

            // The id is trimmed because FieldValue may return it as JSON text. Enabled uses
            // "enabled" when present, otherwise "enableAutomaticAdd", and counts the list as
            // enabled when both are missing.
            result.Add(new ActorList
            {
                Id = (int?)list["id"] ?? 0,
                Name = (string?)list["name"] ?? string.Empty,
                TmdbId = id.Trim(),
                Enabled = (bool?)list["enabled"] ?? (bool?)list["enableAutomaticAdd"] ?? true,
            });
        }

        return result;
    }

    /// <summary>„tmdbId-ul” actorului urmărit, cât arată adresa listei — <c>{jellyfin}/FavoriteActors/Sonarr/{tmdbId}</c>.</summary>
    public static string? SonarrListTmdbId(string? url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return null;
        }

        // The path is matched case-insensitively and may sit anywhere in the URL.
        int i = url.IndexOf(SonarrListPath, StringComparison.OrdinalIgnoreCase);
        if (i < 0)
        {
            return null;
        }

        string rest = url[(i + SonarrListPath.Length)..];
        // For ".../FavoriteActors/Sonarr/287?token=x", rest is "287?token=x", the cut falls at
        // '?', and the id is "287"; an empty or non-digit segment such as "abc" gives null.
        int cut = rest.IndexOfAny(['?', '/', '#']);
        string id = cut < 0 ? rest : rest[..cut];
        return id.Length > 0 && id.All(char.IsDigit) ? id : null;
    }

    /// <summary>Lista <c>TMDbPersonImport</c> — „urmărește tot ce adaugă TMDb pentru persoana cu ID-ul X”.
    /// Fără <c>tags</c>: plugin-ul o recunoaște după personId.</summary>
    public async Task<int> CreateRadarrListAsync(string name, string tmdbId, PluginConfiguration config, CancellationToken ct)
    {
        // Starting from the app's schema means every field SetField touches must exist there,
        // otherwise creation throws before anything is posted.
        JsonObject list = await SchemaAsync("TMDbPersonImport", ct).ConfigureAwait(false);
        list["name"] = name;
        list["enabled"] = true;
        list["enableAuto"] = true;
        list["monitor"] = config.RadarrMonitor;
        list["rootFolderPath"] = config.RadarrRootFolder;
        list["qualityProfileId"] = config.RadarrQualityProfileId;
        list["searchOnAdd"] = config.RadarrSearchOnAdd;
        list["minimumAvailability"] = config.RadarrMinimumAvailability;
        list["tags"] = new JsonArray();
        SetField(list, "personId", tmdbId);
        // Only acting credits are followed; director, producer, sound and writing credits are
        // switched off.
        SetField(list, "personCast", true);
        SetField(list, "personCastDirector", false);
        SetField(list, "personCastProducer", false);
        SetField(list, "personCastSound", false);
        SetField(list, "personCastWriting", false);

        // forceSave=true asks the app to store the list even when its own check of the list fails.
        // The returned id is 0 if the response carries none.
        var created = await SendAsync(HttpMethod.Post, "importlist?forceSave=true", list, ct).ConfigureAwait(false);
        return (int?)created?["id"] ?? 0;
    }

    /// <summary>Lista <c>CustomImport</c> — un JSON servit înapoi de Jellyfin, cu serialele urmărite ale actorului.</summary>
    public async Task<int> CreateSonarrListAsync(string name, string listUrl, PluginConfiguration config, CancellationToken ct)
    {
        JsonObject list = await SchemaAsync("CustomImport", ct).ConfigureAwait(false);
        list["name"] = name;
        list["enableAutomaticAdd"] = true;
        list["searchForMissingEpisodes"] = config.SonarrSearchOnAdd;
        list["shouldMonitor"] = config.SonarrMonitor;
        // "all" makes Sonarr monitor new items of series added from this list.
        list["monitorNewItems"] = "all";
        list["rootFolderPath"] = config.SonarrRootFolder;
        list["qualityProfileId"] = config.SonarrQualityProfileId;
        list["seriesType"] = "standard";
        list["seasonFolder"] = true;
        list["tags"] = new JsonArray();
        SetField(list, "baseUrl", listUrl);

        var created = await SendAsync(HttpMethod.Post, "importlist?forceSave=true", list, ct).ConfigureAwait(false);
        return (int?)created?["id"] ?? 0;
    }

    /// <summary>Caută în aplicația *arr (filme în Radarr, seriale în Sonarr).</summary>
    public async Task<JsonArray> LookupAsync(string term, CancellationToken ct)
    {
        // The term is URL-escaped, so "tvdb:123" from AddSeriesAsync is sent as "tvdb%3A123".
        string path = (Kind == ArrKind.Radarr ? "movie/lookup?term=" : "series/lookup?term=") + Uri.EscapeDataString(term);
        return (await SendAsync(HttpMethod.Get, path, null, ct).ConfigureAwait(false))?.AsArray() ?? new JsonArray();
    }

    /// <summary>Adaugă (monitorizat, cu căutarea imediată) după TMDb id-ul filmului, în Radarr.</summary>
    public async Task<JsonNode?> AddMovieAsync(int tmdbId, string rootFolder, PluginConfiguration config, CancellationToken ct)
    {
        // The library is checked first so an existing movie raises an error naming its title
        // instead of being posted again.
        var existing = (await SendAsync(HttpMethod.Get, "movie?tmdbId=" + tmdbId, null, ct).ConfigureAwait(false))?.AsArray().FirstOrDefault();
        if (existing is not null)
        {
            throw new InvalidOperationException(L.T($"„{(string?)existing["title"]}” e deja în Radarr.", $"“{(string?)existing["title"]}” is already in Radarr."));
        }

        // The movie details come from Radarr's lookup and are posted back with only the add
        // settings changed.
        JsonObject? movie = (await SendAsync(HttpMethod.Get, "movie/lookup/tmdb?tmdbId=" + tmdbId, null, ct).ConfigureAwait(false))?.AsObject();
        if (movie is null)
        {
            throw new InvalidOperationException(L.T($"Radarr nu găsește filmul {tmdbId}.", $"Radarr cannot find movie {tmdbId}."));
        }

        movie["rootFolderPath"] = rootFolder;
        movie["qualityProfileId"] = config.RadarrQualityProfileId;
        movie["minimumAvailability"] = config.RadarrMinimumAvailability;
        movie["monitored"] = true;
        movie["tags"] = new JsonArray();
        movie["addOptions"] = new JsonObject { ["searchForMovie"] = true, ["monitor"] = "movieOnly" };

        return await SendAsync(HttpMethod.Post, "movie", movie, ct).ConfigureAwait(false);
    }

    /// <summary>Adaugă (monitorizat) după TVDB id-ul serialului, în Sonarr.</summary>
    public async Task<JsonNode?> AddSeriesAsync(int tvdbId, string rootFolder, string monitor, PluginConfiguration config, CancellationToken ct)
    {
        // The lookup can return several series; only the exact tvdbId match is taken, and it is
        // cloned so it can be edited and sent apart from the lookup array.
        JsonObject? series = (await LookupAsync("tvdb:" + tvdbId, ct).ConfigureAwait(false))
            .FirstOrDefault(x => (int?)x?["tvdbId"] == tvdbId)?.DeepClone().AsObject();
        if (series is null)
        {
            throw new InvalidOperationException(L.T($"Sonarr nu găsește serialul {tvdbId}.", $"Sonarr cannot find series {tvdbId}."));
        }

        // A positive id in the lookup result marks a series already in the library.
        if ((int?)series["id"] > 0)
        {
            throw new InvalidOperationException(L.T($"„{(string?)series["title"]}” e deja în Sonarr.", $"“{(string?)series["title"]}” is already in Sonarr."));
        }

        series["rootFolderPath"] = rootFolder;
        series["qualityProfileId"] = config.SonarrQualityProfileId;
        // The series type found by the lookup is kept, with "standard" used only when it is
        // missing.
        series["seriesType"] = (string?)series["seriesType"] ?? "standard";
        series["seasonFolder"] = true;
        series["monitored"] = true;
        series["monitorNewItems"] = "all";
        series["tags"] = new JsonArray();
        series["addOptions"] = new JsonObject
        {
            ["monitor"] = monitor,
            ["searchForMissingEpisodes"] = monitor != "none",
            ["searchForCutoffUnmetEpisodes"] = false,
        };

        return await SendAsync(HttpMethod.Post, "series", series, ct).ConfigureAwait(false);
    }

    /// <summary>Șterge lista de import-liste (fără să șteargă filmele / serialele).</summary>
    public Task DeleteListAsync(int id, CancellationToken ct)
        => SendAsync(HttpMethod.Delete, "importlist/" + id, null, ct);

    /// <summary>Cere o sincronizare imediată a listelor.</summary>
    public Task SyncListsAsync(CancellationToken ct)
        => SendAsync(HttpMethod.Post, "command", new JsonObject { ["name"] = "ImportListSync" }, ct);

    /// <summary>O schemă goală de listă de tipul dat, așa cum o dă aplicația *arr — fără <c>id</c> și fără
    /// <c>presets</c>.</summary>
    private async Task<JsonObject> SchemaAsync(string implementation, CancellationToken ct)
    {
        // The schema list holds one template per list type; a type the app does not offer raises
        // an error prefixed with the app kind.
        var schemas = await SendAsync(HttpMethod.Get, "importlist/schema", null, ct).ConfigureAwait(false);
        var match = schemas?.AsArray().FirstOrDefault(x => (string?)x?["implementation"] == implementation)
            ?? throw new InvalidOperationException(Kind + L.T($" nu are tipul de listă {implementation}.", $" has no list type {implementation}."));
        JsonObject list = match.DeepClone().AsObject();
        // Dropping id and presets makes the POST create a new list rather than refer to the
        // template.
        list.Remove("presets");
        list.Remove("id");
        return list;
    }

    /// <summary>Valoarea unui câmp dintr-o listă (câmpurile, la aplicația *arr, sunt o colecție cu nume).</summary>
    private static string? FieldValue(JsonNode list, string name)
    {
        JsonNode? value = list["fields"]?.AsArray().FirstOrDefault(f => (string?)f?["name"] == name)?["value"];
        // Strings come back as is and other kinds as JSON text, so a numeric personId 287 becomes
        // "287" and true becomes "true".
        return value is null ? null : value.GetValueKind() == JsonValueKind.String ? (string?)value : value.ToJsonString();
    }

    /// <summary>Setează unul dintre câmpurile preluate din schemă.</summary>
    private static void SetField(JsonObject list, string name, JsonNode? value)
    {
        // Fields are only changed, never added; a name missing from the schema throws.
        JsonNode field = list["fields"]?.AsArray().FirstOrDefault(f => (string?)f?["name"] == name)
            ?? throw new InvalidOperationException(L.T($"Lista nu are câmpul {name}.", $"The list has no field {name}."));
        field["value"] = value;
    }

    private async Task<JsonNode?> SendAsync(HttpMethod method, string path, JsonNode? body, CancellationToken ct)
    {
        // Every public call depends on this check, so an unconfigured client fails before any
        // network traffic.
        if (!Configured)
        {
            throw new InvalidOperationException(Kind + L.T(": lipsește adresa sau cheia API.", ": the URL or API key is missing."));
        }

        using var request = new HttpRequestMessage(method, _baseUrl + "/api/v3/" + path);
        request.Headers.Add("X-Api-Key", _apiKey);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (body is not null)
        {
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        }

        using HttpResponseMessage response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read before the status check so error messages can include it.
        string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The query is cut from the path in the message, so "movie?tmdbId=603" is reported as
            // "movie", followed by the status code and the shortened body.
            throw new HttpRequestException($"{Kind} {method} {path.Split('?')[0]}: HTTP {(int)response.StatusCode} {Shorten(text)}");
        }

        // An empty or whitespace body yields null, which callers turn into an empty array or an id
        // of 0.
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }

    /// <summary>
    /// Error bodies longer than 300 characters keep their first 300 and get an ellipsis.
    /// </summary>
    private static string Shorten(string text) => text.Length <= 300 ? text : text[..300] + "…";
}
