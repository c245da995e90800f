/*
 * Keeps Radarr and Sonarr actor lists in step with the people that the configured Jellyfin users
 * mark as favourite, keyed by TMDb id. Favourite toggles and configuration changes go through
 * ScheduleSync, which debounces them into SyncAsync; SyncAsync also runs on a six-hour timer, and
 * a one-slot semaphore stops passes from overlapping. A pass may first adopt existing Radarr
 * lists. Then, for each enabled Arr, ListPlan diffs the followed actors against the lists on the
 * server and against what the previous pass recorded, and the pass creates and deletes lists to
 * match. SyncState holds the per-Arr record and a capped history; writes to it go under _stateLock
 * and are saved to state.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FavoriteActors.Arr;
using FavoriteActors.Tmdb;
using Jellyfin.Data.Enums;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Entities;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FavoriteActors.Sync;

/// <summary>
/// Watches favourite actors across the tracked Jellyfin users and mirrors them, by TMDb id,
/// into Radarr/Sonarr actor lists.
/// </summary>
public sealed class ActorSync : IHostedService, IDisposable
{
    /// <summary>Deletions applied without confirmation; above this the run pauses.</summary>
    public const int MaxAutomaticDeletes = 3;

    /// <summary>
    /// Each ScheduleSync call restarts a 4-second countdown, so a burst of favourite toggles
    /// produces a single pass.
    /// </summary>
    private static readonly TimeSpan Debounce = TimeSpan.FromSeconds(4);
    /// <summary>
    /// The periodic timer first fires one minute after Run, then every six hours.
    /// </summary>
    private static readonly TimeSpan Period = TimeSpan.FromHours(6);

    private readonly IUserDataManager _userData;
    private readonly IUserManager _users;
    private readonly ILibraryManager _library;
    private readonly ILogger _logger;

    private Timer _debounce;
    private Timer _periodic;
    /// <summary>
    /// A pending request to trigger a list import. ScheduleSync ORs it in, and SyncAsync consumes
    /// it once it holds the semaphore.
    /// </summary>
    private bool _syncListsNow;
    /// <summary>
    /// Set only while AdoptAsync writes favourites, so OnUserDataSaved does not log those saves as
    /// user actions.
    /// </summary>
    private bool _adopting;
    /// <summary>
    /// Single slot: a held slot means a pass is running, which is what Running reports.
    /// </summary>
    private readonly SemaphoreSlim _running = new(1, 1);
    /// <summary>
    /// Guards the contents of State, which timer callbacks, event handlers and UI reads can touch
    /// concurrently.
    /// </summary>
    private readonly object _stateLock = new();

    public SyncState State { get; private set; } = new();

    public ActorSync(IUserDataManager userData, IUserManager users, ILibraryManager library, ILoggerFactory loggerFactory, MediaBrowser.Controller.Configuration.IServerConfigurationManager serverConfig)
    {
        // Messages follow the server's UI culture.
        Localization.L.Culture = () => serverConfig.Configuration.UICulture;
        _userData = userData;
        _users = users;
        _library = library;
        _logger = loggerFactory.CreateLogger("FavoriteActors");
    }

    /// <summary>Live instance, for controller-triggered runs.</summary>
    public static ActorSync Instance { get; private set; }

    /// <summary>
    /// Assigned in Run and null until then.
    /// </summary>
    public TmdbClient Tmdb { get; private set; }

    /// <summary>True while a sync pass is running.</summary>
    public bool Running => _running.CurrentCount == 0;

    /// <summary>
    /// Falls back to default settings when the plugin instance is absent, so callers always get a
    /// configuration object.
    /// </summary>
    private static PluginConfiguration Settings => Plugin.Instance?.Configuration ?? new PluginConfiguration();
    private static string StateFile => Path.Combine(Plugin.Instance.StateDirectory, "state.json");

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Run does all its work synchronously, so the host sees startup as already complete.
        Run();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    private void Run()
    {
        // Run throws when the plugin is not loaded, before subscribing to anything or creating
        // timers.
        var plugin = Plugin.Instance ?? throw new InvalidOperationException(
            Localization.L.T("Plugin-ul nu e încărcat.", "The plugin is not loaded."));

        // The token is generated once and saved, so the Sonarr list URLs built from it stay the
        // same across restarts.
        if (string.IsNullOrEmpty(plugin.Configuration.ListToken))
        {
            plugin.Configuration.ListToken = PluginConfiguration.NewToken();
            plugin.SaveConfiguration();
        }

        Directory.CreateDirectory(plugin.StateDirectory);
        // State is loaded before the timers exist, so the first pass already sees what earlier
        // runs recorded.
        State = SyncState.Load(StateFile);
        Tmdb = new TmdbClient(plugin.StateDirectory);
        Instance = this;

        _userData.UserDataSaved += OnUserDataSaved;
        Plugin.ConfigurationChanged += OnConfigurationChanged;

        // Created with no due time: only ScheduleSync arms it. The returned task is discarded, and
        // SyncAsync records its own failures.
        _debounce = new Timer(_ => _ = SyncAsync(false, CancellationToken.None));
        _periodic = new Timer(_ => _ = SyncAsync(false, CancellationToken.None), null, TimeSpan.FromMinutes(1), Period);
    }

    public void Dispose()
    {
        // The timers are null-checked because Dispose can run without Run having created them.
        _userData.UserDataSaved -= OnUserDataSaved;
        Plugin.ConfigurationChanged -= OnConfigurationChanged;
        _debounce?.Dispose();
        _periodic?.Dispose();
    }

    /// <summary>Radarr client for the current settings.</summary>
    public static ArrClient Radarr(PluginConfiguration c) => new(ArrKind.Radarr, c.RadarrUrl, c.RadarrApiKey);

    /// <summary>Sonarr client for the current settings.</summary>
    public static ArrClient Sonarr(PluginConfiguration c) => new(ArrKind.Sonarr, c.SonarrUrl, c.SonarrApiKey);

    /// <summary>URL under which Sonarr polls an actor's series.</summary>
    public static string SonarrListUrl(PluginConfiguration c, string tmdbId) =>
        c.EmbyLocalUrl.TrimEnd('/') + "/FavoriteActors/Sonarr/" + tmdbId + "?Token=" + Uri.EscapeDataString(c.ListToken);

    /// <summary>"Name - tmdb", using the configurable template.</summary>
    public static string ListName(PluginConfiguration c, string name, string tmdbId)
    {
        // An empty template falls back to the default. For example, name A and id 123 give "A -
        // 123".
        var template = string.IsNullOrWhiteSpace(c.ListNameFormat) ? "{name} - {tmdb}" : c.ListNameFormat;
        return template.Replace("{name}", name).Replace("{tmdb}", tmdbId);
    }

    /// <summary>
    /// Ids in settings that do not parse as a Guid are ignored rather than rejected.
    /// </summary>
    public bool IsSyncUser(Guid userId)
        => Settings.SyncUserIds.Any(id => Guid.TryParse(id, out var g) && g == userId);

    /// <summary>
    /// Persons currently favourited by any configured user, bucketed by TMDb id.
    /// </summary>
    public List<FollowedActor> GetFollowed()
    {
        // Keyed by TMDb id, so an actor favourited by several users becomes one entry. Name and
        // EmbyId come from the first user's item.
        var map = new Dictionary<string, FollowedActor>();
        foreach (var user in SyncUsers())
        {
            var people = _library.GetItemList(new InternalItemsQuery
            {
                IncludeItemTypes = [BaseItemKind.Person],
                User = user,
                IsFavorite = true,
                Recursive = true
            });
            foreach (var person in people)
            {
                var tmdbId = person.GetProviderId(MetadataProvider.Tmdb);
                // A person without a TMDb id cannot be matched to an Arr list;
                // GetFavoritesWithoutTmdb reports such people separately.
                if (string.IsNullOrWhiteSpace(tmdbId))
                {
                    continue;
                }
                if (!map.TryGetValue(tmdbId, out var actor))
                {
                    map[tmdbId] = actor = new FollowedActor
                    {
                        TmdbId = tmdbId,
                        Name = person.Name,
                        EmbyId = person.Id.ToString("N")
                    };
                }
                actor.Users.Add(user.Username);
            }
        }
        // Sorted by name using the current culture, ignoring case.
        return map.Values.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Favourited people we could not resolve to a TMDb id (diagnostics).</summary>
    public List<string> GetFavoritesWithoutTmdb(IEnumerable<FollowedActor> followed)
    {
        // A name already followed through another item that has a TMDb id is left out of the
        // report.
        var known = new HashSet<string>(followed.Select(a => a.Name), StringComparer.CurrentCultureIgnoreCase);
        // The sorted set merges names seen under several users and returns them in culture order.
        var names = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var user in SyncUsers())
        {
            var people = _library.GetItemList(new InternalItemsQuery
            {
                IncludeItemTypes = [BaseItemKind.Person],
                User = user,
                IsFavorite = true,
                Recursive = true
            });
            foreach (var person in people)
            {
                if (string.IsNullOrWhiteSpace(person.GetProviderId(MetadataProvider.Tmdb)) && !known.Contains(person.Name))
                {
                    names.Add(person.Name);
                }
            }
        }
        return names.ToList();
    }

    /// <summary>Schedules a reconciliation pass; <paramref name="syncListsNow"/> requests a list import after changes.</summary>
    public void ScheduleSync(bool syncListsNow)
    {
        // The OR keeps a pending true when a later false request arrives before the timer fires.
        _syncListsNow |= syncListsNow;
        // Each call pushes the single firing 4 seconds into the future. Before Run creates the
        // timer, the call does nothing.
        _debounce?.Change(Debounce, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Any settings change triggers a debounced pass without a list import.
    /// </summary>
    private void OnConfigurationChanged(object sender, EventArgs e) => ScheduleSync(false);

    private void OnUserDataSaved(object sender, UserDataSaveEventArgs e)
    {
        // Only favourite toggles (saved with the UpdateUserRating reason) on Person items, by a
        // configured sync user, lead to a pass.
        if (e.SaveReason != UserDataSaveReason.UpdateUserRating || e.Item is not Person
            || e.UserId == Guid.Empty || !IsSyncUser(e.UserId))
        {
            return;
        }

        // When the user cannot be found, the id in "N" format is used in the message.
        var who = _users.GetUserById(e.UserId)?.Username ?? e.UserId.ToString("N");
        // When OUR own pull marks a favourite, it is not the user acting - don't say so.
        if (_adopting)
        {
            // Saves made during adoption still schedule a pass with a list import, but write no
            // history entry.
            ScheduleSync(true);
            return;
        }
        // The saved IsFavorite value decides whether the entry says added or removed; missing user
        // data counts as removed.
        var verb = (e.UserData?.IsFavorite ?? false)
            ? Localization.L.T($"{who} a adăugat la favorite pe {e.Item.Name}.", $"{who} added {e.Item.Name} to favorites.")
            : Localization.L.T($"{who} a scos de la favorite pe {e.Item.Name}.", $"{who} removed {e.Item.Name} from favorites.");
        Log("info", verb);
        ScheduleSync(true);
    }

    /// <summary>One reconciliation pass over both Arrs.</summary>
    /// <param name="force">Run even when disabled (manual trigger), wait for a running pass and allow mass deletions.</param>
    /// <param name="ct">Cancellation.</param>
    public async Task SyncAsync(bool force, CancellationToken ct)
    {
        // The licence check comes before the semaphore, so a blocked pass records the reason and
        // touches nothing else.
        if (!Licensing.LicenseGate.AllowsFull)
        {
            SetResult(Licensing.LicenseGate.Reason);
            return;
        }

        var config = Settings;
        // A disabled plugin skips timer-driven passes but still honours a forced run.
        if (!config.Enabled && !force)
        {
            return;
        }

        // A manual/admin call waits out a running pass instead of (silently) failing;
        // the debounced and the 6h passes reschedule if one is already running.
        if (!await _running.WaitAsync(force ? TimeSpan.FromMinutes(2) : TimeSpan.Zero, ct).ConfigureAwait(false))
        {
            // A pass that could not get the slot retries 4 seconds later. Non-forced calls give up
            // immediately; forced calls give up after two minutes.
            ScheduleSync(false);
            return;
        }
        // A forced run always imports. The flag is cleared only after the slot is taken, so
        // requests arriving during this pass count for the next one.
        var syncListsNow = _syncListsNow | force;
        _syncListsNow = false;

        // Failures from both Arrs accumulate here and end up as one space-joined message.
        var errors = new List<string>();
        try
        {
            // Returning inside the try still runs the finally, so the semaphore is released.
            if (config.SyncUserIds.Length == 0)
            {
                SetResult(Localization.L.T("Niciun utilizator ales în setări.", "No user selected in settings."));
                return;
            }

            // First run against an existing Radarr: adopt its lists (names carry the tmdb
            // id) instead of re-creating every list as its own duplicate set.
            if (!State.Adopted && config.RadarrEnabled && Radarr(config).Configured)
            {
                // Adoption runs before GetFollowed, so the favourites it marks are followed in
                // this same pass.
                await AdoptAsync(config, ct).ConfigureAwait(false);
            }

            // The keys are unique because GetFollowed already merged entries by TMDb id.
            var followed = GetFollowed().ToDictionary(a => a.TmdbId, a => a.Name);

            if (config.RadarrEnabled)
            {
                await SyncTargetAsync(Radarr(config), followed, config, force, syncListsNow, errors, ct).ConfigureAwait(false);
            }
            if (config.SonarrEnabled)
            {
                // Sonarr lists point at this server's URL, and the series for them come from TMDb,
                // so a missing key skips Sonarr with an error.
                if (string.IsNullOrWhiteSpace(config.TmdbApiKey))
                {
                    errors.Add(Localization.L.T("Sonarr: lipsește cheia TMDb (serialele actorilor vin din TMDb).", "Sonarr: the TMDb API key is missing (actors' series come from TMDb)."));
                }
                else
                {
                    await SyncTargetAsync(Sonarr(config), followed, config, force, syncListsNow, errors, ct).ConfigureAwait(false);
                }
            }

            // A null result clears LastError; otherwise all collected messages become the new
            // error.
            SetResult(errors.Count == 0 ? null : string.Join(" ", errors));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Sincronizarea a eșuat");
            // An unexpected exception becomes the pass result, so it shows in the history instead
            // of escaping the timer callback.
            SetResult(e.Message);
        }
        finally
        {
            // Released on every path after the slot was taken, including early returns and
            // exceptions.
            _running.Release();
        }
    }

    /// <summary>
    /// Handles one Arr: checks its settings, reads its actor lists, applies the plan's deletes and
    /// then creates, rewrites the recorded map, and may trigger an import. Problems are added to
    /// errors rather than thrown.
    /// </summary>
    private async Task SyncTargetAsync(ArrClient arr, Dictionary<string, string> followed, PluginConfiguration config, bool force, bool syncListsNow, List<string> errors, CancellationToken ct)
    {
        if (!arr.Configured)
        {
            errors.Add(arr.Kind + Localization.L.T(": lipsește adresa sau cheia API.", ": the URL or API key is missing."));
            return;
        }
        var root = arr.Kind == ArrKind.Radarr ? config.RadarrRootFolder : config.SonarrRootFolder;
        var profile = arr.Kind == ArrKind.Radarr ? config.RadarrQualityProfileId : config.SonarrQualityProfileId;
        // A quality profile id of 0 or below means none has been chosen.
        if (string.IsNullOrWhiteSpace(root) || profile <= 0)
        {
            errors.Add(arr.Kind + Localization.L.T(": alege dosarul și profilul de calitate.", ": choose the folder and quality profile."));
            return;
        }

        List<ActorList> existing;
        try
        {
            existing = await arr.GetActorListsAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // If the lists cannot be read, nothing is planned and the recorded state for this Arr
            // is left unchanged.
            errors.Add(e.Message);
            return;
        }

        Dictionary<string, string> previous;
        lock (_stateLock)
        {
            // Copied under the lock so the plan works on a snapshot while the awaits below run.
            previous = new Dictionary<string, string>(State.FollowedBy(arr.Kind));
        }

        // For example, followed {1,2}, previous {2,3}, and lists on the server for 2 and 3 give
        // Create [1] and Delete [list 3].
        var plan = ListPlan.Build(followed, previous, existing);
        // This becomes the new record: everything followed now, plus any deletion that was held
        // back or failed.
        var keep = new Dictionary<string, string>(followed);
        var changed = false;

        // For example, if five lists would be deleted, 5 > 3, so none are deleted and the error
        // names them; a forced run deletes them anyway.
        if (plan.Delete.Count > MaxAutomaticDeletes && !force)
        {
            var names = string.Join(", ", plan.Delete.Select(l => l.Name));
            errors.Add(arr.Kind + ": " + Localization.L.T(
                $"{plan.Delete.Count} liste de șters deodată ({names}); nu șterg automat - apasă „Sincronizează acum” dacă e corect.",
                $"{plan.Delete.Count} lists to delete at once ({names}); not deleting automatically - press “Sync now” if this is correct."));
            foreach (var list in plan.Delete)
            {
                // Build only deletes ids present in previous, so this lookup always succeeds.
                // Keeping the id recorded makes the next pass plan the deletion again.
                keep[list.TmdbId] = previous[list.TmdbId]; // retried next pass
            }
            // Cleared so the delete loop below does nothing.
            plan.Delete.Clear();
        }

        foreach (var list in plan.Delete)
        {
            try
            {
                // Only the list is removed; the message states that titles already added stay.
                await arr.DeleteListAsync(list.Id, ct).ConfigureAwait(false);
                Log("remove", arr.Kind + Localization.L.T($": am șters lista „{list.Name}” (filmele/serialele adăugate rămân).", $": deleted list “{list.Name}” (movies/series already added stay)."));
                changed = true;
            }
            catch (Exception e)
            {
                // A failed deletion stays recorded, so the next pass tries it again.
                keep[list.TmdbId] = previous[list.TmdbId]; // failed to delete; retry next pass
                errors.Add(e.Message);
            }
        }

        // Creates run in the plan's alphabetical order. A failed create stays in keep, and the
        // next pass recreates it because the list is still absent on the server.
        foreach (var entry in plan.Create)
        {
            var name = ListName(config, entry.Value, entry.Key);
            try
            {
                if (arr.Kind == ArrKind.Radarr)
                {
                    await arr.CreateRadarrListAsync(name, entry.Key, config, ct).ConfigureAwait(false);
                }
                else
                {
                    // Radarr receives the TMDb id directly, while Sonarr receives a URL on this
                    // server that it polls for the actor's series.
                    await arr.CreateSonarrListAsync(name, SonarrListUrl(config, entry.Key), config, ct).ConfigureAwait(false);
                }
                Log("add", arr.Kind + Localization.L.T($": am creat lista „{name}”.", $": created list “{name}”."));
                changed = true;
            }
            catch (Exception e)
            {
                errors.Add(e.Message);
            }
        }

        lock (_stateLock)
        {
            // The recorded map is replaced in place, so State keeps the same dictionary instance.
            var f = State.FollowedBy(arr.Kind);
            f.Clear();
            foreach (var kv in keep)
            {
                f[kv.Key] = kv.Value;
            }
        }

        // An import is triggered only when this Arr actually changed and an import was requested.
        if (changed && syncListsNow)
        {
            try
            {
                await arr.SyncListsAsync(ct).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                errors.Add(e.Message);
            }
        }
    }

    /// <summary>Takes over pre-existing "Name - tmdb" lists: marks their actors favourite and
    /// seeds state so the next pass neither duplicates nor deletes them.</summary>
    private async Task AdoptAsync(PluginConfiguration config, CancellationToken ct)
    {
        // Favourites from adoption are written only to the first configured user that resolves.
        var owner = SyncUsers().FirstOrDefault();
        if (owner == null)
        {
            return;
        }

        // If this read fails, the exception reaches SyncAsync's catch and Adopted stays false, so
        // adoption is retried on the next pass.
        var lists = await Radarr(config).GetActorListsAsync(ct).ConfigureAwait(false);
        // Actors that are already favourited are skipped.
        var already = new HashSet<string>(GetFollowed().Select(a => a.TmdbId));
        var adopted = new List<string>();
        var missing = new List<string>();

        _adopting = true;
        try
        {
            // When several lists share one TMDb id, only the first is considered.
            foreach (var list in lists
                         .Where(l => !already.Contains(l.TmdbId))
                         .GroupBy(l => l.TmdbId)
                         .Select(g => g.First()))
            {
                var person = FindPerson(list.TmdbId);
                if (person == null)
                {
                    missing.Add(list.Name);
                    continue;
                }
                // No user data means the favourite cannot be stored, so the list counts as
                // missing.
                var data = _userData.GetUserData(owner, person);
                if (data == null)
                {
                    missing.Add(list.Name);
                    continue;
                }
                data.IsFavorite = true;
                // This save can raise UserDataSaved; with _adopting set, OnUserDataSaved only
                // schedules a pass.
                _userData.SaveUserData(owner, person, data, UserDataSaveReason.UpdateUserRating, ct);
                adopted.Add(person.Name);
            }
        }
        finally
        {
            // Reset in finally, so a failure does not leave later favourite toggles silent.
            _adopting = false;
        }

        lock (_stateLock)
        {
            // Set even when nothing was adopted; ResetAdoption clears it. The Log call below saves
            // the state.
            State.Adopted = true;
        }
        Log("info", Localization.L.T(
            $"Preluare liste Radarr: {(adopted.Count == 0 ? "niciun actor nou" : string.Join(", ", adopted) + " marcați favoriți pentru " + owner.Username)}" + (missing.Count == 0 ? "." : $"; nu sunt în biblioteca Jellyfin (rămân doar în Radarr): {string.Join(", ", missing)}."),
            $"Radarr lists adopted: {(adopted.Count == 0 ? "no new actors" : string.Join(", ", adopted) + " marked as favorites for " + owner.Username)}" + (missing.Count == 0 ? "." : $"; not in the Jellyfin library (kept only in Radarr): {string.Join(", ", missing)}.")));
    }

    /// <summary>Person in the Jellyfin library carrying a given TMDb id.</summary>
    public BaseItem FindPerson(string tmdbId) => _library.GetItemList(new InternalItemsQuery
    {
        IncludeItemTypes = [BaseItemKind.Person],
        HasAnyProviderId = new Dictionary<string, string> { [MetadataProvider.Tmdb.ToString()] = tmdbId },
        Limit = 1
    }).FirstOrDefault();

    /// <summary>Read-only access to sync state (history, plan) for the UI.</summary>
    public void ReadState(Action<SyncState> read)
    {
        lock (_stateLock)
        {
            // The callback runs while holding the lock, so other state writers wait until it
            // returns.
            read(State);
        }
    }

    /// <summary>Next run re-adopts existing lists.</summary>
    public void ResetAdoption()
    {
        lock (_stateLock)
        {
            // The next pass with Radarr enabled and configured runs AdoptAsync again.
            State.Adopted = false;
        }
    }

    private IEnumerable<global::Jellyfin.Database.Implementations.Entities.User> SyncUsers()
    {
        // Enumerated lazily, so each loop reads the current settings; ids that do not parse or
        // resolve are skipped.
        foreach (var id in Settings.SyncUserIds)
        {
            var user = Guid.TryParse(id, out var g) ? _users.GetUserById(g) : null;
            if (user != null)
            {
                yield return user;
            }
        }
    }

    private void SetResult(string error)
    {
        lock (_stateLock)
        {
            // A repeated identical error is added to the history only once, but LastSync updates
            // on every result.
            if (error != null && error != State.LastError)
            {
                State.Add("error", error);
            }
            State.LastSync = DateTimeOffset.UtcNow;
            State.LastError = error;
            Persist();
        }
        if (error != null)
        {
            // Errors are also written to the server log as warnings.
            _logger.LogWarning("Sincronizare: {0}", error);
        }
    }

    public void Log(string kind, string text)
    {
        // Every entry goes to both the server log and the saved history.
        _logger.LogInformation(text);
        lock (_stateLock)
        {
            State.Add(kind, text);
            Persist();
        }
    }

    /// <summary>Caller holds <see cref="_stateLock"/>.</summary>
    private void Persist()
    {
        try
        {
            // A failed save is logged and swallowed, so a disk problem never aborts a pass.
            State.Save(StateFile);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Starea nu s-a putut salva");
        }
    }
}

/// <summary>One entry of the sync history shown in the UI.</summary>
public sealed class LogEntry
{
    public DateTimeOffset At { get; set; }
    public string Kind { get; set; } = "info";
    public string Text { get; set; } = string.Empty;
}

/// <summary>Sync state: which actors each Arr instance currently carries, plus the history log.</summary>
public sealed class SyncState
{
    /// <summary>
    /// The history keeps at most this many entries.
    /// </summary>
    private const int MaxLog = 300;

    /// <summary>Tmdb id -> actor name, per Arr instance.</summary>
    public Dictionary<string, string> RadarrFollowed { get; set; } = new();
    public Dictionary<string, string> SonarrFollowed { get; set; } = new();

    /// <summary>Set once pre-existing Arr lists have been adopted (first run only).</summary>
    public bool Adopted { get; set; }

    public DateTimeOffset? LastSync { get; set; }
    public string LastError { get; set; }
    public List<LogEntry> Log { get; set; } = new();

    /// <summary>
    /// Returns the live dictionary, not a copy, so callers must hold _stateLock.
    /// </summary>
    public Dictionary<string, string> FollowedBy(ArrKind kind) => kind == ArrKind.Radarr ? RadarrFollowed : SonarrFollowed;

    public void Add(string kind, string text)
    {
        // The newest entry goes first. For example, a 301st entry triggers RemoveRange(300, 1),
        // which drops the oldest.
        Log.Insert(0, new LogEntry { At = DateTimeOffset.UtcNow, Kind = kind, Text = text });
        if (Log.Count > MaxLog)
        {
            Log.RemoveRange(MaxLog, Log.Count - MaxLog);
        }
    }

    public static SyncState Load(string file)
    {
        try
        {
            if (File.Exists(file))
            {
                // A file that deserializes to null also yields a fresh state.
                return System.Text.Json.JsonSerializer.Deserialize<SyncState>(File.ReadAllText(file)) ?? new SyncState();
            }
        }
        catch (Exception)
        {
            // corrupt state - start fresh rather than crash the sync
        }
        // A missing file, like an unreadable one, starts from an empty state: nothing recorded and
        // adoption not yet done.
        return new SyncState();
    }

    public void Save(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // The state is written to a temporary file and then moved over the old one, so an
        // interrupted write leaves the previous file intact.
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, file, true);
    }
}

/// <summary>Desired Arr lists, diffed against what the server carries.</summary>
public sealed class ListPlan
{
    /// <summary>tmdbId -&gt; actor name, in alphabetical order (new lists appear in a stable order).</summary>
    public List<KeyValuePair<string, string>> Create { get; } = new();

    public List<ActorList> Delete { get; } = new();

    /// <summary>
    /// Creates lists for followed ids with no list on the server, and deletes lists only for ids
    /// recorded last time that are no longer followed.
    /// </summary>
    public static ListPlan Build(IReadOnlyDictionary<string, string> followed, IReadOnlyDictionary<string, string> previous, IReadOnlyCollection<ActorList> existing)
    {
        var plan = new ListPlan();
        // Only ids matter here, so duplicate lists for one id count once.
        var have = new HashSet<string>(existing.Select(l => l.TmdbId));

        // A recorded id whose list was removed by hand on the server is created again.
        foreach (var kv in followed.OrderBy(a => a.Value, StringComparer.CurrentCultureIgnoreCase))
        {
            if (!have.Contains(kv.Key))
            {
                plan.Create.Add(kv);
            }
        }
        foreach (var list in existing)
        {
            // Lists for ids never recorded, such as ones made by hand, are never deleted. Every
            // list carrying a dropped id is deleted, including duplicates.
            if (previous.ContainsKey(list.TmdbId) && !followed.ContainsKey(list.TmdbId))
            {
                plan.Delete.Add(list);
            }
        }
        return plan;
    }
}
