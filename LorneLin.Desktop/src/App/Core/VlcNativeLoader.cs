using System.Runtime.InteropServices;
using App.Resources;
using LibVLCSharp.Shared;

namespace App.Core;

/// <summary>
///     On Linux, routes every native libvlc lookup of LibVLCSharp to one explicitly loaded library instead of
///     whatever the default search finds first, then initializes LibVLCSharp.
/// </summary>
internal static class VlcNativeLoader
{
    internal static void InitializeLibVlc()
    {
        // The Lazy registers the resolver only once, and it must be registered before
        // Core.Initialize so libvlc imports go through the chosen library.
        if (OperatingSystem.IsLinux()) _ = ResolverRegistration.Value;
        LibVLCSharp.Shared.Core.Initialize();
    }

    private static readonly Lazy<nint> LibVlcHandle =
        new Lazy<nint>(() => NativeLibrary.Load(StringTable.CachedString1058()));

    private static readonly Lazy<bool> ResolverRegistration = new Lazy<bool>(() =>
    {
        NativeLibrary.SetDllImportResolver(typeof(LibVLC).Assembly, (name, assembly, _) =>
            name == StringTable.CachedString1059() ? LibVlcHandle.Value : 0);
        return true;
    });
}
