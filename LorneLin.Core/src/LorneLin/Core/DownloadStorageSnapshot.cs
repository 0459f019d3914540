namespace LorneLin.Core;

// Point-in-time usage of the volume holding the download root: the volume's
// own figures plus how much of it the app's downloads account for.
//
// `DownloadBytes` is only meaningful when `DownloadSizeComplete`: a
// half-finished sum must never read as "your downloads take only N MB".
public sealed record DownloadStorageSnapshot(
    long TotalBytes,
    long FreeBytes,
    long AvailableBytes,
    long DownloadBytes,
    bool DownloadSizeComplete)
{
    public long UsedBytes => TotalBytes - FreeBytes;

    /// <summary>
    /// A zero TotalBytes gives NaN or infinity here, not an exception, because the division is done
    /// in double.
    /// </summary>
    public double UsedPercent => 100.0 * UsedBytes / TotalBytes;

    /// <summary>
    /// E.g. 250 of 1000 bytes available is 25%, which is below the reserve.
    /// </summary>
    public double AvailablePercent => 100.0 * AvailableBytes / TotalBytes;

    // True when less than 30% of the volume is still available.
    public bool BelowRecommendedReserve => AvailablePercent < 30.0;
}
