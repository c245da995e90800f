using System.Security.Claims;
using System.Text.Encodings.Web;
using FavoriteActors.Stubs;
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Net;
using MediaBrowser.Model.Entities;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;

namespace FavoriteActors.Example;

/// <summary>
/// Does the Jellyfin server's part for the plugin: creates it as the plugin manager does, registers
/// the server services its classes take, runs its controllers with Jellyfin's JSON, admin key and
/// error answers, and serves the few server routes the plugin's users go through.
/// </summary>
public static class ExampleHost
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var settings = builder.Configuration;
        var data = settings["DataPath"] ?? Path.Combine(AppContext.BaseDirectory, "jellyfin-data");
        var jellyfin = new JellyfinStandIns(Path.Combine(AppContext.BaseDirectory, "data", "library.json"), data, settings["UICulture"] ?? "en-US");

        var plugin = new Plugin(jellyfin.Paths, jellyfin.Xml);
        var folder = Path.Combine(jellyfin.Paths.PluginsPath, "FavoriteActors");
        // Both folders must exist before the configuration is saved, because XmlFileSerializer
        // writes with File.Create, and File.Create throws on a missing directory.
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(jellyfin.Paths.PluginConfigurationsPath);
        plugin.SetAttributes(Path.Combine(folder, "FavoriteActors.dll"), folder, typeof(Plugin).Assembly.GetName().Version!);

        var services = builder.Services;
        services.AddSingleton(jellyfin.Library);
        services.AddSingleton(jellyfin.Users);
        services.AddSingleton(jellyfin.UserData);
        services.AddSingleton(jellyfin.ServerConfiguration);
        // The application host argument is null, so this call works only as long as the
        // registrator leaves that argument unused.
        new PluginServiceRegistrator().RegisterServices(services, null!);
        services.AddControllers().AddApplicationPart(typeof(Plugin).Assembly)
            .AddJsonOptions(o => o.JsonSerializerOptions.PropertyNamingPolicy = null);
        // Minimal API routes read a separate set of JSON options from the controllers, so the
        // naming policy has to be set a second time here.
        services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        // AdminKey is the default scheme, so it runs on every request; a request without the key
        // stays anonymous rather than being rejected at this point.
        services.AddAuthentication(AdminKey.Name).AddScheme<AuthenticationSchemeOptions, AdminKey>(AdminKey.Name, null);
        // Only the Administrator role is checked, and AdminKey is the one place that grants it.
        services.AddAuthorization(o => o.AddPolicy("RequiresElevation", p => p.RequireRole("Administrator")));

        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (Exception e) when (!context.Response.HasStarted)
            {
                // As an example, LicenseGate.Require throws SecurityException, which becomes a 403
                // whose body is just the Reason text. An ArgumentException, including
                // ArgumentNullException, becomes a 400, and any other exception becomes a 500.
                context.Response.StatusCode = e switch
                {
                    SecurityException => StatusCodes.Status403Forbidden,
                    ArgumentException => StatusCodes.Status400BadRequest,
                    _ => StatusCodes.Status500InternalServerError,
                };
                await context.Response.WriteAsync(e.Message);
            }
        });
        // The stand-in for the web client, which opens the configuration pages.
        app.UseFileServer(new FileServerOptions { FileProvider = new PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, "web")), RequestPath = "/web" });
        // Authentication has to run before authorization so the role claim is present when the
        // policy is checked; the /web files come earlier and need no key.
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();

        // The empty prefix keeps every route at its own path while putting all of them behind the
        // admin policy.
        var admin = app.MapGroup(string.Empty).RequireAuthorization("RequiresElevation");
        // The route answers only for the plugin's own id; any other GUID gets a 404.
        admin.MapGet("Plugins/{id:guid}/Configuration", (Guid id) => id == plugin.Id ? Results.Ok(plugin.Configuration) : Results.NotFound());
        admin.MapPost("Plugins/{id:guid}/Configuration", (Guid id, PluginConfiguration configuration) =>
        {
            if (id != plugin.Id)
            {
                return Results.NotFound();
            }
            plugin.UpdateConfiguration(configuration);
            return Results.NoContent();
        });
        // The "N" format writes 32 hex digits without hyphens, the same form the tests use for
        // SyncUserIds.
        admin.MapGet("Users", (IUserManager users) => users.GetUsers().Select(u => new { Name = u.Username, Id = u.Id.ToString("N") }));
        // userId comes from the query string. An unknown user or item reaches Favorite as null and
        // gets a 404.
        admin.MapPost("UserFavoriteItems/{itemId:guid}", (Guid itemId, Guid userId, IUserManager users, ILibraryManager library, IUserDataManager userData) =>
            Favorite(users.GetUserById(userId), library.GetItemById(itemId), true, userData));
        admin.MapDelete("UserFavoriteItems/{itemId:guid}", (Guid itemId, Guid userId, IUserManager users, ILibraryManager library, IUserDataManager userData) =>
            Favorite(users.GetUserById(userId), library.GetItemById(itemId), false, userData));
        // This route sits outside the admin group, so the pages load without the key; the name
        // must match a page's Name exactly.
        app.MapGet("web/ConfigurationPage", (string name) =>
        {
            var page = plugin.GetPages().FirstOrDefault(p => p.Name == name);
            // If no page has that name, or the assembly has no resource at its path, the stream is
            // null and the route answers 404. The content type is chosen by the file suffix alone.
            var stream = page is null ? null : typeof(Plugin).Assembly.GetManifestResourceStream(page.EmbeddedResourcePath);
            return stream is null
                ? Results.NotFound()
                : Results.Stream(stream, page!.EmbeddedResourcePath.EndsWith(".js", StringComparison.Ordinal) ? "application/javascript" : "text/html");
        });
        return app;
    }

    /// <summary>Marks or unmarks a favourite the way Jellyfin saves it, so UserDataSaved fires.</summary>
    public static IResult Favorite(User? user, MediaBrowser.Controller.Entities.BaseItem? item, bool favorite, IUserDataManager userData)
    {
        if (user is null || item is null)
        {
            return Results.NotFound();
        }
        // GetUserData hands back a separate object, so setting IsFavorite here changes nothing
        // until SaveUserData is called.
        var data = userData.GetUserData(user, item)!;
        data.IsFavorite = favorite;
        userData.SaveUserData(user, item, data, UserDataSaveReason.UpdateUserRating, CancellationToken.None);
        // The answer reflects the values just saved, with the item id in "N" form.
        return Results.Ok(new { data.IsFavorite, data.Key, ItemId = item.Id.ToString("N") });
    }

    /// <summary>An administrator is whoever sends the AdminApiKey setting in the X-Emby-Token header.</summary>
    private sealed class AdminKey(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IConfiguration settings)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        public const string Name = "AdminKey";

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            // The key is read again on every request. A missing or empty AdminApiKey means no
            // request is ever treated as an administrator.
            var key = settings["AdminApiKey"];
            // The header is compared as StringValues, so a header sent with several values never
            // equals the key.
            if (string.IsNullOrEmpty(key) || Request.Headers["X-Emby-Token"] != key)
            {
                // NoResult rather than Fail lets the request carry on unauthenticated; the admin
                // routes then turn it away through the policy challenge.
                return Task.FromResult(AuthenticateResult.NoResult());
            }
            var identity = new ClaimsIdentity([new Claim(ClaimTypes.Role, "Administrator")], Name);
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Name)));
        }
    }
}
