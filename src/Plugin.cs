/*
 * Registers the plugin with the server and exposes the instance through a static property assigned
 * in the constructor. When a configuration is saved, an empty ListToken is replaced by the current
 * one, and a static ConfigurationChanged event is raised after the base save. GetPages publishes
 * four embedded resources: two HTML pages, each with a script entry, and only the first page is
 * shown in the main menu.
 */
using System.Collections.Generic;
using FavoriteActors.Localization;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;

namespace FavoriteActors;

public class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
{
    public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
        : base(applicationPaths, xmlSerializer)
    {
        // Static readers see null until the host has built the plugin, and a later construction
        // replaces the stored instance.
        Instance = this;
    }

    /// <summary>
    /// Id returns this fixed value, so the server identifies the plugin by it across restarts.
    /// </summary>
    public static readonly Guid PluginId = new("ff8dea50-e8ab-4644-9e2f-74e96d365089");

    public static Plugin? Instance { get; private set; }

    public static event EventHandler? ConfigurationChanged;

    public override string Name => "Favorite Actors by taldero";

    public override string Description => L.T(
        "Actorii adăugați la favorite sunt urmăriți automat în Radarr (filmele lor) și Sonarr (serialele în care au rol principal).",
        "Favorite actors are followed automatically in Radarr (their movies) and Sonarr (series where they have a main role).");

    public override Guid Id => PluginId;

    /// <summary>
    /// Only the path is computed here; nothing in this property creates the folder.
    /// </summary>
    public string StateDirectory => Path.Combine(DataFolderPath, "state");

    public override void UpdateConfiguration(BasePluginConfiguration configuration)
    {
        var next = (PluginConfiguration)configuration;
        // An incoming empty token never blanks the stored one, so changing the token needs a
        // non-empty value.
        if (string.IsNullOrEmpty(next.ListToken))
        {
            next.ListToken = Configuration.ListToken;
        }

        base.UpdateConfiguration(next);
        // Raised after the base save, so handlers reading Configuration already see the new
        // settings; being static, subscribers need no plugin instance.
        ConfigurationChanged?.Invoke(this, EventArgs.Empty);
    }

    public IEnumerable<PluginPageInfo> GetPages() =>
    [
        new PluginPageInfo
        {
            // Entries without DisplayName serve a page's script, and each EmbeddedResourcePath
            // must match a resource embedded in the assembly.
            Name = "favoriteactors",
            DisplayName = L.T("Actori favoriți", "Favorite Actors"),
            EmbeddedResourcePath = "FavoriteActors.Configuration.favoriteactors.html",
            EnableInMainMenu = true,
            MenuIcon = "recent_actors",
        },
        new PluginPageInfo
        {
            Name = "favoriteactorsjs",
            EmbeddedResourcePath = "FavoriteActors.Configuration.favoriteactors.js",
        },
        new PluginPageInfo
        {
            Name = "favoriteactorslicense",
            DisplayName = L.T("Licență", "License"),
            EmbeddedResourcePath = "FavoriteActors.Configuration.favoriteactorslicense.html",
            EnableInMainMenu = false,
        },
        new PluginPageInfo
        {
            Name = "favoriteactorslicensejs",
            EmbeddedResourcePath = "FavoriteActors.Configuration.favoriteactorslicense.js",
        },
    ];
}
