using FavoriteActors.Sync;

namespace FavoriteActors.Api;

/// <summary>Starea actorilor din pagină, cu progresul și jurnalul.</summary>
public sealed class GetStatus
{
}
