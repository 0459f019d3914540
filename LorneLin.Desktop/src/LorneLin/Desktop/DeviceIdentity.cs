/*
 * Loads this device's identity, creating it on first use. The identity is a random MAC-shaped
 * string, a sixteen-character key in four dash-separated groups, and a 64-hex-digit token. It is
 * stored in device.json, sealed through KeyFileStore inside a secured directory on Linux and
 * serialized through ProtectedUserData elsewhere. A new identity is written to a temporary file
 * and moved into place. Whether new or existing, the file is then read back and every field is
 * checked against its pattern, and any mismatch throws InvalidDataException.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using App.Core;

namespace LorneLin.Desktop;

sealed partial class DeviceIdentity
{
    const string Crockford = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public DeviceIdentity(string mac, string key, string token)
    {
        Mac = mac;
        Key = key;
        Token = token;
    }

    public string Mac { get; }
    public string Key { get; }
    public string Token { get; }

    public static DeviceIdentity LoadOrCreate(string directory)
    {
        if (OperatingSystem.IsLinux())
            KeyFileStore.CreateSecureDirectory(directory);
        string path = Path.Combine(directory, "device.json");
        if (!File.Exists(path))
        {
            byte[] macBytes = RandomNumberGenerator.GetBytes(6);
            // Clears the multicast bit and sets the locally administered bit. For example, 0x37
            // becomes 0x36, which is why MacPattern allows only 2, 6, a or e as the second hex
            // digit.
            macBytes[0] = (byte)((macBytes[0] & 0xfc) | 0x02);
            // Each random byte keeps its low five bits as an index into the 32-letter alphabet.
            // For example, 0xA5 & 31 = 5 gives '5'.
            string encoded = new(RandomNumberGenerator.GetBytes(16).Select(b => Crockford[b & 31]).ToArray());
            var identity = new DeviceIdentity(
                string.Join(':', macBytes.Select(b => b.ToString("x2"))),
                string.Join('-', Enumerable.Range(0, 4).Select(i => encoded.Substring(i * 4, 4))),
                Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)));
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".new";
            try
            {
                using (var file = OperatingSystem.IsLinux()
                    ? KeyFileStore.CreateNewSecureFile(temporary)
                    : new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    file.Write(OperatingSystem.IsLinux()
                        ? KeyFileStore.SealObject(identity, directory)
                        : ProtectedUserData.Serialize(identity));
                    file.Flush(true);
                }
                // The move does not overwrite. If another process created device.json first, its
                // file wins and this identity is discarded.
                try { File.Move(temporary, path); }
                catch (IOException) when (File.Exists(path)) { }
                if (OperatingSystem.IsLinux())
                    KeyFileStore.SyncDirectory(directory);
            }
            finally { File.Delete(temporary); }
        }
        if (OperatingSystem.IsLinux())
            KeyFileStore.SecureExistingFile(path);
        using var stream = File.OpenRead(path);
        long length = stream.Length;
        // Sizes outside 1 to 8192 bytes are rejected before any buffer is allocated.
        if (length is < 1 or > 8192)
            throw new InvalidDataException();
        byte[] blob = new byte[length];
        stream.ReadExactly(blob);
        var saved = OperatingSystem.IsLinux()
            ? KeyFileStore.UnsealObject<DeviceIdentity>(blob, directory)
            : ProtectedUserData.Deserialize<DeviceIdentity>(blob);
        return saved.Mac is null || !MacPattern().IsMatch(saved.Mac) || saved.Key is null || !KeyPattern().IsMatch(saved.Key) ||
            saved.Token is null || !TokenPattern().IsMatch(saved.Token)
            ? throw new InvalidDataException()
            : saved;
    }

    [GeneratedRegex(@"\A[0-9a-f][26ae](?::[0-9a-f]{2}){5}\z")]
    private static partial Regex MacPattern();

    [GeneratedRegex(@"\A[0-9A-HJKMNP-TV-Z]{4}(?:-[0-9A-HJKMNP-TV-Z]{4}){3}\z")]
    private static partial Regex KeyPattern();

    [GeneratedRegex(@"\A[0-9a-f]{64}\z")]
    private static partial Regex TokenPattern();
}
