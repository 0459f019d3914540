using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using App.Resources;

namespace App.Core;

/// <summary>
///     AES‑GCM authenticated encryption with the key stored on the device only.
///     The ciphertext is therefore bound to one installation: it can decrypt on this device and nowhere else.
/// </summary>
/// <remarks>
///     <para>
///         Threat boundary: same-user (or root) code can read the key file, which is protected only by owner-only
///         file permissions.
///     </para>
///     <para>
///         Key writes are atomic (temp + flush(flushToDisk) + rename + directory sync) so a power loss can never
///         leave a torn key file.
///     </para>
/// </remarks>
[SupportedOSPlatform("linux")]
internal static class KeyFileStore
{
    private static ReadOnlySpan<byte> Header => "X3LDP\0\u0001"u8;

    /// <summary>Creates <paramref name="path" /> (and parents) owner-only.</summary>
    internal static void CreateSecureDirectory(string path)
    {
        // The mode applies only to directories created here and is reduced by the umask, so the
        // explicit chmod below enforces 0700 on an existing directory too.
        Directory.CreateDirectory(path, OwnerDirectory);
        // The link check runs before the chmod so the mode is never applied through a link.
        RejectLinks(path);
        File.SetUnixFileMode(path, OwnerDirectory);
    }

    /// <summary>Hardens an existing file to owner-only 0600.</summary>
    internal static void SecureExistingFile(string path)
    {
        RejectLinks(path);
        File.SetUnixFileMode(path, OwnerFile);
    }

