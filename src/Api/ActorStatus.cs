using System;
using System.Collections.Generic;
using FavoriteActors.Sync;

namespace FavoriteActors.Api;

/// <summary>Starea actorilor din pagină.</summary>
public sealed class ActorStatus
{
    public List<ActorRow> Actors { get; set; } = new();

    /// <summary>Actorii favoriți fără ID TMDb — fără el, plugin-ul nu-i poate urmări.</summary>
    public List<string> WithoutTmdb { get; set; } = new();

    /// <summary>
    /// True while a sync is running, so the page can show that it is in progress.
    /// </summary>
    public bool Running { get; set; }

    /// <summary>
    /// Null until the first sync has finished.
    /// </summary>
    public DateTimeOffset? LastSync { get; set; }

    public string? LastError { get; set; }

    /// <summary>Listele preexistente ale aplicațiilor *arr au fost adoptate.</summary>
    public bool Adopted { get; set; }

    /// <summary>Eroarea de legătură cu Radarr, dacă există.</summary>
    public string? RadarrError { get; set; }

    /// <summary>
    /// The Sonarr connection error, when there is one.
    /// </summary>
    public string? SonarrError { get; set; }

    /// <summary>
    /// The entries of the sync log shown on the page.
    /// </summary>
    public List<LogEntry> Log { get; set; } = new();
}
