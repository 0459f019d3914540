/*
 * Downloads, verifies and unpacks a speech model, then streams captured audio into a Vosk
 * recognizer and reports recognized text. FetchModelAsync must return a model folder before
 * RunRecognitionAsync can load it. RunRecognitionAsync picks the capture path for the platform,
 * using the same checks as Available. Windows records this process tree through WASAPI loopback.
 * Linux runs two external tools: it first locates this process's stream and its targets, then
 * reads raw audio from the second tool's standard output.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using App.Resources;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Vosk;

namespace App.Core;

internal static class SpeechEngine
{
    /// <summary>
    /// Lets only one FetchModelAsync run at a time in this process, so two calls cannot download
    /// and move the same model together.
    /// </summary>
    private static readonly SemaphoreSlim DownloadLock = new(1);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(4) };
    /// <summary>
    /// Maps a model id to its folder-name suffix and expected SHA-256 in hex; an unknown id makes
    /// FetchModelAsync throw KeyNotFoundException before the lock is taken.
    /// </summary>
    internal static readonly Dictionary<string, (string Suffix, string SHA256)> ModelCatalog = new()
    {
        [StringTable.GetString96()] = (StringTable.GetString97(), StringTable.GetString98()),
        [StringTable.GetString99()] = (StringTable.GetString100(), StringTable.GetString101()),
        [StringTable.GetString20()] = (StringTable.GetString102(), StringTable.GetString103()),
    };

    /// <summary>
    /// On Linux this also requires the two tool files that CaptureLinuxAsync runs.
    /// </summary>
    public static bool Available =>
        OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348) ||
        (OperatingSystem.IsLinux() && File.Exists(StringTable.GetString91()) && File.Exists(StringTable.GetString92()));

    /// <summary>Makes sure the model is available and returns its root folder.</summary>
    internal static async Task<string> FetchModelAsync(string modelsRoot, string modelId, CancellationToken cancellationToken)
    {
        var (suffix, expectedHash) = ModelCatalog[modelId];
        var modelName = StringTable.CachedString1066() + suffix;
        Directory.CreateDirectory(modelsRoot);
        var target = Path.Combine(modelsRoot, modelName);
        await DownloadLock.WaitAsync(cancellationToken);
        try
        {
            // The marker file is written only after the hash check, so its presence means a
            // verified model and skips the download.
            if (File.Exists(Path.Combine(target, StringTable.CachedString1067())))
                return target;

            // Each call gets its own GUID-named folder next to the target, so the final
            // Directory.Move stays within modelsRoot.
            var temp = Directory.CreateDirectory(Path.Combine(modelsRoot, Guid.NewGuid().ToString(StringTable.GetString45()))).FullName;
            try
            {
                var archive = Path.Combine(temp, StringTable.CachedString1068());
                // ResponseHeadersRead streams the body to disk instead of buffering it in memory.
                using var response = await Http.GetAsync($"{StringTable.CachedString1069()}{modelName}{StringTable.CachedString1070()}", HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();
                await using (var output = File.Create(archive))
                await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
                {
                    var buffer = new byte[64 * 1024];
                    int count;
                    while ((count = await input.ReadAsync(buffer, cancellationToken)) > 0)
                    {
                        // The size check runs before each write. At 79,990,000 bytes, a full
                        // 65,536-byte chunk would pass 80,000,000 and abort the download.
                        if (output.Position + count > 80_000_000L)
                            throw new InvalidDataException(StringTable.CachedString1071());
                        await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
                    }
                }
                await using (var verifier = File.OpenRead(archive))
                {
                    var hash = await SHA256.HashDataAsync(verifier, cancellationToken);
                    if (!Convert.ToHexString(hash).Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(StringTable.CachedString1072());
                }
                // Extraction is synchronous and the token is checked only before it starts, so the
                // next line checks cancellation again.
                await Task.Run(() => ZipFile.ExtractToDirectory(archive, temp), cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // The archive is expected to hold a top folder named exactly modelName.
                var extractedRoot = Path.Combine(temp, modelName);
                await File.WriteAllTextAsync(Path.Combine(extractedRoot, StringTable.CachedString1067()), expectedHash, cancellationToken);
                // Published atomically: moved only once fully verified, so a crash leaves no half-made
                // model that could be taken for a usable one.
                try
                {
                    Directory.Move(extractedRoot, target);
                }
                catch (IOException) when (File.Exists(Path.Combine(target, StringTable.CachedString1067())))
                {
                    // Another process published the same verified model first.
                }
                // The finally below still runs after this return. It deletes the temp folder,
                // which by then holds the archive but not the moved model.
                return target;
            }
            finally
            {
                Directory.Delete(temp, true);
            }
        }
        finally
        {
            DownloadLock.Release();
        }
    }

    /// <summary>
    /// Loads the model and feeds audio in fixed blocks, sending text changes to onPartial. A change
    /// in the value from generation resets recognition, and onReady is passed on to the capture
    /// method.
    /// </summary>
    internal static async Task RunRecognitionAsync(string modelDir, Action<string> onPartial, Func<int> generation, Action onReady, CancellationToken cancellationToken)
    {
        using var model = new Model(modelDir);
        // The 16000 Hz rate matches the format requested by the Windows capture.
        using var recognizer = new VoskRecognizer(model, 16000f);
        int lastRevision = generation();
        string lastText = StringTable.GetString17();
        // 6400 bytes are 3200 16-bit samples, or 200 ms of 16 kHz mono audio.
        var pcm = new byte[6400];
        int fill = 0;
        // Called from the capture loop; throwing OperationCanceledException here ends capture.
        void onAudio(byte[] buffer, int length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int current = generation();
            if (lastRevision != current)
            {
                recognizer.Reset();
                lastRevision = current;
                lastText = StringTable.GetString17();
                fill = 0;
                onPartial(StringTable.GetString17());
            }
            // Incoming bytes fill pcm; a block split across callbacks is completed by the next
            // call through fill.
            for (int offset = 0; offset < length;)
            {
                int count = Math.Min(pcm.Length - fill, length - offset);
                Buffer.BlockCopy(buffer, offset, pcm, fill, count);
                fill += count; offset += count;
                if (fill < pcm.Length) continue;
                fill = 0;
                int peak = 0;
                for (int i = 0; i < pcm.Length; i += 2)
                    peak = Math.Max(peak, Math.Abs(BitConverter.ToInt16(pcm, i)));
                // Quiet blocks are amplified toward a 6000 peak. A peak of 1000 gives gain 6; a
                // peak of 500 gives 12, capped to 8. Since peak × gain stays at or below 6000,
                // samples never overflow 16 bits. Peaks below 64 are left alone.
                if (peak >= 64 && peak < 6000)
                {
                    int gain = Math.Min(8, 6000 / peak);
                    if (gain > 1)
                        for (int i = 0; i < pcm.Length; i += 2)
                        {
                            int value = BitConverter.ToInt16(pcm, i) * gain;
                            pcm[i] = (byte)value; pcm[i + 1] = (byte)(value >> 8);
                        }
                }
                // A true result means an utterance ended, so the final result is read instead of
                // the partial one.
                bool final = recognizer.AcceptWaveform(pcm, pcm.Length);
                using var json = JsonDocument.Parse(final ? recognizer.Result() : recognizer.PartialResult());
                string text = json.RootElement.GetProperty(final ? StringTable.CachedString1064() : StringTable.CachedString1063()).GetString() ?? StringTable.GetString17();
                if (text.Length > 0 && text != lastText)
                {
                    lastText = text; onPartial(text);
                }
                // Clearing lastText after a final result lets the same phrase be reported again when
                // it is spoken next.
                if (final) lastText = StringTable.GetString17();
            }
        }
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348))
            await CaptureWindowsAsync(onAudio, onReady, cancellationToken);
        else if (OperatingSystem.IsLinux())
            await CaptureLinuxAsync(onAudio, onReady, cancellationToken);
        else
            throw new PlatformNotSupportedException();
    }

    [SupportedOSPlatform("windows10.0.20348")]
    private static async Task CaptureWindowsAsync(Action<byte[], int> onAudio, Action onReady, CancellationToken cancellationToken)
    {
        using var recorder = await new WasapiRecorderBuilder()
            .WithProcessLoopback(
                (uint)Environment.ProcessId,
                ProcessLoopbackMode.IncludeTargetProcessTree)
            .WithFormat(new WaveFormat(16000, 16, 1))
            .BuildAsync();
        // Holds up to 190 blocks. If the reader falls behind, TryWrite fails and the channel
        // completes with an IOException, which ReadAllAsync throws after draining.
        var audio = Channel.CreateBounded<byte[]>(190);
        recorder.DataAvailable += (data, flags, position, qpcPosition) =>
        {
            // Each block is copied into its own array before being queued.
            if (!data.IsEmpty && !audio.Writer.TryWrite(data.ToArray()))
                audio.Writer.TryComplete(new IOException(StringTable.CachedString1065()));
        };
        recorder.StartRecording();
        onReady();
        try
        {
            await foreach (var buffer in audio.Reader.ReadAllAsync(cancellationToken))
            {
                onAudio(buffer, buffer.Length);
            }
        }
        finally { recorder.StopRecording(); }
    }

    [SupportedOSPlatform("linux")]
    private static async Task CaptureLinuxAsync(Action<byte[], int> onAudio, Action onReady, CancellationToken cancellationToken)
    {
        // The marker contains this process's id and picks out its stream in the tool's listing.
        string marker = StringTable.CachedString1073() + Environment.ProcessId.ToString() + StringTable.GetString60();
        string streamId = StringTable.GetString17();
        bool IsCandidateLine(string line) =>
            line.Contains(marker, StringComparison.Ordinal) && !Regex.IsMatch(line, StringTable.CachedString1060());
        bool MatchesStreamId(string line) =>
            Regex.IsMatch(line, StringTable.CachedString1061() + Regex.Escape(streamId) + StringTable.CachedString1062());

        string? candidate = null;
        // The stream may not be listed yet, so the listing is polled up to 16 times, 250 ms apart,
        // about 4 seconds in all.
        for (int attempts = 0; attempts < 16 && candidate is null; attempts++)
        {
            var listing = await RunToolAsync(StringTable.CachedString1074(), cancellationToken);
            candidate = Regex.Split(listing, StringTable.CachedString1075()).LastOrDefault(IsCandidateLine);
            if (candidate is null)
                await Task.Delay(250, cancellationToken);
        }
        if (candidate is null)
            throw new IOException(StringTable.CachedString1076());

        string captureTarget = Regex.Match(candidate, StringTable.CachedString1077()).Groups[1].Value;
        streamId = Regex.Match(candidate, StringTable.CachedString1078()).Groups[1].Value;

        var playbackDump = await RunToolAsync(StringTable.CachedString1079(), cancellationToken);
        var playbackStreamLogs = Regex.Split(playbackDump, StringTable.CachedString1080());
        // If no entry or group matches, Groups[1].Value is empty and the check below throws.
        string redirectedPlayback = playbackStreamLogs.FirstOrDefault(MatchesStreamId) ?? StringTable.GetString17();
        string playbackTarget = Regex.Match(redirectedPlayback, StringTable.CachedString1081()).Groups[1].Value;
        if (captureTarget.Length == 0 || playbackTarget.Length == 0)
            throw new IOException(StringTable.CachedString1082());

        using var capture = RunSafeTool(StringTable.GetString92(), new[] { StringTable.CachedString1083(), StringTable.CachedString1084(), StringTable.CachedString1085(), StringTable.CachedString1086(), StringTable.CachedString1087() + captureTarget, StringTable.CachedString1088() + playbackTarget });
        // Killing the tool closes its output and ends the read loop; InvalidOperationException
        // covers a process that is already gone.
        void KillCapture() { try { if (!capture.HasExited) capture.Kill(); } catch (InvalidOperationException) { } }
        using var registration = cancellationToken.Register(KillCapture);
        onReady();
        var buffer = new byte[8192];
        int carry = 0;
        while (true)
        {
            // Reading starts after any odd byte kept from the last read.
            int count = await capture.StandardOutput.BaseStream.ReadAsync(buffer.AsMemory(carry), cancellationToken);
            if (count <= 0) break;
            // Only whole 16-bit samples are passed on. With carry 0 and 4097 bytes read, 4096 go
            // to onAudio, and the last byte moves to buffer[0] so the next read starts at offset
            // 1.
            count += carry; int aligned = count & ~1;
            onAudio(buffer, aligned);
            carry = count & 1;
            if (carry != 0) buffer[0] = buffer[count - 1];
        }
        // If the stream ended because of cancellation, this throws OperationCanceledException;
        // otherwise the end was unexpected and an IOException is thrown.
        cancellationToken.ThrowIfCancellationRequested();
        throw new IOException(StringTable.CachedString1089());
    }

    /// <summary>
    /// Starts the tool without a shell and with stdout redirected, after setting one environment
    /// variable. Arguments go through ArgumentList one by one, so none are parsed or quoted. The
    /// caller owns and must dispose the returned Process.
    /// </summary>
    private static Process RunSafeTool(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        psi.Environment[StringTable.GetString93()] = StringTable.GetString94();
        foreach (var argument in args) psi.ArgumentList.Add(argument);
        return Process.Start(psi) ?? throw new IOException(StringTable.GetString95());
    }

    private static async Task<string> RunToolAsync(string argument, CancellationToken cancellationToken)
    {
        using var process = RunSafeTool(StringTable.GetString91(), StringTable.CachedString1090(), argument);
        // Output is read to the end before waiting for exit, so a full pipe cannot block the
        // child.
        var output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        // A nonzero exit code becomes an IOException instead of returning partial output.
        if (process.ExitCode != 0)
            throw new IOException(StringTable.CachedString1091());
        return output;
    }
}
