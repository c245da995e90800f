namespace FavoriteActors.Api;

/// <summary>Caută actorii favoriți fără ID TMDb și adoptă listele preexistente.</summary>
public sealed class PostAdopt
{
}
