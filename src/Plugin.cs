using System.Diagnostics;
using System.Runtime.InteropServices;

namespace InFalsusChartAudio;

// The mod's start: a mod loader creates it, calls Load once, then makes the chart calls.
public sealed class Plugin : IDisposable {
    // How far ahead of the game clock cues are handed to FMOD.
    private const double LookaheadMs = 80;
    private readonly CompatibilityMode mode;
    private ResolvedGameApi api;
    private AudioTimeline timeline;
    private FmodScheduler scheduler;

    public Plugin(CompatibilityMode mode) => this.mode = mode;

    /// <summary>
    /// Checks the loaded GameAssembly.dll and enables the mod only when it passes. Every failure
    /// comes back as an Incompatible result, never as an exception.
    /// </summary>
    public CompatibilityResult Load() {
        var result = new CompatibilityResult();
        var budget = new CompatibilityBudget();
        try {
            ProcessModule game = Process.GetCurrentProcess().Modules.Cast<ProcessModule>()
                .FirstOrDefault(m => m.ModuleName.Equals("GameAssembly.dll", StringComparison.OrdinalIgnoreCase))
                ?? throw new DllNotFoundException("The game's GameAssembly.dll is not loaded.");
            nint module = game.BaseAddress;
            api = CompatibilityEngine.Resolve(CompatibilityCatalog.Load(), new NativeImage(File.ReadAllBytes(game.FileName)), new Il2CppMetadata(module),
                mode, result, budget, (rva, length) => { var bytes = new byte[length]; Marshal.Copy(module + rva, bytes, 0, length); return bytes; });
        } catch (Exception ex) {
            result.Status = "Incompatible"; result.Failure = ex.Message; result.ElapsedMs = budget.ElapsedMs;
        }
        Console.WriteLine($"Chart audio: {result.Status}, source {result.Source}, failure {result.Failure}, {result.ElapsedMs:F1} ms" + (result.CanEnable ? "" : "; original audio retained"));
        return result;
    }

    public void StartChart(nint judgements, int total, nint system, nint[] sounds, nint[] groups) {
        if (api == null) return;
        timeline = new AudioTimeline();
        foreach (List<AudioCue> lane in NoteJudgements.Snapshot(judgements, total).Values) timeline.Events.AddRange(lane);
        timeline.Sort();
        timeline.Reset();
        var used = new bool[sounds.Length];
        foreach (AudioCue cue in timeline.Events) used[(int)cue.Route] = true;
        var started = new FmodScheduler(system, sounds, groups, used);
        started.WarmUp(used);
        scheduler = started;
    }

    public void Update(double now, double offset, double rate) {
        if (scheduler == null) return;
        timeline.Advance(now, LookaheadMs, (cue, at) => scheduler.Submit(cue, at, offset, rate), scheduler.StopAll);
    }

    public void StopChart() {
        scheduler?.Dispose();
        scheduler = null;
    }

    public void Dispose() => StopChart();
}