    /// <summary>
    ///     Exclusive, owner-only new-file factory; fails if the path already exists. Caller owns cleanup of the
    ///     created path.
    /// </summary>
    internal static FileStream CreateNewSecureFile(string path)
    {
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None, UnixCreateMode = OwnerFile
        };
        // UnixCreateMode is applied at creation, so the file never exists with wider permissions
        // than 0600.
        return new FileStream(path, options);
    }

    /// <summary>
    ///     Serializes <paramref name="value" /> to JSON and encrypts it; the header is authenticated as associated
    ///     data, so a wrong-key or corrupt blob fails on decryption.
    /// </summary>
    internal static byte[] SealObject<T>(T value, string keyPath)
    {
        var key = LoadKey(keyPath, true);
        byte[]? plain = null;
        try
        {
            plain = JsonSerializer.SerializeToUtf8Bytes(value);
            // Layout is header | nonce (12) | tag (16) | ciphertext, and the ciphertext is as long
            // as the plaintext; a 7-byte header and 100-byte JSON give 135 bytes.
            var blob = new byte[Header.Length + Nonce + Tag + plain.Length];
            Header.CopyTo(blob);
            var nonce = blob.AsSpan(Header.Length, Nonce);
            RandomNumberGenerator.Fill(nonce);

            using var aes = new AesGcm(key, Tag);
            // The header is associated data, so changing its bytes makes every existing blob fail
            // to decrypt.
            aes.Encrypt(nonce, plain, blob.AsSpan(Header.Length + Nonce + Tag), blob.AsSpan(Header.Length + Nonce, Tag), Header);
            return blob;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);

            if (plain != null) CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>Throws <see cref="InvalidDataException" /> on a header mismatch or a null result.</summary>
    internal static T UnsealObject<T>(byte[] blob, string keyPath)
    {
        // JSON output is never empty, so every sealed blob passes this check, while a blob with no
        // ciphertext byte is rejected.
        if (blob.Length <= Header.Length + Nonce + Tag ||
            !blob.AsSpan(0, Header.Length).SequenceEqual(Header))
            throw new InvalidDataException(StringTable.GetString85());

        // Unsealing never generates a key; a missing key throws instead.
        var key = LoadKey(keyPath, false);
        var plain = new byte[blob.Length - Header.Length - Nonce - Tag];

        try
        {
            using var aes = new AesGcm(key, Tag);
            // A wrong key or any altered byte throws a CryptographicException here before any JSON
            // is parsed.
            aes.Decrypt(
                blob.AsSpan(Header.Length, Nonce),
                blob.AsSpan(Header.Length + Nonce + Tag),
                blob.AsSpan(Header.Length + Nonce, Tag),
                plain, Header);
            return JsonSerializer.Deserialize<T>(plain) ?? throw new InvalidDataException();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    ///     Key lifecycle. Generation uses create-exclusive + atomic rename: exactly one process wins and every
    ///     reader sees a complete 32-byte key, never a zero-length or partially copied file.
    /// </summary>
    private static byte[] LoadKey(string dir, bool mayCreate)
    {
        CreateSecureDirectory(dir);
        var path = Path.Combine(dir, StringTable.GetString86());
        RejectLinks(path);
        // A key is generated only when mayCreate is set and the file named by
        // StringTable.GetString42() is absent.
        if (!File.Exists(path) && (!mayCreate || File.Exists(Path.Combine(dir, StringTable.GetString42()))))
            if (!File.Exists(path))
                throw new CryptographicException(StringTable.GetString87());

        if (!File.Exists(path))
        {
            // A unique temp name per attempt lets concurrent creators each write their own file
            // without colliding.
            var temp = path + StringTable.GetString39() + Guid.NewGuid().ToString(StringTable.GetString45()) + StringTable.GetString41();
            var material = RandomNumberGenerator.GetBytes(KeyLen);
            try
            {
                using (var file = CreateNewSecureFile(temp))
                {
                    file.Write(material);
                    // Flushing to disk before the rename means a crash cannot leave the final name
                    // pointing at an empty file.
                    file.Flush(true);
                }

                try
                {
                    // Without overwrite, a key that another process placed first makes this throw;
                    // that key is kept and ours discarded.
                    File.Move(temp, path);
                }
                catch (IOException) when (File.Exists(path))
                {
                }

                // Makes the rename itself durable.
                SyncDirectory(dir);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(material);
                // After a successful move the temp path no longer exists; otherwise this removes
                // the leftover file.
                File.Delete(temp);
            }
        }

        // Re-applies 0600 to a key file that already existed with a looser mode.
        SecureExistingFile(path);
        using var stream = File.OpenRead(path);
        // A truncated or oversized key is rejected before any byte is used.
        if (stream.Length != KeyLen) throw new CryptographicException(StringTable.GetString88());

        var key = new byte[KeyLen];
        try
        {
            stream.ReadExactly(key);
            return key;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(key);
            throw;
        }
    }

    /// <summary>
    ///     Rejects symlinks (including dangling ones) and reparse points, refusing to create or read key
    ///     material through link traversal.
    /// </summary>
    private static void RejectLinks(string path)
    {
        // LinkTarget inspects the link itself, so dangling symlinks are caught even though Exists
        // reports false for them.
        if (new FileInfo(path).LinkTarget != null ||
            (File.Exists(path) || Directory.Exists(path)) &&
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException(StringTable.GetString89());
    }

    /// <summary>Makes a just-created directory entry durable.</summary>
    internal static void SyncDirectory(string dir)
    {
        // Flags 0 opens the directory read-only, which is enough to fsync it.
        var fd = Open(dir, 0);
        if (fd < 0)
            throw new IOException(StringTable.GetString90(), new Win32Exception(Marshal.GetLastPInvokeError()));
        try
        {
            if (Fsync(fd) != 0)
                throw new IOException(StringTable.GetString90(), new Win32Exception(Marshal.GetLastPInvokeError()));
        }
        finally
        {
            Close(fd);
        }
    }

    [DllImport("libc", EntryPoint = "open", SetLastError = true)]
    private static extern int Open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

    [DllImport("libc", EntryPoint = "fsync", SetLastError = true)]
    private static extern int Fsync(int fd);

    [DllImport("libc", EntryPoint = "close")]
    private static extern int Close(int fd);

    private const UnixFileMode OwnerFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    private const UnixFileMode OwnerDirectory = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    private const string KeyFileName = ".device-key";
    private const int KeyLen = 32;
    private const int Nonce = 12;
    private const int Tag = 16;
}
