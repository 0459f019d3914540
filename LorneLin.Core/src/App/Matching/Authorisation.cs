using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using LorneLin.Core;

namespace App.Matching;

/// <summary>
/// Verifies the authorisation issued for a subscription session, and yields the
/// connection allowances it grants.
/// </summary>
internal static class AccessGuard
{
    /// <summary>The access service's verification key.</summary>
    internal const string EncodedKey = @"MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEItf2ORgJFERqTt1BNClKRBHfJCwpk055pJSt1VwOrJjtu+atukjMLhdqULxez2yvvFLcT/Ymu7MBIlk9c8TplQ==";

    /// <summary>
    /// Checks the account information of a connected session and returns the allowance
    /// the native verifier grants it.
    /// </summary>
    internal static int Authorize(JsonElement account, SourceSession session, string requested, string profile) {
        // A mismatched profile is refused before the native verifier is loaded or called.
        if (profile != L.Value) {
            throw new AccessRevokedException();
        }

        return NativeSigner.SignRequest(account, session, requested);
    }
}

internal static class NativeSigner
{
    /// <summary>Loads the native verifier for the current platform.</summary>
    private static SignDelegate Verify() =>
        Load((OperatingSystem.IsLinux(), OperatingSystem.IsWindows()) switch {
            (false, false) => throw new PlatformNotSupportedException(),
            _ => (OperatingSystem.IsWindows() ? "public_key_validator.dll" : "public_key_validator.so"),
        });

    private static SignDelegate Load(string name) {
        nint handle = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, name));
        // Both probes must return exactly 1 before the signing export is taken.
        var available = Marshal.GetDelegateForFunctionPointer<ProbeDelegate>(NativeLibrary.GetExport(handle, "provider_spawn_check"));
        var valid = Marshal.GetDelegateForFunctionPointer<ProbeDelegate>(NativeLibrary.GetExport(handle, "provider_begin_load"));
        if (available() != 1 || valid() != 1) {
            throw new AccessRevokedException();
        }

        return Marshal.GetDelegateForFunctionPointer<SignDelegate>(NativeLibrary.GetExport(handle, "build_session_counts"));
    }

    /// <summary>
    /// The library loads once, across threads. If loading throws, Lazy caches that exception, and
    /// every later call rethrows it instead of retrying.
    /// </summary>
    private static readonly Lazy<SignDelegate> Value = new(Verify, LazyThreadSafetyMode.ExecutionAndPublication);

    internal static int SignRequest(JsonElement account, SourceSession session, string requested) {
        byte[]? body = null;
        try {
            using var buffer = new MemoryStream();
            // Disposing the writer flushes it, so buffer.Length below counts the whole document.
            using (var writer = new Utf8JsonWriter(buffer)) {
                writer.WriteStartObject();
                writer.WritePropertyName("user_info");
                account.WriteTo(writer);
                writer.WriteString("verify_service", requested);
                writer.WriteString("verify_user", session.ProfileId);
                writer.WriteString("verify_server", session.ServerId);
                writer.WriteString("verify_endpoint", session.Server.AbsoluteUri);
                writer.WriteEndObject();
            }

            // Bodies over 24576 bytes (24 KiB) are refused before they reach native code.
            if (buffer.Length > 24576) {
                throw new AccessRevokedException();
            }

            body = buffer.ToArray();
            int allowance = Value.Value(body, body.Length);
            // Only allowances from 1 to 600 are accepted, so 0 or 601 is refused.
            return allowance is < 1 or > 600 ? throw new AccessRevokedException() : allowance;
        } catch (Exception ex) when (ex is not OutOfMemoryException) {
            throw new AccessRevokedException();
        } finally {
            // The body is still null if the failure came before the copy.
            if (body is not null) {
                CryptographicOperations.ZeroMemory(body);
            }
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ProbeDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SignDelegate(byte[] account, int byteLength);
}
