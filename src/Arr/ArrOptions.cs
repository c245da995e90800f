namespace FavoriteActors.Arr;

/// <summary>What Radarr or Sonarr offers for the settings page, or the error of reaching it.</summary>
public sealed class ArrOptions
{
    public string? Version { get; set; }

    public string? ListSyncLevel { get; set; }

    public List<ArrOption> RootFolders { get; set; } = [];

    public List<ArrOption> QualityProfiles { get; set; } = [];

    public string? Error { get; set; }
}

/// <summary>One entry of a dropdown: the value sent back and the name shown.</summary>
public sealed class ArrOption
{
    public string Value { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;
}
