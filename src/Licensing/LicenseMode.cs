namespace FavoriteActors.Licensing;

/// <summary>
/// License states, declared in lifecycle order.
/// </summary>
public enum LicenseMode
{
    /// <summary>
    /// Order matters: values rise along the lifecycle, so comparisons rely on it.
    /// </summary>
    None           = 0,
    Pending        = 1,
    Trial          = 2,
    Active         = 3,
    PastDue        = 4,
    Limited        = 5,
    Locked         = 6,
}
