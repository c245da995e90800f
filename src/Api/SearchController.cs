using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using FavoriteActors.Arr;
using FavoriteActors.Licensing;
using FavoriteActors.Sync;
using Jellyfin.Data.Enums;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace FavoriteActors.Api;

/// <summary>The dashboard's search box: what to look for and whether it is a movie or a series.</summary>
public sealed class GetSearch
{
    /// <summary>
    /// Only a default; SearchTerm.Parse decides the kind in the end, and the response carries that
    /// result.
    /// </summary>
    public string Kind { get; set; } = "movie";

    public string Term { get; set; } = string.Empty;
}

/// <summary>One title found by a lookup, already matched against what is in Radarr or Sonarr.</summary>
public sealed class SearchResult
{
    public string Kind { get; set; } = "movie";

    /// <summary>The TMDb ID for a movie, the TVDB ID for a series.</summary>
    public int Id { get; set; }

    public string Title { get; set; } = string.Empty;
    public int? Year { get; set; }
    public string? Overview { get; set; }
    public string? Poster { get; set; }
    public string? Studio { get; set; }
    public int? Runtime { get; set; }
    public int? Seasons { get; set; }
    public string? Status { get; set; }
    public string? ImdbId { get; set; }

    /// <summary>Already there. <see cref="ArrPath"/> is the folder it lives in.</summary>
    public bool InArr { get; set; }

    public string? ArrPath { get; set; }

    /// <summary>The GUID Emby has for it. The admin can open what was just added at once.</summary>
    public string? EmbyId { get; set; }
}

/// <summary>What a Search found: the titles and where the Arr service would put them by default.</summary>
public sealed class SearchResults
{
    public string Kind { get; set; } = "movie";
    public List<SearchResult> Items { get; set; } = [];

    /// <summary>Root folders the Arr service knows; the dashboard picks one of them to add to.</summary>
    public List<string> RootFolders { get; set; } = [];

    public string? DefaultRootFolder { get; set; }

    /// <summary>Shown instead of an empty list when Radarr or Sonarr is unreachable or the key is wrong.</summary>
    public string? Error { get; set; }
}

/// <summary>
/// Body of an Add call. Kind is "series" for Sonarr; any other value means a movie.
/// </summary>
public sealed class PostAdd
{
    public string Kind { get; set; } = "movie";

    /// <summary>TMDb ID for a movie, TVDB ID for a series.</summary>
    public int Id { get; set; }

    public string? RootFolder { get; set; }

    /// <summary>For a series: which seasons to follow (an Arr monitor value); the rest start unmonitored.</summary>
    public string? Monitor { get; set; }
}

/// <summary>
/// What the dashboard's search box needs: finding a movie or series to add to Radarr or
/// Sonarr by hand. All routes require an administrator.
/// </summary>
[ApiController]
[Route("FavoriteActors")]
[Authorize(Policy = "RequiresElevation")]
public sealed class SearchController : ControllerBase
{
    private readonly ILibraryManager _library;

    public SearchController(ILibraryManager library) => _library = library;

    private static PluginConfiguration Config => Plugin.Instance.Configuration;

