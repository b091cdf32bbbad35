/*
 * Reads a game dictionary straight from IL2CPP memory and turns its per-note records into cues
 * grouped by key. Snapshot uses the runtime's reflection exports to find the field offsets, then
 * passes them to ReadEntries. ReadEntries accepts only one fixed entry layout and checks every
 * count, range and id as it reads. Only records of kind 1 become cues.
 */
using System.Runtime.InteropServices;

namespace InFalsusChartAudio;

// Reads the complete current per-note dictionary.
public static class NoteJudgements {
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern nint il2cpp_object_get_class(nint obj);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern nint il2cpp_class_get_element_class(nint klass);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern nint il2cpp_class_get_field_from_name(nint klass, string name);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern int il2cpp_field_get_offset(nint field);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern int il2cpp_class_value_size(nint klass, out uint alignment);

    /// <summary>
    /// Throws when the field is missing, so a changed layout stops the read before any memory is
    /// used.
    /// </summary>
    private static int Offset(nint klass, string field) {
        nint f = il2cpp_class_get_field_from_name(klass, field);
        if (f == nint.Zero) throw new InvalidOperationException("Missing dictionary field " + field);
        return il2cpp_field_get_offset(f);
    }

    public static Dictionary<long, List<AudioCue>> Snapshot(
        nint dictionary, int total, int recordSize = 40, int recordId = 0, int recordKind = 24, int recordTime = 16) {
        if (dictionary == nint.Zero) throw new InvalidOperationException("Missing per-note judgement dictionary");
        nint klass = il2cpp_object_get_class(dictionary);
        int count = Marshal.ReadInt32(dictionary, Offset(klass, "_count"));
        // A nonzero free count means removed slots may lie inside the first count entries, so the
        // read is refused rather than returning stale records.
        if (count is < 0 or > 200_000 || Marshal.ReadInt32(dictionary, Offset(klass, "_freeCount")) != 0)
            throw new InvalidOperationException("Unexpected chart dictionary state");
        nint entries = Marshal.ReadIntPtr(dictionary, Offset(klass, "_entries"));
        if (entries == nint.Zero || Marshal.ReadInt64(entries, 0x18) < count) throw new InvalidOperationException("Invalid per-note entries");
        nint entryClass = il2cpp_class_get_element_class(il2cpp_object_get_class(entries));
        int size = il2cpp_class_value_size(entryClass, out _);
        // The key and value offsets are made relative to the hashCode field, which is the form
        // ReadEntries checks, namely 8 and 16.
        int hash = Offset(entryClass, "hashCode"), keyOff = Offset(entryClass, "key") - hash, valueOff = Offset(entryClass, "value") - hash;
        return ReadEntries(entries, count, size, keyOff, valueOff, total, recordSize, recordId, recordKind, recordTime);
    }

    public static Dictionary<long, List<AudioCue>> ReadEntries(
        nint entries, int count, int size, int key, int value, int total, int recordSize = 40, int recordId = 0, int recordKind = 24, int recordTime = 16) {
        // Repeats Snapshot's checks, so ReadEntries is also safe to call on its own.
        if (size != 0x20 || key != 8 || value != 16 || count < 0 || count > 200_000 || entries == nint.Zero || Marshal.ReadInt64(entries, 0x18) < count)
            throw new InvalidOperationException("Unsupported per-note entry layout");
        var result = new Dictionary<long, List<AudioCue>>();
        var seen = new HashSet<long>();
        for (int i = 0; i < count; i++) {
            // Entries begin 0x20 bytes into the array, so with size 0x20, entry 2 is at
            // entries+0x60; checked arithmetic throws on overflow instead of wrapping.
            nint e = IntPtr.Add(entries, checked(0x20 + i * size));
            long lane = Marshal.ReadInt64(e, key);
            nint obj = Marshal.ReadIntPtr(e, value);
            // The value holds a record-array pointer followed by a start index and a length, each
            // masked to a non-negative number.
            int start = Marshal.ReadInt32(e, value + 8) & int.MaxValue, length = Marshal.ReadInt32(e, value + 12) & int.MaxValue;
            // An empty span adds an empty list without touching the pointer, which may then be
            // zero.
            if (length == 0) { result.Add(lane, new List<AudioCue>()); continue; }
            // The span must fit inside the record array, and its length cannot exceed the total
            // note count.
            if (obj == nint.Zero || start > Marshal.ReadInt64(obj, 0x18) || length > total || (long)start + length > Marshal.ReadInt64(obj, 0x18))
                throw new InvalidOperationException("Invalid per-note judgement memory");
            var cues = new List<AudioCue>();
            for (int j = 0; j < length; j++) {
                // Record j of the span is at 0x20 + (start + j) × recordSize; with the default
                // size 40 and start 3, the first record is at obj+0x98.
                nint r = IntPtr.Add(obj, checked(0x20 + (start + j) * recordSize));
                long id = Marshal.ReadInt64(r, recordId);
                int kind = Marshal.ReadInt32(r, recordKind);
                // The seen set is shared by all keys, so an id that appears twice anywhere throws,
                // as does an id outside 0 to total-1 or a kind outside 0 to 5.
                if (id < 0 || id >= total || !seen.Add(id) || kind is < 0 or > 5) throw new InvalidOperationException("Invalid per-note judgement identity");
                if (kind == 1) {
                    // The time is stored as raw double bits and must be finite and within -60,000
                    // to 86,400,000 before it becomes a cue.
                    double time = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(r, recordTime));
                    if (double.IsNaN(time) || double.IsInfinity(time) || time < -60_000 || time > 86_400_000) throw new InvalidOperationException("Invalid per-note judgement time");
                    cues.Add(new AudioCue { Id = id, TimeMs = time, Route = AudioRoute.KeyboardHoldHit });
                }
            }
            // A repeated key would make Dictionary.Add throw.
            result.Add(lane, cues);
        }
        return result;
    }
}
