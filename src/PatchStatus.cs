/// <summary>
/// Numbered from 1, so zero, the enum default, matches no stage.
/// </summary>
public enum PatchStatus
{
    ReadingSettings = 1,

    /// <summary>
    /// Getting patch info
    /// </summary>
    GetLatestVersionInfo = 2,

    Downloading = 3,

    Unzipping = 4,

    /// <summary>
    /// Starting game
    /// </summary>
    StartingApplication = 5,

    /// <summary>
    /// An error occurred
    /// </summary>
    Failed = 6
}
