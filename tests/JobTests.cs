using System.Net;
using System.Text.Json.Nodes;
using FavoriteActors.Licensing;
using FavoriteActors.Sync;
using Xunit;

namespace FavoriteActors.Tests;

public class JobTests
{
    private const string Ana = "Ana Voicu";

    /// <summary>
    /// First throws if the list has no field with that name. A number value is turned into text, so
    /// a personId of 1001 reads as "1001".
    /// </summary>
    private static string? Field(JsonObject list, string name)
        => list["fields"]!.AsArray().First(f => (string?)f!["name"] == name)!["value"]?.ToString();

    /// <summary>
    /// Builds a Radarr list of the kind the plugin makes itself, with the TMDb id in personId; the
    /// tests use it to plant lists the plugin did not create.
    /// </summary>
    private static JsonObject RadarrList(int id, string tmdbId, string name) => new()
    {
        ["id"] = id,
        ["implementation"] = "TMDbPersonImport",
        ["name"] = name,
        ["fields"] = new JsonArray(new JsonObject { ["name"] = "personId", ["value"] = tmdbId }),
    };

    /// <summary>Favourites marked while no sync user is set raise no sync of their own.</summary>
    private static void QuietFavorites(PluginHost host, params string[] names)
    {
        var users = host.Config.SyncUserIds;
        host.Config.SyncUserIds = [];
        foreach (var name in names)
        {
            host.Favorite(name, true);
        }
        // The sync users are put back only after marking, so a later explicit SyncAsync does see
        // these favourites.
        host.Config.SyncUserIds = users;
    }

    [Fact]
    public async Task FavoriteCreatesOneListPerActorAndUnmarkingDeletesIt()
    {
        await using var host = await PluginHost.StartAsync();

        host.Favorite(Ana, true);
        // The test waits until both services have one list each and Sonarr has received one
        // command; Radarr's command is checked after that.
        await PluginHost.Eventually(() => host.Radarr.ImportLists.Count == 1 && host.Sonarr.ImportLists.Count == 1 && host.Sonarr.Commands.Count == 1);

        var radarr = host.Radarr.ImportLists[0];
        // A list is named "<actor> - <TMDb id>", so Ana Voicu with id 1001 gives "Ana Voicu -
        // 1001".
        Assert.Equal(("TMDbPersonImport", "Ana Voicu - 1001", "1001"), ((string?)radarr["implementation"], (string?)radarr["name"], Field(radarr, "personId")));
        var sonarr = host.Sonarr.ImportLists[0];
        Assert.Equal("CustomImport", (string?)sonarr["implementation"]);
        // The Sonarr list points back at the plugin's own Sonarr route on EmbyLocalUrl, carrying
        // the list token. That same route is tested in
        // SonarrListGivesTheFollowedActorsSeriesForTheRightTokenOnly.
        Assert.Equal(host.Config.EmbyLocalUrl + "/FavoriteActors/Sonarr/1001?Token=" + host.Config.ListToken, Field(sonarr, "baseUrl"));
        Assert.Equal("ImportListSync", (string?)host.Radarr.Commands.Single()["name"]);

        host.Favorite(Ana, false);
        // Unmarking the favourite removes the list from both services.
        await PluginHost.Eventually(() => host.Radarr.ImportLists.Count == 0 && host.Sonarr.ImportLists.Count == 0);
    }

    [Fact]
    public async Task MassDeletionsAreHeldBackUnlessTheSyncIsForced()
    {
        await using var host = await PluginHost.StartAsync();
        QuietFavorites(host, Ana, "Bogdan Lazăr", "Corina Matei", "Dan Pavel");
        await host.Sync.SyncAsync(false, CancellationToken.None);
        Assert.Equal(4, host.Radarr.ImportLists.Count);

        // The sync user is gone, so nobody follows anyone.
        host.Config.SyncUserIds = [Guid.NewGuid().ToString("N")];
        await host.Sync.SyncAsync(false, CancellationToken.None);
        // The count is unchanged, so nothing was deleted; the expected error text is tied to
        // MaxAutomaticDeletes and must name one list more than that limit.
        Assert.Equal(4, host.Radarr.ImportLists.Count);
        Assert.Contains($"{ActorSync.MaxAutomaticDeletes + 1} lists to delete at once", host.Sync.State.LastError);

        (await host.PostAsync("FavoriteActors/Sync", new { })).EnsureSuccessStatusCode();
        Assert.Empty(host.Radarr.ImportLists);
        Assert.Empty(host.Sonarr.ImportLists);
    }

