/*
 * Schedules chart audio cues against a playback clock. AudioTimeline keeps cues ordered by time
 * then id, submits each one whose time falls within a look-ahead window as the clock advances, and
 * re-arms after seeks. Static helpers thin out close attacks per route and merge overlapping
 * loops, and DspTiming turns millisecond offsets into sample-clock targets. Sort must run after
 * Events is filled, because Advance uses binary search.
 */
using System;
using System.Collections.Generic;
namespace InFalsusChartAudio
{
    public static class AudioSourceState
    {
        /// <summary>
        /// Ready only when the call result is zero and the state is one of two accepted values.
        /// </summary>
        public static bool IsReady(int result, int state)
        {
            return result == 0 && (state == 0 || state == 6);
        }
    }

    public enum AudioRoute
    {
        KeyboardHoldHit,
        SideKeyHit
    }

    public struct AudioCue
    {
        public long Id;
        public double TimeMs;
        public double EndMs;
        public AudioRoute Route;
        public bool Loop;
    }

    public sealed class AudioTimeline
    {
        public readonly List<AudioCue> Events = new List<AudioCue>();
        private int position;
        private double previous = double.NaN;
        private bool armed;
        private bool skipCurrent;
        public int Position { get { return position; } }
        public void Sort()
        {
            Events.Sort((a, b) =>
            {
                int c = a.TimeMs.CompareTo(b.TimeMs);
                return c == 0 ? a.Id.CompareTo(b.Id) : c;
            });
        }
        /// <summary>
        /// Returns the first index whose TimeMs is at least time. Example: times [0,100,100,200]
        /// with time 100 give 1.
        /// </summary>
        private int LowerBound(double time)
        {
            int low = 0, high = Events.Count;
            while (low < high)
            {
                int mid = low + ((high - low) / 2);
                if (Events[mid].TimeMs < time) low = mid + 1; else high = mid;
            }
            return low;
        }
        public void Reset(bool skipAtCurrentTime = false)
        {
            armed = false;
            previous = double.NaN;
            position = 0;
            skipCurrent = skipAtCurrentTime;
        }
        public void Advance(double now, double ahead, Action<AudioCue, double> submit, Action cancel)
        {
            if (double.IsNaN(now) || double.IsInfinity(now) || ahead < 0 || double.IsNaN(ahead) || double.IsInfinity(ahead)) throw new ArgumentOutOfRangeException();
            // While armed, a backward jump over 20 ms or a forward jump over 250 ms counts as a
            // seek. The cue is cancelled and the cursor is re-placed.
            bool reseek = armed && ((now - previous) < -20 || (now - previous) > 250);
            if (reseek)
            {
                cancel();
                armed = false;
            }
            if (!armed)
            {
                // skipCurrent starts just after now so cues exactly at now are not replayed. A
                // fresh start with now between 0 and 50 rewinds to 0 so the opening cues still
                // play. Example: now 30 gives from 0.
                double from = skipCurrent ? now + 0.001 : (!reseek && now >= 0 && now <= 50 ? 0 : now);
                position = LowerBound(from);
                foreach (AudioCue cue in Events)
                {
                    // Loops that began before now and have not ended are resubmitted so they sound
                    // after arming mid-chart. Cues from the cursor on are left to the pass below.
                    if (cue.Loop && cue.TimeMs < from && ((cue.TimeMs < now || (skipCurrent && cue.TimeMs == now)) && cue.EndMs > now)) submit(cue, now);
                }
                armed = true;
                skipCurrent = false;
            }
            else if (now < previous)
            {
                return;
            }
            // Each cue up to now + ahead is submitted once; the cursor only moves forward until
            // the next re-arm.
            while (position < Events.Count && Events[position].TimeMs <= now + ahead)
            {
                AudioCue cue = Events[position];
                submit(cue, now);
                position++;
            }
            previous = now;
        }
        /// <summary>
        /// Sorts the caller's list in place. A non-loop cue is dropped if it falls within windowMs
        /// of the last kept cue on its route. Example: window 30, times 0, 20, 40: 20 is merged and
        /// 40 is kept. Loops always pass through.
        /// </summary>
        public static List<AudioCue> CoalesceAttacks(List<AudioCue> source, double windowMs, out int merged)
        {
            source.Sort((a, b) => { int t = a.TimeMs.CompareTo(b.TimeMs); return t == 0 ? a.Id.CompareTo(b.Id) : t; });
            var result = new List<AudioCue>();
            var last = new Dictionary<AudioRoute, double>();
            merged = 0;
            foreach (AudioCue cue in source)
            {
                if (!cue.Loop)
                {
                    double previousTime;
                    if (last.TryGetValue(cue.Route, out previousTime) && cue.TimeMs - previousTime <= windowMs)
                    {
                        merged++;
                        continue;
                    }
                    last[cue.Route] = cue.TimeMs;
                }
                result.Add(cue);
            }
            return result;
        }
        /// <summary>
        /// Keeps only this route's loops with positive length and merges spans whose start is not
        /// past the previous end. Example: [0,100] and [100,150] become [0,150], while [0,100] and
        /// [101,150] stay separate.
        /// </summary>
        public static List<AudioCue> MergeLoops(IEnumerable<AudioCue> source, AudioRoute route)
        {
            var loops = new List<AudioCue>();
            foreach (AudioCue cue in source) if (cue.Route == route && cue.Loop && cue.EndMs > cue.TimeMs) loops.Add(cue);
            loops.Sort((a, b) => a.TimeMs.CompareTo(b.TimeMs));
            var result = new List<AudioCue>();
            foreach (AudioCue cue in loops)
            {
                if (result.Count == 0 || cue.TimeMs > result[result.Count - 1].EndMs) result.Add(cue);
                else { AudioCue r = result[result.Count - 1]; r.EndMs = Math.Max(r.EndMs, cue.EndMs); result[result.Count - 1] = r; }
            }
            return result;
        }
    }

    public static class DspTiming
    {
        /// <summary>
        /// samples = max(0, delta) × sampleRate / (1000 × rate), rounded, added to the parent
        /// clock. Example: 10 ms at 48000 Hz gives 480 samples at rate 1, or 240 at rate 2. The
        /// guard rejects a sum past ulong.MaxValue.
        /// </summary>
        public static ulong Target(ulong parentClock, double deltaMs, int sampleRate, double rate)
        {
            if (sampleRate <= 0 || !Finite(deltaMs) || !Finite(rate) || rate <= 0) throw new ArgumentOutOfRangeException();
            double samples = Math.Max(0, deltaMs) * sampleRate / (1000d * rate);
            if (samples > ulong.MaxValue - parentClock) throw new ArgumentOutOfRangeException();
            return checked(parentClock + (ulong)Math.Round(samples));
        }
        private static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
    }
}
