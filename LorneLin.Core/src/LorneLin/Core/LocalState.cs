/*
 * Keeps player preferences, watch progress, per-profile library data and parental PIN state in one
 * JSON document inside the given directory, loading and sanitizing it in the constructor. Mutators
 * change the in-memory preferences, write the whole document, and restore the previous values if
 * the write throws, so memory and disk stay in step. Each write goes to a temporary file that is
 * flushed and then moved over the state file. Progress updates serialize a snapshot under the lock
 * and may publish it on a background task. A revision counter shared with Save drops snapshots
 * that a newer write has superseded.
 */
using System.Text.Json;

namespace LorneLin.Core;

public sealed class LocalState
{
    /// <summary>
    /// Applied both when reading the file and when serializing a snapshot; 16 * 1024 * 1024 is
    /// 16,777,216 bytes.
    /// </summary>
    private const int MaximumPreferencesBytes = 16 * 1024 * 1024;

    private readonly string file;
    private readonly object sync = new();
    private readonly string downloads;
    private readonly PlayerPreferences preferences;
    /// <summary>
    /// Progress dictionary last known to be on disk. PersistProgress sets it only when null, and
    /// SaveSnapshot sets it after each successful move; PublishProgress restores it when a
    /// background write fails.
    /// </summary>
    private Dictionary<string, ProgressPoint>? durableProgress;
    /// <summary>
    /// Revision counter bumped by every Save and every progress snapshot. A queued progress write
    /// publishes only while its revision is still the latest.
    /// </summary>
    private long saves;

    /// <summary>
    /// Most recent background progress write, returned by FlushProgressAsync; foreground writes do
    /// not replace it.
    /// </summary>
    private Task progressPersistence = Task.CompletedTask;

    public string DownloadsDirectory => downloads;

    public PlayerPreferences Preferences => preferences;

    public PerformanceBudget Budget => PerformancePolicy.Current(Preferences.Performance);

    /// <summary>
    /// Rejects undefined enum values, skips the write when nothing changes, and puts the old mode
    /// back if saving fails.
    /// </summary>
    public void SetPerformance(PerformanceMode value) {
        if (!Enum.IsDefined(value))
            throw new ArgumentOutOfRangeException(nameof(value));
        lock (sync) {
            PerformanceMode previous = Preferences.Performance;
            if (previous == value)
                return;
            Preferences.Performance = value;
            try {
                Save();
            } catch {
                Preferences.Performance = previous;
                throw;
            }
        }
    }

    /// <summary>
    /// Protection is on when the store policy forces it, while no custom PIN exists, or when the
    /// user switched it on. So it can only be turned off after a PIN has been created.
    /// </summary>
    public bool ParentalEnabled => StoreContentPolicy.Enabled || UsesDefaultParentalPin
        || Preferences.ParentalProtectionEnabled;

    /// <summary>
    /// Default means neither salt nor hash is stored; a state with only one of them is not default
    /// and is reported as unavailable during validation.
    /// </summary>
    public bool UsesDefaultParentalPin => Preferences.PinHash is null && Preferences.PinSalt is null;

