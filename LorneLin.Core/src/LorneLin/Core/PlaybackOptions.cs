namespace LorneLin.Core;

public static class PlaybackOptions {
    /// <summary>
    /// Unknown or null names fall back to "Single"; matching is case-sensitive. The player's picture
    /// layouts are "Single" (fit), "Fill", "4:3" and "16:9" (MainWindow.BuildPlaybackMenu).
    /// </summary>
    public static string Layout(string value) => value is "Single" or "Split" or "Wide" or "PictureInPicture" or "Fill" or "4:3" or "16:9" ? value : "Single";

    /// <summary>Supported speeds only; anything else stays at 1×.</summary>
    public static float Speed(float value) => value is 0.75f or 1f or 1.25f or 1.5f or 2f ? value : 1f;
}
