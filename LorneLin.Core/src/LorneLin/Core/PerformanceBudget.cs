/*
 * Chooses between a reduced and a standard set of limits for the desktop, guide, Apple and console
 * views. PerformancePolicy.Current returns a fixed level for any mode other than Automatic. In
 * Automatic mode it passes cached processor and memory readings, which an app memory limit can
 * tighten, into Resolve.
 */
namespace LorneLin.Core;

public readonly record struct PerformanceBudget(bool Reduced) {
    public int DesktopImageSlots => Reduced ? 2 : 4;
    /// <summary>
    /// Halves the width but never goes below 1: 1920 gives 960, and 1 gives 1 rather than 0.
    /// </summary>
    public int DesktopWidth(int pixels) => Reduced ? Math.Max(1, pixels / 2) : pixels;
    public int DesktopDetails => Reduced ? 32 : 128;

    public int GuideChannels => Reduced ? 16 : 64;
    public int GuideRefreshSeconds => Reduced ? 60 : 25;
    /// <summary>
    /// Reduced mode refreshes the guide less often (60 s vs 25 s) and keeps entries longer (10 vs 5
    /// minutes).
    /// </summary>
    public int GuideLifetimeMinutes => Reduced ? 10 : 5;

    public int ApplePage => Reduced ? 48 : 120;
    public int AppleImageSlots => Reduced ? 1 : 3;
    public int AppleImageLimit(bool poster) => poster ? (Reduced ? 12 : 36) : (Reduced ? 24 : 75);
    public int ApplePixels(bool poster) => poster ? (Reduced ? 216 : 432) : (Reduced ? 96 : 160);

    public int ConsolePage => Reduced ? 9 : 18;
    public string Status => Reduced ? "Modo econômico: menos memória e menos animação, com a mesma experiência." : "Desempenho padrão da TV.";
}

public static class PerformancePolicy {
    public const string Warning = "Com o modo desativado, o player pode ficar mais lento em aparelhos com pouca memória ou processamento limitado.";
    public static string Label(PerformanceMode mode) => mode == PerformanceMode.Automatic ? "Automático" : mode == PerformanceMode.Economy ? "Economia" : "Desativado";

    /// <summary>
    /// The hardware is read once, on first use, and the same pair is reused by every later Current
    /// call.
    /// </summary>
    static readonly Lazy<(int Processors, long Memory)> _hardware = new(static () => {
        int processors = 0;
        long memory = 0;
        // Runtimes that cannot report these values leave them at zero (unknown).
        try { processors = Environment.ProcessorCount; } catch (PlatformNotSupportedException) { }
        try { memory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes; } catch (NotSupportedException) { }
        return (processors, memory);
    });

    public static PerformanceBudget Current(PerformanceMode mode, ulong appLimit = 0) {
        // Economy gives the reduced budget, and any other non-Automatic mode gives the standard
        // one.
        if (mode != PerformanceMode.Automatic) return new(mode == PerformanceMode.Economy);
        (int processors, long memory) = _hardware.Value;

        // An app memory limit is only used to tighten the level; values beyond long.MaxValue are ignored.
        if (appLimit > 0 && appLimit <= long.MaxValue && (memory <= 0 || (long)appLimit < memory)) memory = (long)appLimit;
        return Resolve(mode, processors, memory);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the budget is reduced for Economy, or for Automatic
    /// with 1–2 processors or with known memory of at most 4 GiB. Zero means unknown and never
    /// triggers. Example: 8 processors and a 3 GiB app limit give reduced.
    /// </summary>
    public static PerformanceBudget Resolve(PerformanceMode mode, int processors, long memoryBytes) => new(
        mode == PerformanceMode.Economy || mode == PerformanceMode.Automatic &&
        ((processors is > 0 and <= 2) || (memoryBytes is > 0 && memoryBytes <= 4L * 1024 * 1024 * 1024)));
}