    [Fact]
    public async Task StatusShowsActorsLeftoverListsFavoritesWithoutTmdbAndErrors()
    {
        await using var host = await PluginHost.StartAsync();
        QuietFavorites(host, Ana, "Ioana Dinu");
        // Corina Matei has a list but is nobody's favourite, so she must appear as a leftover with
        // Followed false.
        host.Radarr.ImportLists.Add(RadarrList(9, "1003", "Corina Matei - 1003"));

        var status = await host.GetAsync("FavoriteActors/Status");

        var actors = status["Actors"]!.AsArray();
        Assert.Equal(2, actors.Count);
        // Ana is followed, and "maria" is the library user who marked her.
        Assert.Equal((Ana, true, "maria"), ((string?)actors[0]!["Name"], (bool)actors[0]!["Followed"]!, (string?)actors[0]!["Users"]![0]));
        Assert.Equal(("Corina Matei", false, "Corina Matei - 1003"), ((string?)actors[1]!["Name"], (bool)actors[1]!["Followed"]!, (string?)actors[1]!["RadarrList"]));
        // Ioana Dinu is a favourite without a TMDb id, so she gets no list and is reported apart
        // from the actors.
        Assert.Equal("Ioana Dinu", (string?)status["WithoutTmdb"]!.AsArray().Single());
        Assert.Null(status["RadarrError"]);

        host.Config.RadarrApiKey = "wrong";
        Assert.Contains("HTTP 401", (string?)(await host.GetAsync("FavoriteActors/Status"))["RadarrError"]);
    }

    [Fact]
    public async Task OptionsListFoldersAndProfilesOfBothServicesAndTmdbErrors()
    {
        await using var host = await PluginHost.StartAsync();

        var options = await host.GetAsync("FavoriteActors/Options");
        Assert.Equal(["/data/movies", "/data/kids-movies"], options["Radarr"]!["RootFolders"]!.AsArray().Select(f => (string?)f!["Value"]));
        Assert.Equal(("6", "HD-720p/1080p"), ((string?)options["Sonarr"]!["QualityProfiles"]![1]!["Value"], (string?)options["Sonarr"]!["QualityProfiles"]![1]!["Name"]));
        Assert.Null(options["TmdbError"]);

        // Keys given in the query are the ones used for this call: the TMDb and Sonarr keys fail,
        // while Radarr keeps its stored key and still answers.
        options = await host.GetAsync("FavoriteActors/Options?TmdbApiKey=wrong&SonarrApiKey=wrong");
        Assert.Contains("Invalid API key", (string?)options["TmdbError"]);
        Assert.Contains("HTTP 401", (string?)options["Sonarr"]!["Error"]);
        Assert.Null(options["Radarr"]!["Error"]);
    }

    [Fact]
    public async Task SeriesAreTheActorsMainRolesWithTheirTvdbIds()
    {
        await using var host = await PluginHost.StartAsync();

        var series = await host.GetAsync("FavoriteActors/Series/1001");

        Assert.Equal("""[{"TvdbId":7001,"Title":"Night Ferry"}]""", series["Series"]!.ToJsonString());
        // Night Ferry has a TVDB id and is returned as a series. Lighthouse Notes has none, so it
        // can only be named.
        Assert.Equal("""["Lighthouse Notes"]""", series["WithoutTvdb"]!.ToJsonString());
    }

