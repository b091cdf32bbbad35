/*
 * Unit tests for the chart-reading, timeline, attack-coalescing, DSP timing, key routing,
 * hold-head scope and patch-set helpers. Memory builds IL2CPP-shaped arrays, note records and
 * dictionary entries in unmanaged memory so that NoteJudgements can read them like game objects.
 */
using System.Runtime.InteropServices;

namespace InFalsusChartAudio.Tests;

/// <summary>Lays out IL2CPP-style arrays (class at 0, length at 0x18, items from 0x20) in unmanaged memory.</summary>
internal static class Memory {
    /// <summary>
    /// Allocates a 0x20-byte header plus the items and zeroes the whole block by copying a fresh
    /// array over it, since AllocHGlobal does not clear memory. It writes the class pointer at 0
    /// and a 64-bit length at 0x18. For example, length 3 with 40-byte items takes 0x20 + 120 = 152
    /// bytes.
    /// </summary>
    public static nint Array(nint klass, int length, int itemSize) {
        nint p = Marshal.AllocHGlobal(0x20 + length * itemSize);
        Marshal.Copy(new byte[0x20 + length * itemSize], 0, p, 0x20 + length * itemSize);
        Marshal.WriteIntPtr(p, klass);
        Marshal.WriteInt64(p, 0x18, length);
        return p;
    }

    /// <summary>
    /// Each record is 40 bytes: Id as a 64-bit value at 0, Time as double bits at 16 and Kind as a
    /// 32-bit value at 24.
    /// </summary>
    public static nint Records(params (long Id, int Kind, double Time)[] records) {
        nint p = Array(nint.Zero, records.Length, 40);
        for (int i = 0; i < records.Length; i++) {
            nint r = p + 0x20 + i * 40;
            Marshal.WriteInt64(r, 0, records[i].Id);
            Marshal.WriteInt64(r, 16, BitConverter.DoubleToInt64Bits(records[i].Time));
            Marshal.WriteInt32(r, 24, records[i].Kind);
        }
        return p;
    }

    /// <summary>
    /// Each entry is 0x20 bytes: lane key at 8, records pointer at 16, start index at 24 and record
    /// count at 28; bytes 0 to 7 stay zero.
    /// </summary>
    public static nint Entries(nint klass, params (long Lane, nint Records, int Start, int Length)[] lanes) {
        nint p = Array(klass, lanes.Length, 0x20);
        for (int i = 0; i < lanes.Length; i++) {
            nint e = p + 0x20 + i * 0x20;
            Marshal.WriteInt64(e, 8, lanes[i].Lane);
            Marshal.WriteIntPtr(e, 16, lanes[i].Records);
            Marshal.WriteInt32(e, 24, lanes[i].Start);
            Marshal.WriteInt32(e, 28, lanes[i].Length);
        }
        return p;
    }
}

public class ChartAudioTests {
    /// <summary>
    /// Both helpers default to KeyboardHoldHit, so only a test that passes another route exercises
    /// route filtering.
    /// </summary>
    private static AudioCue Cue(long id, double time, AudioRoute route = AudioRoute.KeyboardHoldHit) => new AudioCue { Id = id, TimeMs = time, Route = route };
    private static AudioCue Loop(long id, double time, double end, AudioRoute route = AudioRoute.KeyboardHoldHit) => new AudioCue { Id = id, TimeMs = time, EndMs = end, Route = route, Loop = true };

