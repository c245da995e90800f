using System.Globalization;

namespace FavoriteActors.Localization;

/// <summary>
/// Picks the Romanian or the English text of a message by the UI culture.
/// </summary>
public static class L
{
    /// <summary>
    /// The culture name the texts follow; ActorSync points it at the server's UI culture.
    /// </summary>
    public static Func<string> Culture { get; set; } = () => CultureInfo.CurrentUICulture.Name;

    public static string T(string ro, string en)
        => Culture()?.StartsWith("ro", StringComparison.OrdinalIgnoreCase) == true ? ro : en;
}