    /// <summary>
    /// Looks a movie or series up in Radarr or Sonarr by the typed term. Results already in
    /// Arr say which path they live in, and whether Emby has them yet.
    /// </summary>
    [HttpGet("Search")]
    public async Task<object> GetSearch([FromQuery] GetSearch request)
    {
        // A request with no query string binds to null, so empty defaults stand in for it.
        request ??= new GetSearch();
        LicenseGate.Require();
        var config = Config;
        var term = SearchTerm.Parse(request.Term, request.Kind);
        var movie = term.Kind == "movie";
        // The kind comes from the parsed term, not from the raw request, so a term can turn the
        // search into the other Arr service.
        var arr = movie ? ActorSync.Radarr(config) : ActorSync.Sonarr(config);
        var results = new SearchResults
        {
            Kind = term.Kind,
            DefaultRootFolder = movie ? config.RadarrRootFolder : config.SonarrRootFolder,
        };
        // No queries means nothing to look up; the empty result still carries the kind and the
        // default folder.
        if (term.Queries.Count == 0)
        {
            return results;
        }

        try
        {
            // The root folders load while the lookups run.
            var options = arr.GetOptionsAsync(CancellationToken.None);
            var seen = new HashSet<int>();
            Exception? failure = null;
            foreach (var query in term.Queries)
            {
                JsonArray found;
                try
                {
                    found = await arr.LookupAsync(query, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex) when (term.Queries.Count > 1)
                {
                    // One failed query does not fail the others.
                    failure = ex;
                    continue;
                }

                // Each query gives at most 30 results; entries that are not objects are skipped.
                foreach (var node in found.Take(30))
                {
                    if (node is not JsonObject item)
                    {
                        continue;
                    }
                    var result = ToResult(item, movie);
                    // Results without a usable ID are dropped, and a title found by more than one
                    // query is shown only once, in the order first seen.
                    if (result.Id > 0 && seen.Add(result.Id))
                    {
                        results.Items.Add(result);
                    }
                }
            }
            if (results.Items.Count == 0 && failure is not null)
            {
                results.Error = failure.Message;
            }
            // Awaited even after failed lookups; if this throws, the outer catch swaps in its
            // message as the error.
            results.RootFolders = [.. (await options.ConfigureAwait(false)).RootFolders.Select(f => f.Value)];
        }
        catch (Exception ex)
        {
            results.Error = ex.Message;
        }
        return results;
    }

    /// <summary>
    /// Sonarr monitor values the dashboard may send; anything else falls back to "firstSeason".
    /// </summary>
    private static readonly HashSet<string> SeriesMonitors =
        ["all", "firstSeason", "lastSeason", "future", "pilot", "none"];

    /// <summary>
    /// Adds a movie or series straight to Radarr or Sonarr and searches for it. A series
    /// follows only the seasons the admin chose; the rest start unmonitored.
    /// </summary>
    [HttpPost("Add")]
    public async Task<object> PostAdd([FromBody] PostAdd request)
    {
        request ??= new PostAdd();
        LicenseGate.Require();
        var config = Config;
        // Any kind other than "series" is handled as a movie, including a missing or misspelled
        // one.
        var movie = request.Kind != "series";
        var root = string.IsNullOrWhiteSpace(request.RootFolder)
            ? movie ? config.RadarrRootFolder : config.SonarrRootFolder
            : request.RootFolder.Trim();
        var profile = movie ? config.RadarrQualityProfileId : config.SonarrQualityProfileId;
        // Nothing is sent to Arr until a folder and a quality profile are known, so the admin is
        // sent to Settings.
        if (string.IsNullOrWhiteSpace(root) || profile <= 0)
        {
            throw new ArgumentException((movie ? "Radarr" : "Sonarr") + Localization.L.T(": alege dosarul și profilul de calitate în Setări.", ": choose the folder and quality profile in Settings."));
        }

        JsonNode added;
        if (movie)
        {
            added = await ActorSync.Radarr(config).AddMovieAsync(request.Id, root, config, CancellationToken.None).ConfigureAwait(false);
        }
        else
        {
            // An unknown or missing value is replaced rather than passed on to Sonarr.
            var monitor = request.Monitor is not null && SeriesMonitors.Contains(request.Monitor) ? request.Monitor : "firstSeason";
            added = await ActorSync.Sonarr(config).AddSeriesAsync(request.Id, root, monitor, config, CancellationToken.None).ConfigureAwait(false);
        }
        // When Arr answers with no object, the reply is built from the request, so the dashboard
        // still marks the title as added.
        var result = added is JsonObject item ? ToResult(item, movie) : new SearchResult { Kind = request.Kind, Id = request.Id, InArr = true };
        var name = result.Title + (result.Year is > 0 ? " (" + result.Year + ")" : string.Empty);
        // Only a series with no monitored seasons skips the search; movies are always searched.
        var searched = movie || request.Monitor != "none";
        // The log shows the raw request value, so a value that was replaced is logged with the
        // same fallback name, "first".
        ActorSync.Instance?.Log("add", (movie ? "Radarr" : "Sonarr") + Localization.L.T(": am adăugat manual „" + name + "”" + (movie ? string.Empty : ", sezoane: " + MonitorName(request.Monitor)) + " în " + root + (searched ? "; caută acum." : "."), ": manually added “" + name + "”" + (movie ? string.Empty : ", seasons: " + MonitorName(request.Monitor)) + " to " + root + (searched ? "; searching now." : ".")));
        return result;
    }

    /// <summary>
    /// Anything unlisted, null included, reads as "first", matching the fallback sent to Sonarr.
    /// </summary>
    private static string MonitorName(string? monitor) => monitor switch
    {
        "all" => Localization.L.T("toate", "all"),
        "lastSeason" => Localization.L.T("ultimul", "last"),
        "future" => Localization.L.T("doar episoadele viitoare", "future episodes only"),
        "pilot" => Localization.L.T("doar pilotul", "pilot only"),
        "none" => Localization.L.T("niciunul", "none"),
        _ => Localization.L.T("primul", "first"),
    };

    private SearchResult ToResult(JsonObject item, bool movie)
    {
        // A lookup sets the Arr ID only for titles already in Arr; 0 means not added yet.
        var found = (int?)item["id"] ?? 0; // the Arr ID, set only when it is in Arr
        // Id is the TMDb ID for a movie and the TVDB ID for a series, matching the ID the Add call
        // expects.
        var title = new SearchResult
        {
            Kind = movie ? "movie" : "series",
            Id = movie ? (int?)item["tmdbId"] ?? 0 : (int?)item["tvdbId"] ?? 0,
            Title = (string?)item["title"] ?? string.Empty,
            Year = (int?)item["year"] is > 0 ? (int)item["year"]! : null,
            Overview = (string?)item["overview"],
            Poster = (string?)item["remotePoster"]
                ?? (string?)item["images"]?.AsArray().FirstOrDefault(i => (string?)i?["coverType"] == "poster")?["remoteUrl"],
            Studio = movie ? (string?)item["studio"] : (string?)item["network"],
            Runtime = (int?)item["runtime"] is > 0 ? (int?)item["runtime"] : null,
            Seasons = movie ? null : (int?)item["seasons"]?.AsArray().Count(s => (int?)s?["seasonNumber"] > 0),
            Status = (string?)item["status"],
            ImdbId = (string?)item["imdbId"],
            InArr = found > 0,
            ArrPath = found > 0 ? (string?)item["path"] : null,
        };
        // For a series the TMDb ID is passed too, so a library item tagged with either ID is
        // found.
        title.EmbyId = FindInEmby(movie, title.Id, (int?)item["tmdbId"]);
        return title;
    }

    /// <summary>The library item for the title, for the "open it in Emby" link.</summary>
    private string? FindInEmby(bool movie, int id, int? tmdbId)
    {
        if (id <= 0)
        {
            return null;
        }
        // Keys are the provider names Jellyfin stores; HasAnyProviderId matches an item carrying
        // any one of them.
        var ids = new Dictionary<string, string>
        {
            [movie ? MediaBrowser.Model.Entities.MetadataProvider.Tmdb.ToString() : MediaBrowser.Model.Entities.MetadataProvider.Tvdb.ToString()] = id.ToString(),
        };
        if (!movie && tmdbId is > 0)
        {
            ids[MediaBrowser.Model.Entities.MetadataProvider.Tmdb.ToString()] = tmdbId.Value.ToString();
        }
        var item = _library.GetItemList(new InternalItemsQuery
        {
            IncludeItemTypes = [movie ? BaseItemKind.Movie : BaseItemKind.Series],
            HasAnyProviderId = ids,
            Recursive = true,
            Limit = 1,
        }).FirstOrDefault();
        // Formatted as 32 hex digits with no dashes, the form the web client uses in item links.
        return item?.Id.ToString("N");
    }
}
