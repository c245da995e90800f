using Jellyfin.Database.Implementations.Entities;

namespace FavoriteActors.Platform;

/// <summary>
/// Jellyfin's user entity calls the user name Username; the plugin reads it as Name.
/// </summary>
public static class UserExtensions
{
    extension(User user)
    {
        public string Name => user.Username;
    }
}
