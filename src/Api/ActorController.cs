using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FavoriteActors.Arr;
using FavoriteActors.Licensing;
using FavoriteActors.Sync;
using FavoriteActors.Tmdb;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace FavoriteActors.Api;

/// <summary>
/// Setup state and manual sync for the plugin's settings page. All routes but the Sonarr
/// import list require an administrator.
/// </summary>
[ApiController]
[Route("FavoriteActors")]
public sealed class ActorController : ControllerBase
{
    /// <summary>
    /// Throws rather than returning null, so every route that touches the sync fails with a
    /// readable message when the plugin has not started.
    /// </summary>
    private static ActorSync Sync =>
        ActorSync.Instance ?? throw new InvalidOperationException(Localization.L.T("Plugin-ul nu e pornit.", "The plugin is not running."));

    private static PluginConfiguration Config => Plugin.Instance.Configuration;

    [HttpGet("Status")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<object> GetStatus([FromQuery] GetStatus request)
    {
        // A missing query string binds to null; the empty request keeps the rest of the method
        // from having to check.
        request ??= new GetStatus();
        return await BuildStatusAsync().ConfigureAwait(false);
    }

    [HttpPost("Sync")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<object> PostSync([FromBody] PostSync request)
    {
        request ??= new PostSync();
        // The license is checked before the sync starts, so an unlicensed call changes nothing.
        LicenseGate.Require();
        await Sync.SyncAsync(true, CancellationToken.None).ConfigureAwait(false);
        return await BuildStatusAsync().ConfigureAwait(false);
    }

    // Redoes the adoption of what is already in the Arr services, then syncs without notifications.
    [HttpPost("Adopt")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<object> PostAdopt([FromBody] PostAdopt request)
    {
        request ??= new PostAdopt();
        LicenseGate.Require();
        // Adoption state is cleared first, otherwise the following sync would skip what it already
        // adopted.
        Sync.ResetAdoption();
        await Sync.SyncAsync(false, CancellationToken.None).ConfigureAwait(false);
        return await BuildStatusAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// What the dashboard needs to fill its dropdowns: quality profiles and root folders from
    /// each Arr service, and a check that the TMDb key is valid. Values typed but not yet
    /// saved may be passed in, so the lists load before "Save".
    /// </summary>
    [HttpGet("Options")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<object> GetOptions([FromQuery] GetOptions request)
    {
        request ??= new GetOptions();
        var saved = Config;
        // Unsaved URLs and keys from the form win over the saved ones, so the dropdowns can be
        // tested before Save.
        var radarr = new ArrClient(ArrKind.Radarr, request.RadarrUrl ?? saved.RadarrUrl, Secret(request.RadarrApiKey, saved.RadarrApiKey));
        var sonarr = new ArrClient(ArrKind.Sonarr, request.SonarrUrl ?? saved.SonarrUrl, Secret(request.SonarrApiKey, saved.SonarrApiKey));
        var tmdbKey = Secret(request.TmdbApiKey, saved.TmdbApiKey);

        // Both Arr services and the TMDb key check run at once; the call waits as long as the
        // slowest of them.
        var tasks = new[] { radarr.GetOptionsAsync(CancellationToken.None), sonarr.GetOptionsAsync(CancellationToken.None) };
        var tmdb = string.IsNullOrWhiteSpace(tmdbKey)
            ? Task.FromResult(Localization.L.T("Lipsește cheia TMDb.", "The TMDb API key is missing."))
            : TmdbClient.TestKeyAsync(tmdbKey, CancellationToken.None);

        await Task.WhenAll(tasks).ConfigureAwait(false);
        // The Arr tasks have finished at this point, so reading Result here does not block.
        return new TargetOptions { Radarr = tasks[0].Result, Sonarr = tasks[1].Result, TmdbError = await tmdb.ConfigureAwait(false) };
    }

    /// <summary>
    /// The actor's series, looked up by his TMDb ID.
    /// </summary>
    [HttpGet("Series/{TmdbId}")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<object> GetSeries([FromRoute] string tmdbId, [FromQuery] GetSeries request)
    {
        request ??= new GetSeries();
        // The route value is copied onto the request so the rest of the method reads a single
        // source.
        request.TmdbId = tmdbId;
        LicenseGate.Require();
        return await Sync.Tmdb.GetActorSeriesAsync(request.TmdbId, Config, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Sonarr import list for one followed actor: each series' TVDb ID and title, as JSON.
    /// Open to anonymous callers, so the token in the URL is checked instead.
    /// </summary>
    [HttpGet("Sonarr/{TmdbId}")]
    [AllowAnonymous]
    public async Task<object> GetSonarrList([FromRoute] string tmdbId, [FromQuery] GetSonarrList request)
    {
        request ??= new GetSonarrList();
        request.TmdbId = tmdbId;
        LicenseGate.Require();

        var config = Config;
        // An empty saved token denies every caller, so the list stays closed until a token is set.
        if (string.IsNullOrEmpty(config.ListToken) || request.Token is null
            || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(request.Token), Encoding.UTF8.GetBytes(config.ListToken)))
        {
            throw new MediaBrowser.Controller.Net.SecurityException(Localization.L.T("Token greșit.", "Wrong token."));
        }

        var series = new List<ListSeries>();
        // A token alone is not enough: the actor has to be followed and the plugin enabled,
        // otherwise Sonarr gets an empty list.
        var followed = config.Enabled
            && Sync.GetFollowed().Any(a => a.TmdbId == request.TmdbId);
        if (followed)
        {
            series = (await Sync.Tmdb.GetActorSeriesAsync(request.TmdbId!, config, CancellationToken.None).ConfigureAwait(false)).Series;
        }

        var items = series.Select(s => new { tvdbId = s.TvdbId, title = s.Title }).ToList();
        // Serialized by hand so that Sonarr gets plain camel-case tvdbId and title fields,
        // whatever the MVC output settings are.
        return Content(JsonSerializer.Serialize(items), "application/json");
    }

    /// <summary>
    /// The licence mode and its reason, for the licence page.
    /// </summary>
    [HttpGet("License")]
    [Authorize(Policy = "RequiresElevation")]
    public object GetLicense() => new { Mode = LicenseGate.Mode.ToString(), LicenseGate.Reason };

    /// <summary>
    /// A key typed in the dashboard but not saved yet. Blank means "the saved one".
    /// </summary>
    private static string? Secret(string? given, string saved) =>
        string.IsNullOrWhiteSpace(given) ? saved : given.Trim();

    private static async Task<ActorStatus> BuildStatusAsync()
    {
        var sync = Sync;
        var config = Config;

        var status = new ActorStatus
        {
            Running = sync.Running,
        };
        // The state is copied inside the callback; the lists are read with no lock held, and at
        // most 100 log entries go back.
        sync.ReadState(state =>
        {
            status.LastSync = state.LastSync;
            status.LastError = state.LastError;
            status.Adopted = state.Adopted;
            status.Log = [.. state.Log.Take(100)];
        });

        // Both list fetches start before either is awaited, so they run side by side; a disabled
        // service gives no lists and no error.
        var radarrTask = config.RadarrEnabled ? ListsOrError(ActorSync.Radarr(config)) : Task.FromResult<(List<ActorList>?, string?)>((null, null));
        var sonarrTask = config.SonarrEnabled ? ListsOrError(ActorSync.Sonarr(config)) : Task.FromResult<(List<ActorList>?, string?)>((null, null));
        var (radarr, radarrError) = await radarrTask.ConfigureAwait(false);
        var (sonarr, sonarrError) = await sonarrTask.ConfigureAwait(false);
        status.RadarrError = radarrError;
        status.SonarrError = sonarrError;

        // One row per actor, whether or not the library currently has someone following him.
        var rows = new Dictionary<string, ActorRow>();
        var followed = sync.GetFollowed();
        foreach (var actor in followed)
        {
            rows[actor.TmdbId] = new ActorRow
            {
                TmdbId = actor.TmdbId,
                Name = actor.Name,
                EmbyId = actor.EmbyId,
                Users = actor.Users,
                Followed = true,
            };
        }
        // Actors that have lists in Radarr or Sonarr but nobody follows still get a row, so
        // leftover lists stay visible.
        foreach (var list in (radarr ?? []).Concat(sonarr ?? []))
        {
            if (!rows.ContainsKey(list.TmdbId))
            {
                rows[list.TmdbId] = new ActorRow { TmdbId = list.TmdbId, Name = StripId(list.Name, list.TmdbId) };
            }
        }
        foreach (var row in rows.Values)
        {
            row.RadarrList = radarr?.FirstOrDefault(l => l.TmdbId == row.TmdbId)?.Name;
            row.SonarrList = sonarr?.FirstOrDefault(l => l.TmdbId == row.TmdbId)?.Name;
        }

        // Followed actors come first, then everyone sorted by name, ignoring case.
        status.Actors = [.. rows.Values.OrderByDescending(r => r.Followed).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)];
        status.WithoutTmdb = sync.GetFavoritesWithoutTmdb(followed);
        return status;
    }

    private static string StripId(string name, string tmdbId)
    {
        // An Arr list is named "Name - TmdbId"; for example "Actor - 123" with ID 123 gives
        // "Actor".
        var suffix = " - " + tmdbId;
        return name.EndsWith(suffix, StringComparison.Ordinal) ? name[..^suffix.Length] : name;
    }

    /// <summary>
    /// Errors come back as text instead of exceptions, so one service being down does not hide the
    /// other's status.
    /// </summary>
    private static async Task<(List<ActorList>? Lists, string? Error)> ListsOrError(ArrClient arr)
    {
        if (!arr.Configured)
        {
            return (null, Localization.L.T("Lipsește adresa sau cheia API.", "The URL or API key is missing."));
        }
        try
        {
            return (await arr.GetActorListsAsync(CancellationToken.None).ConfigureAwait(false), null);
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }
}
