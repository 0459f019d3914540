/*
 * Manages offline copies of catalog titles on disk: DownloadAsync streams a source into a
 * ".partial" file, checks its declared size, header and storage headroom, then renames it into
 * place and records a DownloadedTitle in the saved preferences. LocalPath and HasLocalFile accept
 * a recorded entry only when its name, store-policy fields and on-disk size all match, and
 * CleanInterruptedDownloads sweeps leftovers from earlier runs. The active map, used as the lock
 * for the preferences download list, tracks in-flight downloads and the bytes each still needs.
 */
using System.Buffers;

namespace LorneLin.Core;

public sealed class OfflineLibrary
{
    LocalState state;
    HttpClient http;
    /// <summary>
    /// Largest accepted declared source size, 32 GiB.
    /// </summary>
    const long maxBytes = 32L << 30;
    const string officialPublisher = "https://publisher.example/store-demo/";
    /// <summary>
    /// DownloadAsync rejects a new download while this many are already in the active map, so only
    /// one runs at a time.
    /// </summary>
    public const int ParallelLimit = 1;
    /// <summary>
    /// Download id mapped to the bytes it still expects to write: 0 while reserving, then the
    /// declared length, then length minus written. The sum reserves storage across concurrent
    /// requests.
    /// </summary>
    readonly Dictionary<string, long> active;
    public OfflineLibrary(LocalState state, HttpClient http)
    {
        this.state = state; this.http = http;
        active = new(StringComparer.Ordinal);
    }
    /// <summary>
    /// The id hashes the profile id, item key and episode id joined by newlines; a null episode
    /// leaves an empty last part, so a movie and its episodes get different ids.
    /// </summary>
    public static string DownloadId(SourceSession session, CatalogItem item, Episode? episode) =>
        CatalogRules.KeyHash(session.ProfileId + "\n" + item.Key + "\n" + episode?.Id);
    /// <summary>
    /// Returns the full path only when the entry is well formed, passes the store policy, and a
    /// file of exactly entry.Bytes exists; any I/O or permission failure yields null.
    /// </summary>
    public string? LocalPath(DownloadedTitle entry)
    {
        if (entry is null || entry.Bytes < 0 || string.IsNullOrEmpty(entry.FileName) ||
            string.IsNullOrEmpty(entry.Id))
            return null;
        // With the store policy on, adult or restricted titles are hidden. Entries lacking either
        // a verification flag or a server id are hidden too, unless their reviewed source equals
        // the publisher constant.
        if (StoreContentPolicy.Enabled && (entry.Adult ||
            StoreContentPolicy.IsRestricted(entry.Title, "", null) || (((!entry.StoreFamilyVerified &&
            !entry.StoreFilteredVerified) || string.IsNullOrEmpty(entry.StoreServerId)) &&
            entry.ReviewedSource != officialPublisher)))
            return null;
        var extension = Path.GetExtension(entry.FileName).TrimStart('.');
        // The file name must be exactly "<id>.download.<ext>" with a 64-hex-digit id and a known
        // extension, so a crafted name cannot point outside the downloads directory.
        if (!Known(extension) || entry.FileName != entry.Id + ".download." + extension ||
            entry.Id.Length != 64 || entry.Id.Any(ch => !Uri.IsHexDigit(ch))) return null;
        var path = Path.Combine(state.DownloadsDirectory, entry.FileName);
        try { return File.Exists(path) && new FileInfo(path).Length == entry.Bytes ? path : null; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }
    /// <summary>Whether the entry's file is present and complete on disk.</summary>
    public bool HasLocalFile(DownloadedTitle entry) => LocalPath(entry) is not null;
    public void CleanInterruptedDownloads()
    {
        // Holding the active lock keeps the sweep from racing a download that is reserving or
        // publishing.
        lock (active) try
        {
            var directory = new DirectoryInfo(state.DownloadsDirectory);
            // A missing directory or one that is a reparse point is left untouched.
            if (!directory.Exists || directory.Attributes.HasFlag(FileAttributes.ReparsePoint)) return;
            foreach (var partial in directory.EnumerateFiles("*.partial"))
            {
                var name = Path.GetFileNameWithoutExtension(partial.Name);
                var extension = Path.GetExtension(name).TrimStart('.');
                // "<id>.download.<extension>": the id is what is left without both endings.
                var id = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(name));
                if (id.Length != 64 || id.Any(ch => !Uri.IsHexDigit(ch)) || !Known(extension) ||
                    partial.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                try
                {
                    var record = state.Preferences.Downloads.FirstOrDefault(item =>
                        item.Id == id && item.FileName == name);
                    // A partial whose record exists and whose length equals the recorded size is
                    // complete, so it is renamed into place unless the final file already exists.
                    // A partial with no record is deleted. A size mismatch leaves it alone.
                    if (record is not null && record.Bytes == partial.Length &&
                        !File.Exists(Path.Combine(directory.FullName, name)))
                        File.Move(partial.FullName, Path.Combine(directory.FullName, name));
                    else if (record is null) partial.Delete();
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
            foreach (var file in directory.EnumerateFiles("*.download.mp4"))
            {
                var name = Path.GetFileNameWithoutExtension(file.Name);
                var extension = Path.GetExtension(name).TrimStart('.');
                var id = Path.GetFileNameWithoutExtension(name);
                if (id.Length != 64 || id.Any(ch => !Uri.IsHexDigit(ch)) || !Known(extension) ||
                    active.ContainsKey(id)) continue;
                try
                {
                    if (file.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                    var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None,
                        1, FileOptions.DeleteOnClose);
                    using (stream) { }
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Checks store, profile and format rules, reserves a slot, opens the source, and writes to a
    /// ".partial" file before renaming and saving the entry. On any failure, the finally block
    /// removes the partial, any unrecorded final file and the slot. The guard callback gets the
    /// bytes still to be written.
    /// </summary>
    public async Task<DownloadedTitle> DownloadAsync(SourceSession session, CatalogItem item,
        TitleDetails details, Episode? episode, IProgress<double>? progress, CancellationToken token,
        Func<long, CancellationToken, Task>? guard = null)
    {
        if (!session.StoreAllows(item, episode) || StoreContentPolicy.Enabled && details.Adult) throw new PlayerException("This content is outside the authorized store catalog.");
        if (!state.Allows(item.Adult || details.Adult)) throw new PlayerException("Adult content is disabled by the active profile's child-safety setting.");
        var restriction = Restriction(item, details, episode);
        if (restriction is not null) throw new PlayerException(restriction);
        var sourceExtension = episode?.Extension ?? item.Extension;
        var id = DownloadId(session, item, episode);
        var fileName = $"{id}.download.{sourceExtension}";
        token.ThrowIfCancellationRequested();
        DownloadedTitle? existing;
        lock (active)
        {
            existing = state.Preferences.Downloads.FirstOrDefault(item => item.Id == id);
            // An already recorded title whose file is complete is returned without downloading
            // again.
            if (existing is not null && LocalPath(existing) is not null) return existing;
            if (active.ContainsKey(id)) throw new PlayerException("This title is already downloading.");
            if (active.Count >= ParallelLimit) throw new PlayerException("Another download is already in progress; one process runs at a time.");
            // Reserves the slot with 0 bytes before the size is known, so a parallel call for the
            // same id is refused.
            active[id] = 0;
        }
        var destination = Path.Combine(state.DownloadsDirectory, fileName);
        var temporary = destination + ".partial";
        var publishedWithoutRecord = false;
        try
        {
            Directory.CreateDirectory(state.DownloadsDirectory);
            if (guard is not null) await guard(0, token);
            var url = session.Play(item, LiveFormat.Hls, episode);
            using var media = await OpenMediaAsync(session, url, token);
            var length = media.Length;
            // At least 12 bytes are needed for the header check below.
            if (length is null or < 12 or > maxBytes)
                throw new PlayerException("Hibi cannot establish a safe download size.");
            lock (active)
            {
                // The sum covers the other downloads' remaining bytes; this one still counts 0.
                // Example: 1 GiB free, 200 MiB pending elsewhere, a 700 MiB file needs 200 + 700 +
                // 64 MiB = 964 MiB, so it proceeds.
                var total = active.Values.Sum();
                var free = DownloadStorage.Read(state.DownloadsDirectory)?.AvailableBytes ??
                    throw new PlayerException("Hibi cannot check available storage for safe downloads.");
                const long reserve = 64L << 20;
                if (free < total + length.Value + reserve) throw new PlayerException("Not enough local storage is available for this file and safety reserve.");
                active[id] = length.Value;
            }
            if (guard is not null) await guard(length.Value, token);
            var header = new byte[12]; var offset = 0;
            // A read may return fewer bytes than asked, so it loops until all 12 header bytes
            // arrive.
            while (offset < header.Length)
            {
                var count = await media.ReadAsync(header.AsMemory(offset));
                if (count == 0) throw new PlayerException("The video file was incomplete.");
                offset += count;
            }
            if (!Signature(header, sourceExtension)) throw new PlayerException("The source did not provide a supported video header.");
            // The header already counts toward the written total.
            long written = header.Length;
            Exception? writeError = null;
            FileStream? file = null;
            try
            {
                file = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);
                await file.WriteAsync(header, token);
                var rented = ArrayPool<byte>.Shared.Rent(65536);
                try
                {
                    long reported = 0, lastRenewal = Environment.TickCount64;
                    int read;
                    while ((read = await media.ReadAsync(rented.AsMemory(0, 65536))) > 0)
                    {
                        // The guard is renewed at most once every 2000 ms of tick time, with the
                        // bytes still expected.
                        if (guard is not null && Environment.TickCount64 - lastRenewal >= 2000)
                        {
                            await guard(length.Value - written, token);
                            lastRenewal = Environment.TickCount64;
                        }
                        written += read;
                        // The overflow check runs before the write, so excess data never reaches
                        // the partial file.
                        if (written > length.Value) throw new PlayerException("The source returned more data than its declared size.");
                        await file.WriteAsync(rented.AsMemory(0, read), token);
                        // Progress and the remaining-bytes entry update every 2 MiB. For a 10 MiB
                        // file, reports land near 0.2, 0.4, 0.6 and 0.8, and the final 1 comes
                        // after saving.
                        if (written - reported >= 2L<<20)
                        {
                            lock (active) active[id] = length.Value - written;
                            progress?.Report((double)written / length.Value);
                            reported = written;
                        }
                    }
                }
                finally { ArrayPool<byte>.Shared.Return(rented); }
                await file.FlushAsync(token);
            }
            catch (Exception error)
            {
                // The error is held so the file handle is closed before it is rethrown with its
                // original stack trace.
                writeError = error;
            }
            if (file is not null) await file.DisposeAsync();
            if (writeError is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(writeError).Throw();
            // Catches a source that ended before its declared length.
            if (written != length.Value)
                throw new PlayerException("The download did not contain the complete file.");
            token.ThrowIfCancellationRequested();
            // Authorization may expire while a large file is still being written.
            // Renew it before committing the durable library entry.
            if (StoreContentPolicy.Enabled) session.EnsureAuthorized();
            File.Move(temporary, destination, true);
            // From here until the save succeeds, a failure makes the finally block delete the
            // published file, since no record points to it.
            publishedWithoutRecord = true;
            var title = episode is null ? item.Title
                : item.Title + " · " + episode.Label;
            // The stored episode keeps its id, season, number, title, extension and downloadable
            // flag, and blanks the remaining fields.
            var downloadedEpisode = episode is null ? null
                : new DownloadedEpisode(item.Id, item.Title, item.Category,
                    new Episode(episode.Id, episode.Season, episode.Number, episode.Title,
                        episode.Extension, episode.Downloadable, "", "", null, null));
            // Server id and verification flags are recorded only under the store policy; LocalPath
            // later checks them.
            var entry = new DownloadedTitle(id, session.ProfileId, title,
                item.Adult || details.Adult, fileName, written, DateTimeOffset.UtcNow,
                downloadedEpisode, false, "", null, null,
                StoreContentPolicy.Enabled ? session.ServerId : null,
                StoreContentPolicy.Enabled && session.StoreFamilyVerified,
                StoreContentPolicy.Enabled && session.StoreFilteredVerified);
            var downloads = state.Preferences.Downloads;
            lock (active)
            {
                // Replacing the earlier record keeps a single entry per id.
                if (existing is not null) downloads.Remove(existing);
                downloads.Add(entry);
                try { state.Save(); }
                catch { downloads.Remove(entry); if (existing is not null) downloads.Add(existing); throw; }
            }
            publishedWithoutRecord = false;
            progress?.Report(1);
            return entry;
        }
        finally
        {
            try
            {
                if (File.Exists(temporary)) File.Delete(temporary);
                if (publishedWithoutRecord && File.Exists(destination)) File.Delete(destination);
            }
            finally { lock (active) active.Remove(id); }
        }
    }
    /// <summary>
    /// With the store policy on, authorization is renewed before each connection.
    /// </summary>
    private async Task<HttpMediaConnection> OpenMediaAsync(SourceSession session, Uri url, CancellationToken token)
    {
        if (StoreContentPolicy.Enabled) session.EnsureAuthorized();
        // Ranged (noRange false): only a ranged open learns the total length the size checks need.
        return await HttpMediaConnection.Connect(session, http, url, false, token, false);
    }
    public static string? Restriction(CatalogItem item, TitleDetails details, Episode? episode)
    {
        // Live items, and series without a chosen episode, cannot be downloaded; a null
        // Downloadable flag does not block.
        if (item.Kind == MediaKind.Live || item.Kind == MediaKind.Series && episode is null)
            return "Open the movie or an individual episode before downloading.";
        if (item.Downloadable is false || details.Downloadable is false ||
            episode?.Downloadable is false) return "This source marks the title as non-downloadable.";
        if (!Known(episode?.Extension ?? item.Extension))
            return "This container is not in Hibi's supported offline-video format list.";
        return null;
    }
    static bool Known(string extension) =>
        extension is "mp4" or "m4v" or "mov" or "mkv" or "avi" or "m2ts";

    /// <summary>
    /// The header must hold at least 12 bytes. MKV compares the first four bytes with a fixed
    /// table, AVI needs "RIFF" and "AVI ", and MP4, M4V and MOV need "ftyp" at bytes 4 to 8.
    /// </summary>
    static bool Signature(ReadOnlySpan<byte> data, string extension) =>
        extension is "mkv" ? data[..4].SequenceEqual(new byte[] { 26, 69, 223, 163 }) :
        extension is "avi" ? data[..4].SequenceEqual("RIFF"u8) && data[8..12].SequenceEqual("AVI "u8) :
        // An M2TS packet is a 4-byte timestamp, then the transport stream's 0x47 sync byte.
        extension is "m2ts" ? data[4] == 0x47 :
            data[4..8].SequenceEqual("ftyp"u8);
}