    public LocalState(string directory) {
        Directory.CreateDirectory(directory);
        file = Path.Combine(directory, StoreSecurityPolicy.StateFileName);
        downloads = Path.Combine(directory, StoreContentPolicy.DownloadsDirectory);
        if (File.Exists(file)) {
            try {
                using FileStream stream = File.OpenRead(file);
                // An oversized file counts as corrupt rather than being read.
                if (stream.Length > MaximumPreferencesBytes)
                    throw new InvalidDataException();
                preferences = JsonSerializer.Deserialize<PlayerPreferences>(stream)
                    ?? throw new InvalidDataException();
                // Missing progress or download collections, or any null entry, reject the whole
                // document. Libraries may be absent but may not hold nulls.
                if (preferences.Progress is null || preferences.Downloads is null
                    || preferences.Progress.Values.Any(point => point is null)
                    || preferences.Downloads.Any(title => title is null)
                    || preferences.Libraries?.Values.Any(library => library is null) == true)
                    throw new InvalidDataException();
                preferences.Libraries ??= new(StringComparer.Ordinal);
                // Keeps resolution entries whose key is 64 characters long and whose dimensions
                // VideoResolution accepts, at most the last 1000.
                preferences.VideoResolutions = (preferences.VideoResolutions ?? [])
                    .Where(pair => pair.Key.Length == 64
                        && pair.Value is not null
                        && VideoResolution.FromDimensions(pair.Value.Width, pair.Value.Height) is not null)
                    .TakeLast(1000)
                    .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
                // A saved subscription survives only with a 64-character profile id, a label of 1
                // to 120 characters and a protected login of 1 to 32768 characters; the first one
                // per profile id is kept, up to 30.
                preferences.SavedSubscriptions = (preferences.SavedSubscriptions ?? [])
                    .OfType<SavedSubscription>()
                    .Where(item => item.ProfileId is { Length: 64 }
                        && item.Label is { Length: > 0 and <= 120 }
                        && item.ProtectedLogin is { Length: > 0 and <= 32768 })
                    .DistinctBy(item => item.ProfileId)
                    .Take(30)
                    .ToList();
                // Fills missing collections on each library and prunes reminders against the
                // current time.
                foreach (LocalLibraryProfile library in preferences.Libraries.Values.OfType<LocalLibraryProfile>()) {
                    library.MatchReminders ??= [];
                    MatchReminder.Prune(library.MatchReminders, DateTimeOffset.UtcNow);
                    library.Favorites ??= new(StringComparer.Ordinal);
                    library.RecentChannels ??= [];
                    library.RecentMovies ??= [];
                    library.RecentSeries ??= [];
                    library.HiddenCategories ??= new(StringComparer.Ordinal);
                    library.DismissedContinue = (library.DismissedContinue ?? [])
                        .TakeLast(1000)
                        .ToHashSet(StringComparer.Ordinal);
                }
            } catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException) {
                // Only I/O, JSON and validation failures become this message; other exceptions
                // propagate unchanged.
                throw new PlayerException("Personal progress and offline downloads are unreadable");
            }
        } else {
            preferences = new();
        }
        // Normalization runs for both loaded and fresh preferences. A width of 1200 clamps to 960,
        // and a NaN width becomes 420.
        preferences.VideoLayout = PlaybackOptions.Layout(preferences.VideoLayout);
        preferences.PlaybackSpeed = PlaybackOptions.Speed(preferences.PlaybackSpeed);
        preferences.FloatingWidth = double.IsFinite(preferences.FloatingWidth)
            ? Math.Clamp(preferences.FloatingWidth, 360, 960)
            : 420;
        preferences.FloatingX = double.IsFinite(preferences.FloatingX)
            ? Math.Clamp(preferences.FloatingX, 0, 1)
            : 1;
        preferences.FloatingY = double.IsFinite(preferences.FloatingY)
            ? Math.Clamp(preferences.FloatingY, 0, 1)
            : 1;
        // The legacy field is dropped and the file rewritten once, so it disappears from disk on
        // first load.
        if (preferences.LegacyDns is not null) {
            preferences.LegacyDns = null;
            Save();
        }
    }

    /// <summary>
    /// Non-adult content is always allowed; adult content only while protection is off.
    /// </summary>
    public bool Allows(bool adult) => !adult || !ParentalEnabled;

    /// <summary>Records publication of an update notification so each version is surfaced once. Returns
    /// true when this version was not noted before.</summary>
    public bool TryMarkUpdateNotified(Version version) {
        // Markers live in a sibling directory, one empty file per three-component version such as
        // 2.5.1.
        string directory = Path.Combine(Path.GetDirectoryName(file)!, StoreSecurityPolicy.UpdateNoticesDirectory);
        try {
            Directory.CreateDirectory(directory);
            // CreateNew fails when the marker exists, so repeat calls return false; any I/O or
            // permission error also yields false.
            using var _ = new FileStream(Path.Combine(directory, version.ToString(3)), FileMode.CreateNew);
            return true;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return false;
        }
    }

    public LocalLibraryProfile Library(string profileId) {
        // A new profile is stored in memory without saving and is persisted by the next write.
        LocalLibraryProfile? library = preferences.Libraries!.GetValueOrDefault(profileId);
        if (library is not null)
            return library;
        return preferences.Libraries[profileId] = new();
    }

    /// <summary>
    /// Moves the key to the front, removes its older copy and keeps 30 entries: [a, b, c] with c
    /// becomes [c, a, b]. Returns false without writing when the key is already first.
    /// </summary>
    public bool RememberRecent(string profileId, MediaKind kind, string itemKey) {
        List<string> recent = Library(profileId).Recent(kind);
        if (recent.FirstOrDefault() == itemKey)
            return false;
        Commit(recent, [.. recent.Where(value => value != itemKey).Prepend(itemKey).Take(30)]);
        return true;
    }

    public void SetContinueDismissed(string profileId, string itemKey, bool dismissed) {
        LocalLibraryProfile library = Library(profileId);
        HashSet<string> previous = library.DismissedContinue;
        // No write when the set already has the requested state.
        if (previous.Contains(itemKey) == dismissed)
            return;
        // A new set replaces the old one so the rollback can simply reassign it; at most 1000
        // entries are kept.
        library.DismissedContinue = (dismissed ? previous.Append(itemKey) : previous.Where(value => value != itemKey))
            .TakeLast(1000)
            .ToHashSet(StringComparer.Ordinal);
        try {
            Save();
        } catch {
            library.DismissedContinue = previous;
            throw;
        }
    }

    /// <summary>
    /// Returns false without writing when the list is already empty.
    /// </summary>
    public bool ClearRecent(string profileId, MediaKind kind) {
        List<string> recent = Library(profileId).Recent(kind);
        if (recent.Count == 0)
            return false;
        Commit(recent, []);
        return true;
    }

    /// <summary>
    /// Rewrites the library's own list in place and restores its old contents if the save fails.
    /// </summary>
    private void Commit(List<string> recent, string[] replacement) {
        string[] previous = [.. recent];
        recent.Clear();
        recent.AddRange(replacement);
        try {
            Save();
        } catch {
            recent.Clear();
            recent.AddRange(previous);
            throw;
        }
    }

    /// <summary>
    /// Only works from the default state and returns false once a custom PIN exists. Success stores
    /// a fresh 16-byte salt, enables protection and clears the failure count and lockout.
    /// </summary>
    public bool CreateParentalPin(string newPin, string confirmation) {
        lock (sync) {
            if (!UsesDefaultParentalPin)
                return false;
            ValidatePin(newPin);
            if (newPin != confirmation)
                throw new PlayerException("The two PIN values do not match");
            if (newPin == StoreSecurityPolicy.DefaultParentalPin)
                throw new PlayerException("Choose a PIN other than the default 0000");
            byte[] salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
            Commit(enabled: true, Convert.ToBase64String(salt), Convert.ToBase64String(HashPin(newPin, salt)),
                0, default);
            return true;
        }
    }

    public bool ChangeParentalPin(string currentPin, string newPin, DateTimeOffset now) {
        // The new PIN's format is checked before the current PIN, so a malformed new PIN costs no
        // failed attempt.
        ValidatePin(newPin);
        if (!ValidatePin(currentPin, now))
            return false;
        byte[] salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        // Keeps the current effective enabled flag while replacing salt and hash.
        Commit(ParentalEnabled, Convert.ToBase64String(salt), Convert.ToBase64String(HashPin(newPin, salt)),
            0, default);
        return true;
    }

    public bool SetParentalEnabled(bool enabled, string currentPin, DateTimeOffset now) {
        // While the store policy forces protection, disabling is refused before any PIN check.
        if (StoreContentPolicy.Enabled && !enabled)
            return false;
        if (!ValidatePin(currentPin, now))
            return false;
        // Reuses the stored salt and hash and clears the failure count.
        Commit(enabled, Preferences.PinSalt, Preferences.PinHash, 0, default);
        return true;
    }

    private bool ValidatePin(string pin, DateTimeOffset now) {
        // The lockout is checked first, so even a correct PIN is rejected until it expires.
        if (Preferences.PinLockedUntil > now)
            throw new PlayerException("Too many incorrect PIN attempts. Try again in a minute.");
        ValidatePin(pin);
        try {
            // With no custom PIN there is nothing to compare against, so PIN-gated changes fail
            // until one is created.
            if (UsesDefaultParentalPin)
                return false;
            if (Preferences.PinSalt is null || Preferences.PinHash is null)
                throw new PlayerException("The saved parental PIN is unavailable");
            byte[] candidate = HashPin(pin, Convert.FromBase64String(Preferences.PinSalt));
            bool correct = System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                candidate, Convert.FromBase64String(Preferences.PinHash));
            if (correct)
                return true;
            // Failures are persisted. The fifth consecutive one locks entry for a minute and
            // resets the count to 0: count 4 plus one failure gives a lock until now plus one
            // minute.
            int attempts = Preferences.FailedPinAttempts + 1;
            Commit(
                ParentalEnabled,
                Preferences.PinSalt,
                Preferences.PinHash,
                attempts >= 5 ? 0 : attempts,
                attempts >= 5 ? now.AddMinutes(1) : default);
            return false;
        } catch (FormatException) {
            throw new PlayerException("The saved parental PIN is unavailable");
        }
    }

    /// <summary>Atomically publishes a complete security state and rolls it back if the write cannot complete.</summary>
    private void Commit(bool enabled, string? salt, string? hash, int attempts, DateTimeOffset lockedUntil) {
        // Captures all five security values so a failed save restores them together.
        var previous = (ParentalEnabled, Preferences.PinSalt, Preferences.PinHash,
            Preferences.FailedPinAttempts, Preferences.PinLockedUntil);
        Preferences.ParentalProtectionEnabled = enabled;
        Preferences.PinSalt = salt;
        Preferences.PinHash = hash;
        Preferences.FailedPinAttempts = attempts;
        Preferences.PinLockedUntil = lockedUntil;
        try {
            Save();
        } catch {
            (Preferences.ParentalProtectionEnabled, Preferences.PinSalt, Preferences.PinHash,
                Preferences.FailedPinAttempts, Preferences.PinLockedUntil) = previous;
            throw;
        }
    }

    /// <summary>
    /// Complete within the last min(60 s, 5%) of the duration. For 2,400,000 ms the margin is
    /// 60,000, so from 2,340,000; for 600,000 ms it is 30,000, so from 570,000. Zero duration is
    /// never complete.
    /// </summary>
    public static bool IsComplete(long positionMs, long durationMs) =>
        durationMs > 0 && positionMs >= durationMs - Math.Min(60000, durationMs / 20);

    /// <summary>
    /// Returns 0 when no progress is stored.
    /// </summary>
    public long ResumeAt(string key) => preferences.Progress!.GetValueOrDefault(key)?.Milliseconds ?? 0;

    public VideoResolution? ResolutionAt(PlaybackBookmark bookmark) =>
        preferences.VideoResolutions!.GetValueOrDefault(bookmark.StorageKey());

    public void RememberResolution(PlaybackBookmark bookmark, VideoResolution resolution) {
        // Ignores dimensions VideoResolution rejects and values that are already stored.
        if (VideoResolution.FromDimensions(resolution.Width, resolution.Height) is null
            || ResolutionAt(bookmark) == resolution)
            return;
        lock (sync) {
            Dictionary<string, VideoResolution> previous = preferences.VideoResolutions!;
            // Works on a copy so the old dictionary can be restored if saving fails.
            Dictionary<string, VideoResolution> values = new(previous, StringComparer.Ordinal) {
                [bookmark.StorageKey()] = resolution,
            };
            // Over 1000 entries, the first key in enumeration order is dropped.
            if (values.Count > 1000)
                values.Remove(values.Keys.First());
            preferences.VideoResolutions = values;
            try {
                Save();
            } catch {
                preferences.VideoResolutions = previous;
                throw;
            }
        }
    }

    public void Remember(
        string key, long time, long duration, bool finished = false, PlaybackBookmark? bookmark = null,
        bool rewound = false) {
        // Writes synchronously on the caller's thread and rethrows any failure.
        PersistProgress(key, time, duration, finished, bookmark, rewound, background: false).GetAwaiter().GetResult();
    }

    public Task RememberAsync(
        string key, long time, long duration, bool finished = false, PlaybackBookmark? bookmark = null,
        bool rewound = false) => PersistProgress(key, time, duration, finished, bookmark, rewound, background: true);

    /// <summary>
    /// Awaiting this surfaces the failure of the latest background write.
    /// </summary>
    public Task FlushProgressAsync() {
        lock (sync)
            return progressPersistence;
    }

    private Task PersistProgress(
        string key, long time, long duration, bool finished, PlaybackBookmark? bookmark, bool rewound,
        bool background) {
        lock (sync) {
            Dictionary<string, ProgressPoint> previous = preferences.Progress!;
            // Finishing, reaching the end margin, or rewinding into the first 10 s all clear the
            // entry.
            bool complete = finished || IsComplete(time, duration) || (rewound && time is >= 0 and < 10000);
            // Nothing changes when a completed item has no entry, or when an unfinished one has no
            // duration or is under 10 s; 5,000 ms without rewinding is ignored.
            if (complete ? !previous.ContainsKey(key) : duration <= 0 || time < 10000)
                return Task.CompletedTask;
            Dictionary<string, ProgressPoint> values = new(previous, StringComparer.Ordinal);
            if (complete)
                values.Remove(key);
            else {
                // Keeps the earlier bookmark when the caller supplies none.
                bookmark ??= previous.GetValueOrDefault(key)?.Bookmark;
                values[key] = new(time, DateTimeOffset.UtcNow, duration, bookmark);
                // Beyond 2000 entries the least recently updated one is evicted.
                if (values.Count > 2_000)
                    values.Remove(values.MinBy(item => item.Value.UpdatedAt).Key);
            }
            // Records the on-disk dictionary before the first unsaved change so a failed
            // background write can return to it.
            durableProgress ??= previous;
            preferences.Progress = values;
            byte[] snapshot;
            try {
                snapshot = SerializePreferences();
            } catch {
                preferences.Progress = previous;
                throw;
            }
            // The revision is taken only after serialization succeeds.
            long revision = ++saves;
            if (!background) {
                PublishProgress(revision, snapshot);
                return Task.CompletedTask;
            }
            // Runs outside this lock; PublishProgress takes the lock again before writing.
            return progressPersistence = Task.Run(() => PublishProgress(revision, snapshot));
        }
    }

    private byte[] SerializePreferences() {
        // Cleared on every serialization so the legacy field never reaches disk.
        preferences.LegacyDns = null;
        byte[] snapshot = JsonSerializer.SerializeToUtf8Bytes(preferences);
        // Raised as IOException so callers roll back as for any failed write.
        if (snapshot.Length > MaximumPreferencesBytes)
            throw new IOException("Personal protected preferences exceed the supported size");
        return snapshot;
    }

    /// <summary>Durably commits and publishes a preferences snapshot while protecting newer progress.</summary>
    public void Save() {
        // Bumping the counter makes queued progress snapshots stale; this snapshot already
        // contains the current in-memory progress.
        lock (sync) {
            SaveSnapshot(SerializePreferences());
            saves++;
        }
    }

    private void SaveSnapshot(byte[] snapshot) {
        // Flushing to disk before the move means the state file is replaced only by a complete
        // document; the finally block removes a leftover temporary file.
        string temporary = file + ".tmp";
        try {
            using (FileStream stream = File.Create(temporary)) {
                stream.Write(snapshot);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, file, overwrite: true);
            // After the move, the current progress is what is on disk.
            durableProgress = preferences.Progress;
        } finally {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    /// <summary>
    /// PBKDF2 with SHA-256, 310000 iterations and a 32-byte output.
    /// </summary>
    private static byte[] HashPin(string pin, byte[] salt) =>
        System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            pin, salt, 310000, System.Security.Cryptography.HashAlgorithmName.SHA256, 32);

    private static void ValidatePin(string pin) {
        // Accepts 4 to 8 ASCII digits; "12a4" or "123" is rejected.
        if (pin.Length is < 4 or > 8 || !pin.All(char.IsAsciiDigit))
            throw new PlayerException("Enter a PIN of 4 to 8 digits");
    }

    private void PublishProgress(long revision, byte[] snapshot) {
        lock (sync) {
            // A mismatch means a later save or progress snapshot exists and will carry newer data.
            if (revision != saves)
                return; // A newer complete preferences document will establish the durable watch state.
            try {
                SaveSnapshot(snapshot);
            } catch {
                // Reverts to the last durable progress; the exception surfaces through the task or
                // to the synchronous caller.
                preferences.Progress = durableProgress!;
                throw;
            }
        }
    }
}
