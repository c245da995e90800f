/*
 * Checks the plugin's pure rules by calling static helpers and small types with hand-built input
 * and asserting on their results, without starting a host. The inputs cover both the expected
 * shapes and awkward ones, such as nulls, blanks, duplicates, corrupt files and values past a cap.
 * Parallel test runs are turned off for the whole assembly, because these tests and PluginHost
 * change static state such as LicenseGate.Mode and L.Culture, and each restores it in a finally
 * block.
 */
using FavoriteActors.Api;
using FavoriteActors.Arr;
using FavoriteActors.Licensing;
using FavoriteActors.Localization;
using FavoriteActors.Sync;
using FavoriteActors.Tmdb;
using MediaBrowser.Controller.Net;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FavoriteActors.Tests;

public class RuleTests
{
    /// <summary>
    /// Queries are joined with "|", so "tmdb:578|578" means a bare number is tried both as a TMDb
    /// id and as plain text. A TMDb URL overrides the requested kind, an IMDb id is lowercased, and
    /// a TVDB link with kind movie stays raw text. A ten-digit number yields only the raw text, and
    /// an unknown kind falls back to movie.
    /// </summary>
    [Theory]
    [InlineData("https://www.themoviedb.org/movie/578-jaws", "series", "movie", "tmdb:578")]
    [InlineData("https://www.themoviedb.org/ro-RO/tv/1399", "movie", "series", "tmdb:1399")]
    [InlineData("https://www.imdb.com/title/TT0111161/", "movie", "movie", "imdb:tt0111161")]
    [InlineData("https://thetvdb.com/series/81189", "series", "series", "tvdb:81189")]
    [InlineData("https://thetvdb.com/series/81189", "movie", "movie", "https://thetvdb.com/series/81189")]
    [InlineData("TVDB: 81189", "series", "series", "tvdb:81189")]
    [InlineData("578", "movie", "movie", "tmdb:578|578")]
    [InlineData("1234567890", "movie", "movie", "1234567890")]
    [InlineData("Jaws", "other", "movie", "Jaws")]
    [InlineData("   ", "series", "series", "")]
    public void SearchTermParse(string text, string kind, string expectedKind, string expectedQueries)
    {
        var term = SearchTerm.Parse(text, kind);
        Assert.Equal(expectedKind, term.Kind);
        Assert.Equal(expectedQueries, string.Join("|", term.Queries));
    }

    [Fact]
    public void SeriesFilterKeepsMainRolesOnly()
    {
        var credits = new List<TvCredit>
        {
            new() { TmdbId = 1, Name = "Drama", Character = "Lead", EpisodeCount = 10, GenreIds = [18], FirstAirDate = "2010-01-01" },
            new() { TmdbId = 2, Name = "Guest spot", Character = "Waiter", EpisodeCount = 2 },
            new() { TmdbId = 3, Name = "Talk show", Character = "Guest star", EpisodeCount = 40, GenreIds = [10767] },
            new() { TmdbId = 4, Name = "Awards", Character = "Himself - Host", EpisodeCount = 20 },
            new() { TmdbId = 5, Name = "Twice", Character = "Young Anna", EpisodeCount = 2, FirstAirDate = "2001-05-05" },
            new() { TmdbId = 5, Name = "Twice", Character = "Anna", EpisodeCount = 2 },
            new() { TmdbId = 0, Name = "No id", EpisodeCount = 50 },
        };

        // With the default configuration, the credits with id 0, genre 10767, the "Himself - Host"
        // self role and the lone two-episode guest spot are all dropped.
        var kept = SeriesFilter.MainRoles(credits, new PluginConfiguration()).ToList();

        // The two credits for TmdbId 5 merge into one, placed ahead of Drama; Twice first aired in
        // 2001, Drama in 2010.
        Assert.Equal(["Twice", "Drama"], kept.Select(c => c.Name));
        // Merged characters are joined with " / " in input order, and episode counts are summed: 2
        // + 2 = 4.
        Assert.Equal("Young Anna / Anna", kept[0].Character);
        Assert.Equal(4, kept[0].EpisodeCount);
        // Turning ExcludeSelfRoles off lets the "Himself - Host" credit through.
        Assert.Contains(SeriesFilter.MainRoles(credits, new PluginConfiguration { ExcludeSelfRoles = false }), c => c.TmdbId == 4);
    }

    [Fact]
    public void ListPlanDeletesOnlyRecordedListsAndCreatesOnlyMissingIds()
    {
        var followed = new Dictionary<string, string> { ["1"] = "Ana", ["2"] = "Bogdan", ["5"] = "Elena" };
        var previous = new Dictionary<string, string> { ["1"] = "Ana", ["3"] = "Cristi" };
        var existing = new List<ActorList>
        {
            new() { Id = 10, TmdbId = "1", Name = "Ana - 1" },
            new() { Id = 11, TmdbId = "3", Name = "Cristi - 3" },
            new() { Id = 12, TmdbId = "4", Name = "by hand" },
            new() { Id = 13, TmdbId = "2", Name = "Bogdan by hand" },
        };

        var plan = ListPlan.Build(followed, previous, existing);

        // Ids 1 and 2 already have a list, even the hand-made one for 2, so only 5 is created.
        Assert.Equal(["5"], plan.Create.Select(c => c.Key));
        // Only list 11 is deleted, because id 3 was recorded last time and is no longer followed.
        // List 12's id 4 was never recorded, so that list stays.
        Assert.Equal([11], plan.Delete.Select(l => l.Id));
    }

