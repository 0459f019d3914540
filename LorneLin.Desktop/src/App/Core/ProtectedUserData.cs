using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace App.Core;

/// <summary>
///     Windows counterpart of <see cref="KeyFileStore" />'s sealing: the JSON is protected with the
///     user's data-protection key (current-user scope), so it opens only for this user on this
///     machine. The header as entropy keeps blobs of other uses apart.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ProtectedUserData
{
    private static readonly byte[] Entropy = "X3LDP\0\u0001"u8.ToArray();

    internal static byte[] Serialize<T>(T value) =>
        ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value), Entropy, DataProtectionScope.CurrentUser);

    /// <summary>Throws <see cref="InvalidDataException" /> for a blob that does not open or holds null.</summary>
    internal static T Deserialize<T>(byte[] blob)
    {
        byte[] plain;
        try { plain = ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser); }
        catch (CryptographicException error) { throw new InvalidDataException(error.Message, error); }
        return JsonSerializer.Deserialize<T>(plain) ?? throw new InvalidDataException();
    }
}
