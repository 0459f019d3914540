/*
 * Immutable device request records, serialized through DeviceJsonContext with camelCase property
 * names.
 */
namespace App.Matching;

internal sealed record DeviceSyncRequest(string Mac, string Key, string Token);

internal sealed record DevicePlaylistRequest(string Mac, string Token, Guid Id);
