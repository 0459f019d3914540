using System.Text.Json.Serialization;

namespace LorneLin.Core;

/// <summary>
/// Pixel dimensions of a video stream.
/// </summary>
/// <param name="Width">Width in pixels.</param>
/// <param name="Height">Height in pixels.</param>
public sealed record VideoResolution(int Width, int Height)
{
    /// <summary>
    /// Human-readable <c>WIDTHxHEIGHT</c> label.
    /// </summary>
    [JsonIgnore]
    public string Label => $"{Width}x{Height}";

    /// <summary>
    /// Builds an instance from width and height, or <c>null</c> when either
    /// value is non-positive or larger than 32768.
    /// </summary>
    public static VideoResolution? FromDimensions(long width, long height)
    {
        // Values outside 1..32768 are rejected as malformed input.
        if (width <= 0 || width > 32768 || height <= 0 || height > 32768)
        {
            // One bad dimension rejects both, so 1920 by 0 gives null.
            return null;
        }

        // Both values were checked to be at most 32768, so the casts to int never lose data; 1920
        // and 1080 pass through unchanged.
        return new VideoResolution((int)width, (int)height);
    }
}
