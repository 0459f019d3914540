namespace LorneLin.Core;
/// <summary>
/// The server answered a playback request with 404 or 410: it no longer has the media.
/// </summary>
public sealed class MediaUnavailableException : PlayerException
{
    public MediaUnavailableException() : base("mídia indisponível") {}
}
