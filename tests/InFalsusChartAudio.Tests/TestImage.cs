/*
 * Builds a tiny x64 PE image in memory and a compatibility catalog captured from it, for tests.
 * Build writes headers and two sections, then places three short routines at RVAs moved by shift,
 * computing ProcessNote's RIP-relative load and call displacements from those positions. Catalog
 * builds the unshifted image, passes each method contract to NativeVerifier.Capture with a
 * name-to-RVA map, and returns the catalog after a JSON round trip.
 */
using System.Text.Json;

namespace InFalsusChartAudio.Tests;

/// <summary>
/// A small x64 PE32+ image: an executable .text at 0x1000 holding ProcessNote, Enqueue and
/// AudioInit (moved by shift), and a .data at 0x2000 that ProcessNote reads RIP-relative.
/// </summary>
public sealed record TestImage(byte[] Bytes, int Process, int Enqueue, int Init) {
    public const int Data = 0x2010;

    public static TestImage Build(int shift = 0) {
        var b = new byte[0x600];
        // Copies the first size bytes of BitConverter's encoding of value into the buffer at the
        // given offset.
        void Put(int at, long value, int size) => BitConverter.GetBytes(value).AsSpan(0, size).CopyTo(b.AsSpan(at));
        void Section(int at, string name, int rva, int raw, uint flags) {
            System.Text.Encoding.ASCII.GetBytes(name).CopyTo(b, at);
            // Virtual and raw size are both 0x200, so each section fills exactly one 0x200-byte
            // file block.
            Put(at + 8, 0x200, 4); Put(at + 12, rva, 4); Put(at + 16, 0x200, 4); Put(at + 20, raw, 4); Put(at + 36, flags, 4);
        }
        Put(0x3c, 0x80, 4);
        Put(0x80, 0x4550, 4); Put(0x84, 0x8664, 2); Put(0x86, 2, 2); Put(0x94, 0xf0, 2);
        Put(0x98, 0x20b, 2); Put(0xb0, 0x140000000, 8); Put(0xd4, 0x200, 4);
        Section(0x188, ".text", 0x1000, 0x200, 0x60000020);
        Section(0x1b0, ".data", 0x2000, 0x400, 0xc0000040);
        int process = 0x1000 + shift, enqueue = process + 0x20, init = process + 0x40;
        // Maps an RVA to a file offset: .text has RVA 0x1000 at raw 0x200, so RVA 0x1020 lands at
        // offset 0x220.
        void Code(int rva, string hex) => Convert.FromHexString(hex).CopyTo(b, rva - 0x1000 + 0x200);
        // mov rax, [rip + data]; call Enqueue; ret
        Code(process, "488B05" + Hex(Data - (process + 7)) + "E8" + Hex(enqueue - (process + 12)) + "C3");
        // Displacements count from the instruction's end: with shift 0, the 7-byte load gives
        // 0x2010 - 0x1007 = 0x1009.
        Code(enqueue, "31C0" + Nops(9) + "C3");
        // cmp ecx, 100; jg over 11 bytes; ret
        Code(init, "83F9647F0B" + Nops(11) + "C3");
        // Data's file offset is 0x2010 - 0x2000 + 0x400 = 0x410.
        Convert.FromHexString("0102030405060708").CopyTo(b, Data - 0x2000 + 0x400);
        return new TestImage(b, process, enqueue, init);
    }

    private static string Nops(int count) => string.Concat(Enumerable.Repeat("90", count));
    private static string Hex(int value) => Convert.ToHexString(BitConverter.GetBytes(value));

    /// <summary>The three contracts captured from the unshifted image, with that image verified.</summary>
    public static CompatibilityCatalog Catalog() {
        TestImage built = Build();
        var image = new NativeImage(built.Bytes);
        // The lengths match the routines' byte counts: 7 + 5 + 1, 2 + 9 + 1, and 5 + 11 + 1.
        var methods = new List<MethodContract> { Contract("ProcessNote", built.Process, 13), Contract("Enqueue", built.Enqueue, 12), Contract("AudioInit", built.Init, 17) };
        var addresses = methods.ToDictionary(x => x.Identity.Key, x => x.Identity.Rva);
        foreach (MethodContract m in methods) NativeVerifier.Capture(image, m, addresses, new CompatibilityBudget());
        var catalog = new CompatibilityCatalog {
            Schema = 1, Version = "1.2.0", VerifiedHashes = new[] { image.Hash }, Methods = methods,
            Types = new List<TypeContract> { new TypeContract { Assembly = "Assembly-CSharp", Type = "Game.Chart", Partial = true, Fields = new List<FieldContract>() } },
            Layout = new Dictionary<string, int>(), EnqueueCallOffset = 7, MutePattern = "83F9647F0B", MuteJumpOffset = 3
        };
        // The serialize-then-Read round trip returns the catalog as a parsed catalog would appear.
        return CompatibilityCatalog.Read(JsonSerializer.Serialize(catalog));
    }

    private static MethodContract Contract(string key, int rva, int length) => new MethodContract {
        Length = length,
        Identity = new MethodIdentity { Key = key, Assembly = "Assembly-CSharp", Type = "Game.Chart", Name = key, Return = "System.Void", Parameters = new string[0], Rva = rva }
    };
}