    [Fact]
    public void ReadEntriesGivesEachLaneItsKindOneCuesAndRefusesBadMemory() {
        // Record 1 is the only one with kind 2; records 0, 2 and 3 have kind 1.
        nint records = Memory.Records((0, 1, 100), (1, 2, 150), (2, 1, 200), (3, 1, 300));
        nint entries = Memory.Entries(nint.Zero, (1, records, 0, 3), (2, records, 3, 1), (3, nint.Zero, 0, 0));
        var lanes = NoteJudgements.ReadEntries(entries, 3, 0x20, 8, 16, 4);
        // Lane 1 spans records 0 to 2, but record 1 (kind 2) is dropped, leaving ids 0 and 2. Lane
        // 2 spans only record 3. Lane 3 has a null pointer and zero length and yields an empty
        // list.
        Assert.Equal(new[] { (0L, 100.0), (2L, 200.0) }, lanes[1].Select(x => (x.Id, x.TimeMs)));
        Assert.Equal(300.0, lanes[2].Single().TimeMs);
        Assert.Empty(lanes[3]);
        // Lane 2 starts at record 2, which lane 1 already covers, and this overlap is refused.
        nint twice = Memory.Entries(nint.Zero, (1, records, 0, 3), (2, records, 2, 2));
        Assert.Throws<InvalidOperationException>(() => NoteJudgements.ReadEntries(twice, 2, 0x20, 8, 16, 4));
        // The same good entries are refused when the final argument is 3 instead of 4, or when the
        // entry stride is 0x28 instead of 0x20.
        Assert.Throws<InvalidOperationException>(() => NoteJudgements.ReadEntries(entries, 3, 0x20, 8, 16, 3));
        Assert.Throws<InvalidOperationException>(() => NoteJudgements.ReadEntries(entries, 3, 0x28, 8, 16, 4));
    }

    [Fact]
    public void TimelineSubmitsOnceInOrderIgnoresJitterAndRearmsAfterASeek() {
        var timeline = new AudioTimeline();
        // Two cues share time 100 and are added out of id order; after Sort, id 1 is submitted
        // before id 2.
        timeline.Events.AddRange(new[] { Cue(2, 100), Cue(1, 100), Cue(3, 300), Loop(4, 150, 1000) });
        timeline.Sort();
        timeline.Reset();
        var sent = new List<long>();
        int cancels = 0;
        void Step(double now) => timeline.Advance(now, 80, (cue, at) => sent.Add(cue.Id), () => cancels++);
        // With an 80 ms lookahead: now 0 sends nothing; 100 reaches 180 and sends 1, 2 and loop 4
        // (starts 150); 90 goes backwards and sends nothing with no cancel; 240 reaches 320 and
        // sends 3; the repeated 240 sends nothing.
        foreach (double now in new[] { 0, 100, 90, 240, 240 }) Step(now);
        Assert.Equal(new long[] { 1, 2, 4, 3 }, sent);
        // The jump from 240 to 600 cancels once, and loop 4, which still runs to 1000, is
        // submitted again; the past one-shots are not.
        Step(600);
        Assert.Equal(1, cancels);
        Assert.Equal(new long[] { 1, 2, 4, 3, 4 }, sent);
        sent.Clear();
        // After Reset(true), stepping to 300 sends only loop 4, not cue 3 at 300.
        timeline.Reset(true);
        Step(300);
        Assert.Equal(new long[] { 4 }, sent);
        sent.Clear();
        // A timeline that was never sorted or reset still sends a loop that began at 10 when first
        // advanced to 30, inside its span.
        var early = new AudioTimeline();
        early.Events.Add(Loop(5, 10, 1000));
        early.Advance(30, 80, (cue, at) => sent.Add(cue.Id), () => { });
        Assert.Equal(new long[] { 5 }, sent);
    }

    [Fact]
    public void CoalesceKeepsHitsOutsideTheWindowAndMergeJoinsTouchingLoops() {
        // Window 30: cue 2 at 20 is within 30 of cue 1 at 0 and is dropped (merged 1). Cue 3 at 40
        // is 40 from cue 1 and kept. Loop 4 is kept and placed by its start, 10.
        var kept = AudioTimeline.CoalesceAttacks(new List<AudioCue> { Cue(1, 0), Cue(2, 20), Cue(3, 40), Loop(4, 10, 50) }, 30, out int merged);
        Assert.Equal(new long[] { 1, 4, 3 }, kept.Select(x => x.Id));
        Assert.Equal(1, merged);
        // Loops 2 (0–100) and 1 (100–200) touch and become 0–200. Zero-length loop 3 (300–300) is
        // absent. Loop 4 stays 400–500. Loop 5 is on SideKeyHit and left out of a KeyboardHoldHit
        // merge.
        var loops = AudioTimeline.MergeLoops(new[] { Loop(1, 100, 200), Loop(2, 0, 100), Loop(3, 300, 300), Loop(4, 400, 500), Loop(5, 150, 450, AudioRoute.SideKeyHit) }, AudioRoute.KeyboardHoldHit);
        Assert.Equal(new[] { (0.0, 200.0), (400.0, 500.0) }, loops.Select(x => (x.TimeMs, x.EndMs)));
    }

