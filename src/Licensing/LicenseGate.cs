using FavoriteActors.Localization;

namespace FavoriteActors.Licensing;

/// <summary>
/// The licence check in front of syncing, searching and adding. The plugin starts without a
/// licence, so the gate is closed.
/// </summary>
public static class LicenseGate
{
    public static LicenseMode Mode { get; internal set; } = LicenseMode.None;

    /// <summary>Trial, Active and PastDue allow everything, by the order of the modes.</summary>
    public static bool AllowsFull => Mode >= LicenseMode.Trial && Mode < LicenseMode.Limited;

    public static string Reason => AllowsFull
        ? L.T($"Licența este {Mode}.", $"The license is {Mode}.")
        : L.T($"Licența este {Mode}: sincronizarea, căutarea și adăugarea sunt oprite.", $"The license is {Mode}: syncing, searching and adding are off.");

    /// <summary>Throws when the licence does not allow full use; the server answers it with 403.</summary>
    public static void Require()
    {
        if (!AllowsFull)
        {
            throw new MediaBrowser.Controller.Net.SecurityException(Reason);
        }
    }
}
