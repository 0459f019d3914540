using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;

namespace App.Core;

/// <summary>
///     Windows counterpart of <see cref="KeyFileStore" />'s sealing: the JSON is protected with the
///     user's data-protection key (DPAPI, current-user scope), so it opens only for this user on
///     this machine. The same header as associated entropy keeps blobs of other uses apart.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ProtectedUserData
{
    private static readonly byte[] Entropy = "X3LDP\0\u0001"u8.ToArray();

    internal static byte[] Serialize<T>(T value) => Protect(JsonSerializer.SerializeToUtf8Bytes(value), true);

    /// <summary>Throws <see cref="InvalidDataException" /> for a blob that does not open or holds null.</summary>
    internal static T Deserialize<T>(byte[] blob)
    {
        byte[] plain;
        try { plain = Protect(blob, false); }
        catch (Win32Exception error) { throw new InvalidDataException(error.Message, error); }
        return JsonSerializer.Deserialize<T>(plain) ?? throw new InvalidDataException();
    }

    private static unsafe byte[] Protect(byte[] data, bool protect)
    {
        fixed (byte* input = data)
        fixed (byte* entropy = Entropy)
        {
            var inBlob = new DataBlob { Length = data.Length, Data = (IntPtr)input };
            var entropyBlob = new DataBlob { Length = Entropy.Length, Data = (IntPtr)entropy };
            var outBlob = default(DataBlob);
            bool done = protect
                ? CryptProtectData(ref inBlob, null, ref entropyBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref outBlob)
                : CryptUnprotectData(ref inBlob, IntPtr.Zero, ref entropyBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref outBlob);
            if (!done) throw new Win32Exception(Marshal.GetLastPInvokeError());
            try
            {
                var result = new byte[outBlob.Length];
                Marshal.Copy(outBlob.Data, result, 0, outBlob.Length);
                return result;
            }
            finally { LocalFree(outBlob.Data); }
        }
    }

    private const int UiForbidden = 0x1;

    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int Length;
        public IntPtr Data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob dataIn, string? description, ref DataBlob entropy,
        IntPtr reserved, IntPtr prompt, int flags, ref DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DataBlob dataIn, IntPtr description, ref DataBlob entropy,
        IntPtr reserved, IntPtr prompt, int flags, ref DataBlob dataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);
}
