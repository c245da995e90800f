// Stand-in for Radarr and Sonarr, which can't be had here: their API v3 routes that the plugin
// calls, with the titles from data/catalogue.json and the import lists, added titles and commands
// kept in memory.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace FavoriteActors.Stubs;

public sealed class ArrStandIn
{
    private readonly string _kind;
    private readonly string _apiKey;
    private readonly JsonObject _catalogue;
    private readonly object _lock = new();

    /// <param name="kind">"Radarr" or "Sonarr".</param>
    public ArrStandIn(string kind, string apiKey, string catalogueFile)
    {
        _kind = kind;
        _apiKey = apiKey;
        _catalogue = JsonNode.Parse(File.ReadAllText(catalogueFile))![kind]!.AsObject();
    }

    private bool Radarr => _kind == "Radarr";

    private string Noun => Radarr ? "movie" : "series";

    /// <summary>The id a title is known by: TMDb for a movie, TVDB for a series.</summary>
    private string IdField => Radarr ? "tmdbId" : "tvdbId";

    public List<JsonObject> ImportLists { get; } = [];

    public List<JsonObject> Added { get; } = [];

    public List<JsonObject> Commands { get; } = [];

    public void Map(IEndpointRouteBuilder app)
    {
        var api = app.MapGroup("/api/v3").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers["X-Api-Key"] == _apiKey ? await next(context) : Results.Unauthorized());

        api.MapGet("system/status", () => new JsonObject { ["appName"] = _kind, ["version"] = _catalogue["version"]!.DeepClone() });
        // This is a fixed answer: listSyncLevel always comes back as disabled, whereas Radarr and
        // Sonarr return the level set in their import list settings.
        api.MapGet("config/importlist", () => new JsonObject { ["id"] = 1, ["listSyncLevel"] = "disabled" });
        api.MapGet("rootfolder", () => new JsonArray([.. _catalogue["rootFolders"]!.AsArray().Select((path, i) => new JsonObject { ["id"] = i + 1, ["path"] = path!.DeepClone() })]));
        api.MapGet("qualityprofile", () => _catalogue["qualityProfiles"]);
        api.MapGet("importlist/schema", () => _catalogue["schemas"]);
        api.MapGet("importlist", () => Locked(() => new JsonArray([.. ImportLists.Select(l => l.DeepClone())])));
        api.MapPost("importlist", (JsonObject list) => Locked(() =>
        {
            var name = (string?)list["name"];
            if (string.IsNullOrWhiteSpace(name) || ImportLists.Any(l => (string?)l["name"] == name))
            {
                return Error("name", "Should be unique and not empty");
            }
            if (!_catalogue["schemas"]!.AsArray().Any(s => (string?)s!["implementation"] == (string?)list["implementation"]))
            {
                return Error("implementation", "Unknown list type");
            }
            list["id"] = ImportLists.Select(l => (int)l["id"]!).DefaultIfEmpty().Max() + 1;
            ImportLists.Add(list);
            return Results.Created("importlist/" + list["id"], list);
        }));
        api.MapDelete("importlist/{id:int}", (int id) => Locked(() =>
            ImportLists.RemoveAll(l => (int)l["id"]! == id) > 0 ? Results.Ok() : Results.NotFound()));
        // Commands are stored with status queued and never carried out. Radarr and Sonarr do run
        // them; an ImportListSync, for example, fetches the lists.
        api.MapPost("command", (JsonObject command) => Locked(() =>
        {
            command["id"] = Commands.Count + 1;
            command["status"] = "queued";
            Commands.Add(command);
            return Results.Created("command/" + command["id"], command);
        }));

        api.MapGet(Noun + "/lookup", (string? term) => Locked(() => new JsonArray([.. Lookup(term ?? string.Empty)])));
        api.MapPost(Noun, (JsonObject title) => Locked(() => Add(title)));
        if (Radarr)
        {
            api.MapGet("movie/lookup/tmdb", (int tmdbId) => Locked(() =>
                Lookup("tmdb:" + tmdbId).FirstOrDefault() is { } movie ? Results.Ok(movie) : Results.NotFound()));
            api.MapGet("movie", (int? tmdbId) => Locked(() =>
                new JsonArray([.. Added.Where(m => tmdbId is null || (int?)m["tmdbId"] == tmdbId).Select(m => m.DeepClone())])));
        }
    }

    /// <summary>
    /// Titles for "tmdb:", "imdb:" and "tvdb:" terms, else those whose title holds the term; a title
    /// already added comes back as added, with its id and path.
    /// </summary>
    private IEnumerable<JsonNode> Lookup(string term)
    {
        var parts = term.Split(':', 2, StringSplitOptions.TrimEntries);
        Func<JsonNode, bool> match = parts.Length == 2 && parts[0] is "tmdb" or "imdb" or "tvdb"
            ? t => t[parts[0] + "Id"]?.ToString() == parts[1]
            : t => ((string?)t["title"] ?? string.Empty).Contains(term.Trim(), StringComparison.OrdinalIgnoreCase);
        return _catalogue["titles"]!.AsArray()
            .Where(t => term.Trim().Length > 0 && match(t!))
            .Select(t => Added.FirstOrDefault(a => (int?)a[IdField] == (int?)t![IdField])?.DeepClone() ?? t!.DeepClone());
    }

    private IResult Add(JsonObject title)
    {
        if (Added.Any(a => (int?)a[IdField] == (int?)title[IdField]))
        {
            return Error(IdField, $"This {Noun} has already been added");
        }
        if (!_catalogue["rootFolders"]!.AsArray().Any(r => (string?)r == (string?)title["rootFolderPath"]))
        {
            return Error("rootFolderPath", "Root folder does not exist");
        }
        if (!_catalogue["qualityProfiles"]!.AsArray().Any(q => (int?)q!["id"] == (int?)title["qualityProfileId"]))
        {
            return Error("qualityProfileId", "Quality profile does not exist");
        }
        title["id"] = Added.Count + 1;
        title["path"] = $"{title["rootFolderPath"]}/{title["title"]} ({title["year"]})";
        Added.Add(title);
        return Results.Created(Noun + "/" + title["id"], title);
    }

    private static IResult Error(string property, string message)
        => Results.BadRequest(new JsonArray(new JsonObject { ["propertyName"] = property, ["errorMessage"] = message }));

    private T Locked<T>(Func<T> action)
    {
        lock (_lock)
        {
            return action();
        }
    }
}