    [Fact]
    public async Task SonarrListGivesTheFollowedActorsSeriesForTheRightTokenOnly()
    {
        await using var host = await PluginHost.StartAsync();
        QuietFavorites(host, Ana);
        // A client without the headers host.Http sends; the list route is reached with the token
        // alone.
        var anonymous = new HttpClient { BaseAddress = host.Http.BaseAddress };

        var list = await anonymous.GetStringAsync("FavoriteActors/Sonarr/1001?Token=" + host.Config.ListToken);
        // Unlike the plugin's other answers, this one uses Sonarr's camelCase names.
        Assert.Equal("""[{"tvdbId":7001,"title":"Night Ferry"}]""", list);
        // An actor who is not followed gives an empty list rather than a 404.
        Assert.Equal("[]", await anonymous.GetStringAsync("FavoriteActors/Sonarr/1002?Token=" + host.Config.ListToken));
        Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.GetAsync("FavoriteActors/Sonarr/1001?Token=wrong")).StatusCode);

        // A token typed in the settings reaches Sonarr whole, through the URL the list was given.
        host.Config.ListToken = "a+b #1";
        await host.Sync.SyncAsync(false, CancellationToken.None);
        Assert.Equal(list, await anonymous.GetStringAsync(Field(host.Sonarr.ImportLists.Single(), "baseUrl")));
    }

    [Fact]
    public async Task SearchFindsTitlesMarksWhatIsAddedAndFollowsAPastedTvLink()
    {
        await using var host = await PluginHost.StartAsync();
        (await host.PostAsync("FavoriteActors/Add", new { Kind = "movie", Id = 5003 })).EnsureSuccessStatusCode();

        var movies = await host.GetAsync("FavoriteActors/Search?Term=harbour&Kind=movie");
        var items = movies["Items"]!.AsArray();
        Assert.Equal(("The Quiet Harbour", false, "b2000000000040008000000000005001"), ((string?)items[0]!["Title"], (bool)items[0]!["InArr"]!, (string?)items[0]!["EmbyId"]));
        Assert.Equal(("Harbour Lights", true, "/data/movies/Harbour Lights (2021)"), ((string?)items[1]!["Title"], (bool)items[1]!["InArr"]!, (string?)items[1]!["ArrPath"]));
        Assert.Equal("/data/movies", (string?)movies["DefaultRootFolder"]);

        // A pasted TMDb TV link overrides Kind=movie. Series 6001 resolves to TVDB id 7001, and
        // the folders switch to Sonarr's.
        var series = await host.GetAsync("FavoriteActors/Search?Term=https://www.themoviedb.org/tv/6001-night-ferry&Kind=movie");
        Assert.Equal("series", (string?)series["Kind"]);
        Assert.Equal((7001, "c3000000000040008000000000007001"), ((int)series["Items"]![0]!["Id"]!, (string?)series["Items"]![0]!["EmbyId"]));
        Assert.Equal(["/data/tv"], series["RootFolders"]!.AsArray().Select(f => (string?)f));
    }

    [Fact]
    public async Task AddPutsAMovieInRadarrOnceAndNeedsAFolderAndProfile()
    {
        await using var host = await PluginHost.StartAsync();

        var added = JsonNode.Parse(await (await host.PostAsync("FavoriteActors/Add", new { Kind = "movie", Id = 5002 })).Content.ReadAsStringAsync())!;
        Assert.Equal(("Paper Lanterns", true), ((string?)added["Title"], (bool)added["InArr"]!));
        // When no folder is chosen, the first Radarr root folder is used.
        Assert.Equal("/data/movies", (string?)host.Radarr.Added.Single()["rootFolderPath"]);

        var again = await host.PostAsync("FavoriteActors/Add", new { Kind = "movie", Id = 5002 });
        Assert.Contains("is already in Radarr", await again.Content.ReadAsStringAsync());

        // A profile id of 0 counts as unset, and the add is refused before anything reaches
        // Sonarr, as the empty Added list shows.
        host.Config.SonarrQualityProfileId = 0;
        var unset = await host.PostAsync("FavoriteActors/Add", new { Kind = "series", Id = 7002 });
        Assert.Equal(HttpStatusCode.BadRequest, unset.StatusCode);
        Assert.Equal("Sonarr: choose the folder and quality profile in Settings.", await unset.Content.ReadAsStringAsync());
        Assert.Empty(host.Sonarr.Added);
    }

    [Fact]
    public async Task AdoptTakesOverAListMadeByHandForAPersonInTheLibrary()
    {
        await using var host = await PluginHost.StartAsync();
        host.Radarr.ImportLists.Add(RadarrList(5, "1004", "Dan by hand"));

        var status = JsonNode.Parse(await (await host.PostAsync("FavoriteActors/Adopt", new { })).Content.ReadAsStringAsync())!;

        var dan = status["Actors"]!.AsArray().Single();
        // Adopting keeps the hand-made Radarr list and its name instead of creating a second one.
        Assert.Equal(("Dan Pavel", true, "Dan by hand"), ((string?)dan!["Name"], (bool)dan["Followed"]!, (string?)dan["RadarrList"]));
        Assert.Single(host.Radarr.ImportLists);
        // Sonarr had no list for Dan, so one is created under the standard "<actor> - <TMDb id>"
        // name.
        Assert.Equal("Dan Pavel - 1004", (string?)host.Sonarr.ImportLists.Single()["name"]);
        Assert.True((bool)status["Adopted"]!);
    }

    [Fact]
    public async Task SavedSettingsKeepTheStoredTokenWhenItIsSentEmptyAndScheduleASync()
    {
        await using var host = await PluginHost.StartAsync();
        var token = host.Config.ListToken;
        var form = await host.GetAsync(PluginHost.ConfigurationPath);
        // An empty ListToken in the posted form must leave the stored token as it was, while other
        // fields such as MinEpisodes are saved.
        form["ListToken"] = string.Empty;
        form["MinEpisodes"] = 5;

        (await host.Http.PostAsync(PluginHost.ConfigurationPath, new StringContent(form.ToJsonString(), System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

        Assert.Equal((token, 5), (host.Config.ListToken, host.Config.MinEpisodes));
        // Saving the settings schedules a sync, which runs later; the test waits until LastSync is
        // set.
        await PluginHost.Eventually(() => host.Sync.State.LastSync is not null);
    }

    [Fact]
    public async Task ClosedGateStopsTheSyncAndTheGatedRoutes()
    {
        // Limited closes the gate, because AllowsFull needs a mode below Limited and Limited is
        // not below itself.
        await using var host = await PluginHost.StartAsync(LicenseMode.Limited);
        QuietFavorites(host, Ana);

        // Even a forced sync is refused, and the refusal is recorded as the sync's last error.
        await host.Sync.SyncAsync(true, CancellationToken.None);
        Assert.Equal(LicenseGate.Reason, host.Sync.State.LastError);
        Assert.Empty(host.Radarr.ImportLists);

        // Every one of these routes must answer 403 with the Reason text as its body, including
        // the Sonarr list route called with a valid token.
        var gated = new[]
        {
            await host.PostAsync("FavoriteActors/Sync", new { }),
            await host.PostAsync("FavoriteActors/Adopt", new { }),
            await host.PostAsync("FavoriteActors/Add", new { Kind = "movie", Id = 5002 }),
            await host.Http.GetAsync("FavoriteActors/Search?Term=harbour"),
            await host.Http.GetAsync("FavoriteActors/Series/1001"),
            await host.Http.GetAsync("FavoriteActors/Sonarr/1001?Token=" + host.Config.ListToken),
        };
        foreach (var response in gated)
        {
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Equal(LicenseGate.Reason, await response.Content.ReadAsStringAsync());
        }
        Assert.Empty(host.Radarr.Added);

        // The License route itself stays open, so the settings page can still show why the gate is
        // closed.
        var license = await host.GetAsync("FavoriteActors/License");
        Assert.Equal(("Limited", LicenseGate.Reason), ((string?)license["Mode"], (string?)license["Reason"]));
    }

    [Fact]
    public async Task EveryPageIsAnEmbeddedResourceOfThePlugin()
    {
        // With LicenseMode.None the gate is closed, yet every page must still load.
        await using var host = await PluginHost.StartAsync(LicenseMode.None);

        foreach (var page in Plugin.Instance!.GetPages())
        {
            using var resource = typeof(Plugin).Assembly.GetManifestResourceStream(page.EmbeddedResourcePath);
            // A missing resource gives a null stream and fails the check, just as an empty one
            // does; the resource path is the failure message.
            Assert.True(resource is { Length: > 0 }, page.EmbeddedResourcePath);
        }
    }
}
