// Stand-in for the TMDb API v3, which can't be had here: the configuration, a person's TV credits
// and a series' external ids, from data/tmdb.json.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace FavoriteActors.Stubs;

public sealed class TmdbStandIn(string apiKey, string dataFile)
{
    private readonly JsonNode _data = JsonNode.Parse(File.ReadAllText(dataFile))!;

    public void Map(IEndpointRouteBuilder app)
    {
        var api = app.MapGroup("/3").AddEndpointFilter(async (context, next) =>
        {
            var request = context.HttpContext.Request;
            return request.Query["api_key"] == apiKey || request.Headers.Authorization == "Bearer " + apiKey
                ? await next(context)
                : Status(401, 7, "Invalid API key: You must be granted a valid key.");
        });
        api.MapGet("configuration", () => _data["configuration"]);
        // Only the cast is returned, from the file; TMDb's tv_credits also returns a crew array.
        api.MapGet("person/{id:int}/tv_credits", (int id) => _data["credits"]![id.ToString()] is { } cast
            ? Results.Ok(new JsonObject { ["id"] = id, ["cast"] = cast.DeepClone() })
            : NotFound());
        // Only tvdb_id and imdb_id are returned, while TMDb's external_ids also carries other ids.
        api.MapGet("tv/{id:int}/external_ids", (int id) => _data["tv"]![id.ToString()] is { } ids
            ? Results.Ok(new JsonObject { ["id"] = id, ["tvdb_id"] = ids["tvdb_id"]?.DeepClone(), ["imdb_id"] = ids["imdb_id"]?.DeepClone() })
            : NotFound());
    }

    private static IResult NotFound() => Status(404, 34, "The resource you requested could not be found.");

    private static IResult Status(int http, int code, string message)
        => Results.Json(new JsonObject { ["success"] = false, ["status_code"] = code, ["status_message"] = message }, statusCode: http);
}
