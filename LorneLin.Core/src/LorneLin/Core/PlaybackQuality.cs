/*
 * Tracks playback attempts under one lock. Begin opens an attempt, Picture records the first
 * decoded frame and later sizes, Buffering counts stalls, and End closes the attempt as finished,
 * failed or interrupted. FlushCounters returns the counters accumulated since the last flush and
 * resets them. Summary describes the stage, format and picture size of the current or last
 * attempt. Format, Picture, Buffering and End do nothing when no attempt is open.
 */
using System.Diagnostics;

namespace LorneLin.Core;

/// <summary>Actual playback telemetry. The decoder is authoritative, not the link container.</summary>
public sealed class PlaybackQuality {
    /// <summary>
    /// _firstPictureMilliseconds is a sum over all starts since the last flush, not an average.
    /// </summary>
    long _startedAt, _firstPictureMilliseconds;
    int _attempts, _starts, _failures, _interruptions;
    bool _started, _rebuffering, _supportOpen;
    SupportStage _supportStage = SupportStage.Opening;
    PlaybackFormat _supportFormat = PlaybackFormat.Direct;
    /// <summary>
    /// Holds "Opening" until a picture arrives, then a size such as "1920×1080".
    /// </summary>
    string _supportChannel = SupportStage.Opening.ToString();
    readonly object _gate = new();

    /// <summary>A stable, presentation-free media class for diagnostics and support bundles.</summary>
    public static PlaybackFormat Detect(Uri source) => Path.GetExtension(source.AbsolutePath).ToLowerInvariant() switch {
        ".m3u8" => PlaybackFormat.Hls, ".ts" => PlaybackFormat.TransportStream, ".mp4" => PlaybackFormat.Mp4,
        ".mkv" => PlaybackFormat.Mkv, _ => source.IsFile ? PlaybackFormat.File : PlaybackFormat.Direct,
    };

    /// <summary>Starts a new channel/stream attempt.</summary>
    public void Begin(PlaybackFormat media) {
        lock (_gate) {
            // The timestamp is the reference point for measuring time to the first picture.
            _attempts++; _startedAt = Stopwatch.GetTimestamp(); _supportOpen = true;
            _started = _rebuffering = false;
            _supportStage = SupportStage.Opening;
            _supportFormat = media;
            _supportChannel = "Opening";
        }
    }
    /// <summary>
    /// Direct never overwrites a more specific format that is already known.
    /// </summary>
    public void Format(PlaybackFormat media) { lock (_gate) { if (_supportOpen && media != PlaybackFormat.Direct) _supportFormat = media; } }

    /// <summary>Records the decoder's first presented frame, exactly once per attempt.</summary>
    public void Picture(int width, int height) {
        // Dimensions outside 1..32768 are ignored entirely.
        if (width is <= 0 or > 32768 || height is <= 0 or > 32768) return;
        lock (_gate) {
            if (!_supportOpen) return;
            _supportChannel = $"{width}×{height}";
        // After the first frame, only the shown size is updated.
        if (_started) return;
        // Each start adds at most 600000 ms, so one very slow start cannot swamp the total.
        _started = true; _starts++; _firstPictureMilliseconds += Math.Clamp((long)Stopwatch.GetElapsedTime(_startedAt).TotalMilliseconds, 0, 600_000);
            _supportStage = SupportStage.Playing;
        }
    }

    /// <summary>Counts a visible stall once; repeated buffering updates do not distort the support summary.</summary>
    public void Buffering(bool value) {
        lock (_gate) {
            if (!_supportOpen || !_started) return;
            // Only a change from not buffering to buffering counts, so true, true, false, true
            // gives 2.
            if (value && !_rebuffering) _interruptions++;
            _rebuffering = value;
        }
    }

    /// <summary>A user-stopped attempt is deliberately not a playback failure.</summary>
    public void End(bool failed = false) {
        lock (_gate) {
            if (!_supportOpen) return;
            _supportOpen = false;
            if (failed) _failures++;
            // A failure after a picture is Interrupted and before one is Failed. A normal end is
            // Finished unless StorageFailure already set Storage, which is kept.
            if (failed || _supportStage != SupportStage.Storage) _supportStage = failed ? _started ? SupportStage.Interrupted : SupportStage.Failed : SupportStage.Finished;
        }
    }
    /// <summary>
    /// Applies even when no attempt is open; the next Begin resets the stage to Opening.
    /// </summary>
    public void StorageFailure() { lock (_gate) _supportStage = SupportStage.Storage; }

    internal string? FlushCounters() {
        lock (_gate) {
            // Returns null when nothing has been counted since the last flush.
            if (_attempts == 0 && _starts == 0 && _failures == 0 && _interruptions == 0) return null;
            string value = FormattableString.Invariant($"Playback attempts:{_attempts}; Starts:{_starts}; Failures:{_failures}; Interruptions:{_interruptions}; First picture:{_firstPictureMilliseconds}ms");
            _attempts = _starts = _failures = _interruptions = 0; _firstPictureMilliseconds = 0; return value;
        }
    }

    public string Summary() {
        lock (_gate) return $"Playback: {_supportStage}; format: {_supportFormat}; channel: {_supportChannel}";
    }
}