    /// <summary>
    /// The number is read from the segment after FavoriteActors/Sonarr, in any letter case and
    /// under any base path, ignoring a trailing slash or query. Non-numeric, missing, other paths
    /// and null all yield null.
    /// </summary>
    [Theory]
    [InlineData("http://jf:8096/FavoriteActors/Sonarr/287?Token=abc", "287")]
    [InlineData("http://jf/base/favoriteactors/sonarr/31/", "31")]
    [InlineData("http://jf/FavoriteActors/Sonarr/abc", null)]
    [InlineData("http://jf/FavoriteActors/Sonarr/?Token=abc", null)]
    [InlineData("http://jf/Other/287", null)]
    [InlineData(null, null)]
    public void SonarrListTmdbId(string? url, string? expected)
        => Assert.Equal(expected, ArrClient.SonarrListTmdbId(url));

    [Fact]
    public void ListNameFollowsTheTemplate()
    {
        Assert.Equal("Ana - 12", ActorSync.ListName(new PluginConfiguration(), "Ana", "12"));
        // A blank template falls back to the default, giving the same name as the default
        // configuration.
        Assert.Equal("Ana - 12", ActorSync.ListName(new PluginConfiguration { ListNameFormat = " " }, "Ana", "12"));
        // Known placeholders are replaced anywhere in the template, while an unknown one such as
        // {x} is left as written.
        Assert.Equal("[12] Ana {x}", ActorSync.ListName(new PluginConfiguration { ListNameFormat = "[{tmdb}] {name} {x}" }, "Ana", "12"));
    }

    [Fact]
    public void ParseCreditsReadsEveryField()
    {
        // The null cast entry is skipped, a missing name falls back to original_name, a null
        // episode_count reads as 0, and a missing character stays null.
        var credits = TmdbClient.ParseCredits("""
            {"cast":[
              {"id":7,"name":"Show","character":"Lead","episode_count":12,"genre_ids":[18,80],"first_air_date":"2015-02-03"},
              {"id":8,"original_name":"Original","episode_count":null},
              null
            ]}
            """);

        Assert.Equal(2, credits.Count);
        Assert.Equal((7, "Show", "Lead", 12, "2015-02-03"), (credits[0].TmdbId, credits[0].Name, credits[0].Character, credits[0].EpisodeCount, credits[0].FirstAirDate));
        Assert.Equal([18, 80], credits[0].GenreIds);
        Assert.Equal(("Original", 0, null), (credits[1].Name, credits[1].EpisodeCount, credits[1].Character));
        // A body without a cast array gives an empty list.
        Assert.Empty(TmdbClient.ParseCredits("{}"));
    }

    [Fact]
    public void SyncStateCapsTheLogAndSurvivesACorruptFile()
    {
        var state = new SyncState();
        // Adding 305 entries against a cap of 300 keeps the newest at index 0 and drops the five
        // oldest, entries 0 to 4.
        for (var i = 0; i < 305; i++)
        {
            state.Add("info", "entry " + i);
        }
        Assert.Equal(300, state.Log.Count);
        Assert.Equal("entry 304", state.Log[0].Text);
        Assert.Equal("entry 5", state.Log[^1].Text);

        // The directory named by the fresh GUID does not exist yet, so the round trip also needs
        // Save to create it.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "state.json");
        state.RadarrFollowed["1"] = "Ana";
        state.Save(file);
        Assert.Equal("Ana", SyncState.Load(file).RadarrFollowed["1"]);
        // A corrupt file loads as a fresh, empty state instead of throwing.
        File.WriteAllText(file, "{ not json");
        var fresh = SyncState.Load(file);
        Assert.Empty(fresh.Log);
        Assert.Empty(fresh.RadarrFollowed);
    }

    [Fact]
    public void LicenseGateOpensOnlyForTrialActiveAndPastDue()
    {
        try
        {
            // Every enum value is checked, so a new mode must fall on one side of the open set
            // defined below.
            foreach (var mode in Enum.GetValues<LicenseMode>())
            {
                LicenseGate.Mode = mode;
                var open = mode is LicenseMode.Trial or LicenseMode.Active or LicenseMode.PastDue;
                Assert.Equal(open, LicenseGate.AllowsFull);
                // Reason names the current mode whether the gate is open or shut.
                Assert.Contains(mode.ToString(), LicenseGate.Reason);
                if (open)
                {
                    LicenseGate.Require();
                }
                else
                {
                    // When the gate is shut, Require throws a SecurityException whose message is
                    // Reason; when open, the call above returns normally.
                    Assert.Equal(LicenseGate.Reason, Assert.Throws<SecurityException>(LicenseGate.Require).Message);
                }
            }
        }
        finally
        {
            // Resets the static mode so later tests, including those that build a PluginHost,
            // start from None.
            LicenseGate.Mode = LicenseMode.None;
        }
    }

    [Fact]
    public void TextFollowsTheCulture()
    {
        var before = L.Culture;
        try
        {
            // L.Culture is a function read at each call, so swapping it changes the language at
            // once. L.T returns its first text under ro-RO and its second under en-US.
            L.Culture = () => "ro-RO";
            Assert.Equal("da", L.T("da", "yes"));
            L.Culture = () => "en-US";
            Assert.Equal("yes", L.T("da", "yes"));
        }
        finally
        {
            // Restores the original culture source so other tests keep their language.
            L.Culture = before;
        }
    }
}