    [Fact]
    public void DspTargetConvertsClampsAndRefusesOverflowAndSourceStateNeedsAReadyResult() {
        // 50 ms at 48000 Hz and rate 1 is 2400 samples, so 1000 + 2400 = 3400. A negative delay of
        // -5 clamps to the start, 1000. A start near ulong.MaxValue plus 2400 overflows and
        // throws.
        Assert.Equal(3400UL, DspTiming.Target(1000, 50, 48000, 1));
        Assert.Equal(1000UL, DspTiming.Target(1000, -5, 48000, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => DspTiming.Target(ulong.MaxValue - 10, 50, 48000, 1));
        Assert.True(AudioSourceState.IsReady(0, 0) && AudioSourceState.IsReady(0, 6));
        Assert.False(AudioSourceState.IsReady(0, 1) || AudioSourceState.IsReady(1, 0));
    }

    [Fact]
    public void KeyRangesRouteByTheirFirstKey() {
        // A range starting at key 0 or 5 routes to SideKeyHit and 1–4 to KeyboardHoldHit, judged
        // by the first key only. A reversed range (3, 2) and a range ending at 6 are refused.
        Assert.Equal(AudioRoute.SideKeyHit, NoteAudioPolicy.FeedbackRoute(0, 2));
        Assert.Equal(AudioRoute.SideKeyHit, NoteAudioPolicy.FeedbackRoute(5, 5));
        Assert.Equal(AudioRoute.KeyboardHoldHit, NoteAudioPolicy.FeedbackRoute(1, 4));
        Assert.Throws<InvalidOperationException>(() => NoteAudioPolicy.FeedbackRoute(3, 2));
        Assert.Throws<InvalidOperationException>(() => NoteAudioPolicy.FeedbackRoute(4, 6));
    }

    [Fact]
    public void HoldHeadScopeOwnsOnlyItsRegisteredActiveTargetAndNests() {
        var scope = new HoldHeadScope();
        scope.Register(7);
        nint target = 0x1000;
        // Enter returns the prior state, which Restore later puts back. Only the registered id 7,
        // entered as active on this target, is owned, and only for the second argument 1 and third
        // arguments up to 5.
        nint outer = scope.Enter(true, 7, target);
        Assert.True(scope.Owns(target, 1, 5));
        Assert.False(scope.Owns(0x2000, 1, 0) || scope.Owns(target, 2, 0) || scope.Owns(target, 1, 6));
        // Entering with unregistered id 8 hides ownership until Restore(inner). Entering inactive
        // also hides it. Restore(outer) returns to the state before the first Enter, which owns
        // nothing.
        nint inner = scope.Enter(true, 8, target);
        Assert.False(scope.Owns(target, 1, 0));
        scope.Restore(inner);
        Assert.True(scope.Owns(target, 1, 0));
        scope.Enter(false, 7, target);
        Assert.False(scope.Owns(target, 1, 0));
        scope.Restore(outer);
        Assert.False(scope.Owns(target, 1, 0));
    }

    /// <summary>
    /// Wraps an action as an IDisposable so the test can script which disposals throw.
    /// </summary>
    private sealed class Patch(Action dispose) : IDisposable {
        public void Dispose() => dispose();
    }

    [Fact]
    public void PatchSetDisposesInReverseAndRetriesFailures() {
        var order = new List<string>();
        bool fail = true;
        var patches = new PatchSet();
        foreach (string name in new[] { "a", "b", "c" })
            patches.Add(new Patch(() => { order.Add(name); if (fail && name != "b") throw new InvalidOperationException(name); }));
        // Disposal runs c, b, a in reverse order and gathers both failures into one
        // AggregateException. Only the two failed patches stay in the set, and a second Dispose
        // retries them as c then a and empties it.
        Assert.Equal(2, Assert.Throws<AggregateException>(patches.Dispose).InnerExceptions.Count);
        Assert.Equal(new[] { "c", "b", "a" }, order);
        Assert.Equal(2, patches.Count);
        fail = false;
        patches.Dispose();
        Assert.Equal(new[] { "c", "b", "a", "c", "a" }, order);
        Assert.Equal(0, patches.Count);
    }
}
