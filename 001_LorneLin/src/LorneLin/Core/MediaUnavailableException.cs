namespace LorneLin.Core;
/// <summary>
/// A ``media.asx`` resolved to station(s) but every resolver attempt failed, or the server explicitly
/// reported the auth profile unsupported. Distinct from a genuine "no station for this service" (a
/// ``media.asx`` with zero ``REF`` lines), which streams nothing.
/// </summary>
public sealed class MediaUnavailableException : PlayerException
{
    /// <summary>The failure <see cref="PlayerException.Message"/> names.</summary>
    public MediaUnavailableException() : base("mídia indisponível") {}
}
