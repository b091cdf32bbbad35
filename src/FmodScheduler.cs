/*
 * Plays sound cues through FMOD channels that share the game's already loaded FMOD module, each
 * start and stop set against the channel's parent DSP clock. The static constructor routes this
 * class's native imports to that loaded module instead of loading a new one. The constructor
 * checks each used route's sound and group and reads the mixer sample rate. WarmUp then runs, once
 * per used route, the calls Submit makes on a silent channel. Submit starts one channel per cue
 * and records it, so that StopAll and Dispose can stop every channel it started.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace InFalsusChartAudio;

internal sealed class FmodScheduler : IDisposable {
    private const string Dll = "fmodstudio";
    /// <summary>
    /// Cached base address of the game's FMOD module; it is zero until ResolveModule finds it, and
    /// it is shared by every instance.
    /// </summary>
    private static nint nativeModule;
    private static readonly object moduleGate = new();
    private readonly nint system;
    private readonly nint[] sounds;
    private readonly nint[] groups;
    private readonly int sampleRate;

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FMOD5_System_GetSoftwareFormat(nint system, out int rate, out int mode, out int speakers);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FMOD5_System_PlaySound(nint system, nint sound, nint group, int paused, out nint channel);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FMOD5_Channel_GetDSPClock(nint channel, out ulong own, out ulong parent);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FMOD5_Channel_SetDelay(nint channel, ulong start, ulong end, int stop);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FMOD5_Channel_SetPaused(nint channel, int paused);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FMOD5_Channel_SetMode(nint channel, uint mode);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FMOD5_Channel_SetPitch(nint channel, float pitch);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FMOD5_Channel_SetVolume(nint channel, float volume);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FMOD5_Channel_SetPosition(nint channel, uint position, uint unit);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FMOD5_Channel_Stop(nint channel);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FMOD5_Sound_GetMode(nint sound, out uint mode);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FMOD5_Sound_GetLength(nint sound, out uint length, uint unit);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FMOD5_Sound_GetOpenState(nint sound, out int state, out uint percent, out int starving, out int busy);

    /// <summary>
    /// Uses double-checked locking: the unlocked read covers the common case, and the second read
    /// inside the lock keeps two threads from both scanning. It only searches modules already
    /// loaded in the process, so it throws until the game itself has loaded FMOD.
    /// </summary>
    private static nint ResolveModule() {
        if (nativeModule != nint.Zero) return nativeModule;
        lock (moduleGate) {
            if (nativeModule != nint.Zero) return nativeModule;
            foreach (ProcessModule m in Process.GetCurrentProcess().Modules)
                if (m.ModuleName.Equals("fmodstudio.dll", StringComparison.OrdinalIgnoreCase)) {
                    nativeModule = m.BaseAddress; return nativeModule;
                }
        }
        throw new DllNotFoundException("The game's fmodstudio.dll has not loaded yet.");
    }

    /// <summary>
    /// Sends only the "fmodstudio" import name to ResolveModule; returning zero for any other name
    /// leaves that name to the runtime's default lookup.
    /// </summary>
    static FmodScheduler() => NativeLibrary.SetDllImportResolver(typeof(FmodScheduler).Assembly,
        (name, assembly, path) => name == Dll ? ResolveModule() : nint.Zero);

    public static bool IsReady(nint sound) => Probe(sound, out _, out _);

    /// <summary>
    /// Reports -1 for both outputs when the sound pointer is zero, so callers can tell that FMOD
    /// was never called from a real FMOD result.
    /// </summary>
    public static bool Probe(nint sound, out int result, out int state) {
        state = -1;
        result = -1;
        if (sound == nint.Zero) return false;
        result = FMOD5_Sound_GetOpenState(sound, out state, out _, out _, out _);
        return AudioSourceState.IsReady(result, state);
    }

    private static void Check(int result, string operation) {
        if (result != 0) throw new InvalidOperationException($"{operation} failed, FMOD result={result}");
    }

    private readonly List<nint> owned = new();
    public FmodScheduler(nint system, nint[] sounds, nint[] groups, bool[] used) {
        this.system = system; this.sounds = sounds; this.groups = groups;
        // The sample rate is read once and used later as the clock rate in every DspTiming.Target
        // call.
        Check(FMOD5_System_GetSoftwareFormat(system, out sampleRate, out _, out _), "GetSoftwareFormat");
        if (sampleRate is < 8_000 or > 384_000) throw new InvalidOperationException("Unexpected FMOD sample rate");
        // The used array is indexed by sound route, so it must be at least as long as sounds.
        for (int i = 0; i < sounds.Length; i++)
            if (used[i]) {
                if (groups[i] == nint.Zero || !IsReady(sounds[i])) throw new InvalidOperationException($"Sound/group is not ready for route {i}");
                Check(FMOD5_Sound_GetMode(sounds[i], out uint mode), "GetMode");
                // FMOD channels decode independently, while STREAM has one per-sound file handle.
                if ((mode & 128u) != 0) throw new InvalidOperationException($"Stream source cannot be safely shared; route {i}");
            }
    }

    public int SampleRate => sampleRate;
    public int OwnedCount => owned.Count;

    /// <summary>
    /// Calls, in Submit's order, each native function Submit uses, on a paused channel at volume 0,
    /// then stops it; a failing import or call shows up here instead of during a live cue.
    /// </summary>
    public void WarmUp(bool[] used) {
        for (int i = 0; i < used.Length; i++)
            if (used[i]) {
                Check(FMOD5_System_PlaySound(system, sounds[i], groups[i], 1, out nint channel), "WarmUp.PlaySound(paused)");
                try {
                    Check(FMOD5_Channel_SetMode(channel, 1u), "WarmUp.SetMode");
                    Check(FMOD5_Channel_SetPitch(channel, 1.0f), "WarmUp.SetPitch");
                    Check(FMOD5_Channel_SetVolume(channel, 0f), "WarmUp.SetVolume");
                    Check(FMOD5_Sound_GetLength(sounds[i], out uint length, 1u), "WarmUp.GetLength");
                    Check(FMOD5_Channel_SetPosition(channel, 0, 1u), "WarmUp.SetPosition");
                    Check(FMOD5_Channel_GetDSPClock(channel, out _, out _), "WarmUp.GetDSPClock");
                    Check(FMOD5_Channel_SetDelay(channel, 0, 0, 1), "WarmUp.SetDelay");
                    Check(FMOD5_Channel_SetPaused(channel, 1), "WarmUp.KeepPaused");
                } finally { Check(FMOD5_Channel_Stop(channel), "WarmUp.Stop"); }
            }
    }

    /// <summary>
    /// The cue times are shifted by offset before they are compared with now, so all three must be
    /// on the same timeline.
    /// </summary>
    public void Submit(AudioCue cue, double now, double offset, double rate) {
        int route = (int)cue.Route;
        double timeMs = cue.TimeMs + offset, endMs = cue.EndMs + offset;
        // A looping cue whose shifted end is already past has nothing left to play, so no channel
        // is made.
        if (cue.Loop && endMs <= now) return;
        // The channel starts paused, so mode, pitch, volume, position and delay are all in place
        // before any sound can be heard.
        Check(FMOD5_System_PlaySound(system, sounds[route], groups[route], 1, out nint channel), "PlaySound(paused)");
        try {
            // Looping cues get mode 2 and the others mode 1, which decides whether FMOD repeats
            // the sound until the delay's end clock.
            uint mode = cue.Loop ? 2u : 1u;
            Check(FMOD5_Channel_SetMode(channel, mode), "SetMode");
            Check(FMOD5_Channel_SetPitch(channel, (float)rate), "SetPitch");
            Check(FMOD5_Channel_SetVolume(channel, 1f), "SetVolume");
            // A loop that should already be playing is placed at its current phase: with length
            // 1000 and 2500 elapsed, the position becomes 500, using the same unit for both
            // GetLength and SetPosition.
            if (cue.Loop && now > timeMs) {
                Check(FMOD5_Sound_GetLength(sounds[route], out uint length, 1u), "GetLength");
                if (length > 0) Check(FMOD5_Channel_SetPosition(channel, (uint)((now - timeMs) % length), 1u), "SetPosition");
            }
            Check(FMOD5_Channel_GetDSPClock(channel, out _, out ulong parent), "GetDSPClock");
            ulong start = DspTiming.Target(parent, timeMs - now, sampleRate, rate);
            // A one-shot cue passes 0 as the end clock, so only its start is scheduled.
            ulong stop = cue.Loop ? DspTiming.Target(parent, endMs - now, sampleRate, rate) : 0UL;
            // Keeps the end clock after the start clock even when rounding makes them equal, so a
            // looping channel always gets a nonzero span.
            if (cue.Loop && stop <= start) stop = start + 1;
            Check(FMOD5_Channel_SetDelay(channel, start, stop, 1), "SetDelay");
            Check(FMOD5_Channel_SetPaused(channel, 0), "Unpause");
            // A channel is recorded only after every call succeeds; on any failure the catch stops
            // it and rethrows.
            owned.Add(channel);
        } catch { FMOD5_Channel_Stop(channel); throw; }
    }

    /// <summary>
    /// Stop results are ignored, so one stale channel does not prevent the others from being
    /// stopped; the list is then emptied.
    /// </summary>
    public void StopAll() { foreach (nint channel in owned) FMOD5_Channel_Stop(channel); owned.Clear(); }
    public void Dispose() => StopAll();
}
