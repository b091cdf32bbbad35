/*
 * Exercises Il2CppMetadata against a native test library that exports the IL2CPP functions plus
 * stub_* builders for images, classes, fields and methods. Registrations persist for the whole
 * process, so each test registers its own image name. Method code pointers are set to Base plus an
 * RVA, so Resolve's subtraction gives back the RVA. The last test reads a dictionary built with
 * Memory through field offsets registered here.
 */
using System.Runtime.InteropServices;

namespace InFalsusChartAudio.Tests;

// Runs against stubs/GameAssembly.c; its declarations are global, so each test uses its own image.
public class Il2CppMetadataTests {
    [DllImport("GameAssembly")] private static extern nint stub_image(string name);
    [DllImport("GameAssembly")] private static extern nint stub_class(nint image, string ns, string name, int valueSize, nint element);
    [DllImport("GameAssembly")] private static extern nint stub_field(nint klass, string name, string type, nint typeClass, int flags, nint offset);
    /// <summary>
    /// Parameter type names go in as a string array with an explicit count; generic is marshalled
    /// as one byte like the runtime binding.
    /// </summary>
    [DllImport("GameAssembly")] private static extern nint stub_method(nint klass, string name, nint pointer, string result, string[] parameters, uint count, uint flags, [MarshalAs(UnmanagedType.I1)] bool generic);

    /// <summary>
    /// Used only as the module base and to form code pointers; nothing reads memory at this
    /// address.
    /// </summary>
    private static readonly nint Base = unchecked((nint)0x7f0000000000);

    private static void Method(nint klass, string name, int rva, string result = "System.Void", uint flags = 0, params string[] parameters) =>
        stub_method(klass, name, Base + rva, result, parameters, (uint)parameters.Length, flags, false);

    private static MethodIdentity Identity(string name, params string[] parameters) =>
        new MethodIdentity { Key = name, Assembly = "Tests.Resolve", Type = "Game.Player", Name = name, Return = "System.Void", Parameters = parameters };

    private static FieldContract Field(string name, string type, int offset, bool isStatic = false) => new FieldContract { Name = name, Type = type, Offset = offset, Static = isStatic };

    [Fact]
    public void ResolvePicksTheExactMethodAndRefusesMissingAmbiguousOrUnknownClass() {
        // Play is registered as an Int32 instance overload, a Single overload and an Int32 static
        // overload (flags 0x10), beside get_Play and two identical Pause methods.
        nint klass = stub_class(stub_image("Tests.Resolve.dll"), "Game", "Player", 0, nint.Zero);
        Method(klass, "Play", 0x1234, parameters: "System.Int32");
        Method(klass, "Play", 0x2000, parameters: "System.Single");
        Method(klass, "Play", 0x3000, flags: 0x10, parameters: "System.Int32");
        Method(klass, "get_Play", 0x4000, "System.Int32");
        Method(klass, "Pause", 0x5000);
        Method(klass, "Pause", 0x6000);
        var metadata = new Il2CppMetadata(Base);
        // Only the instance Int32 Play matches, giving back 0x1234.
        Assert.Equal(0x1234, metadata.Resolve(Identity("Play", "System.Int32")));
        Assert.StartsWith("Missing exact", Assert.Throws<InvalidDataException>(() => metadata.Resolve(Identity("Stop"))).Message);
        Assert.StartsWith("Ambiguous exact", Assert.Throws<InvalidDataException>(() => metadata.Resolve(Identity("Pause"))).Message);
        MethodIdentity elsewhere = Identity("Play", "System.Int32");
        elsewhere.Type = "Game.Nobody";
        Assert.Equal("Missing game class Game.Nobody", Assert.Throws<InvalidDataException>(() => metadata.Resolve(elsewhere)).Message);
    }

    [Fact]
    public void ValidateChecksEveryFieldAndReportsAllMismatchesTogether() {
        nint image = stub_image("Tests.Layout.dll");
        // Lane has value size 0x18, instance fields at 0x10 and 0x14, and a static s_all (flag
        // 0x10). Track's lanes field has type Game.Lane and points at Lane's class for the path
        // walk.
        nint lane = stub_class(image, "Game", "Lane", 0x18, nint.Zero);
        stub_field(lane, "_speed", "System.Single", nint.Zero, 0, 0x10);
        stub_field(lane, "_count", "System.Int32", nint.Zero, 0, 0x14);
        stub_field(lane, "s_all", "Game.Lane[]", nint.Zero, 0x10, 0);
        stub_field(stub_class(image, "Game", "Track", 0, nint.Zero), "lanes", "Game.Lane", lane, 0, 0x10);
        TypeContract Contract(bool partial, params FieldContract[] fields) =>
            new TypeContract { Assembly = "Tests.Layout", Type = "Game.Lane", ValueSize = 0x18, Partial = partial, Fields = fields.ToList() };
        var metadata = new Il2CppMetadata(Base);
        // The full contract passes and records handles under keys such as "Game.Lane._count".
        metadata.Validate(Contract(false, Field("_speed", "System.Single", 0x10), Field("_count", "System.Int32", 0x14), Field("s_all", "Game.Lane[]", 0, true)));
        Assert.True(metadata.Fields.ContainsKey("Game.Lane._count"));
        // The contract gives a wrong offset for _speed, marks _count static and leaves out s_all.
        // All three problems come back in one message, in contract order with the extra field
        // last.
        var ex = Assert.Throws<InvalidDataException>(() => metadata.Validate(Contract(false, Field("_speed", "System.Single", 0x18), Field("_count", "System.Int32", 0x14, true))));
        Assert.Equal("Game.Lane: _speed offset 0x10, expected 0x18, _count is not static, unexpected field s_all", ex.Message);
        // With Partial set, naming only _count passes even though _speed and s_all are not listed.
        metadata.Validate(Contract(true, Field("_count", "System.Int32", 0x14)));
        // The path reaches Lane from Track through lanes, so its fields are checked; moving
        // _count's expected offset to 0x18 then fails.
        TypeContract reached = Contract(true, Field("_count", "System.Int32", 0x14));
        reached.OwnerType = "Game.Track";
        reached.FieldPath = new[] { "lanes" };
        metadata.Validate(reached);
        reached.Fields[0].Offset = 0x18;
        Assert.Throws<InvalidDataException>(() => metadata.Validate(reached));
    }

    [Fact]
    public void BuildCheckPassesThroughTheRuntimeMetadata() {
        TestImage moved = TestImage.Build(0x80);
        nint klass = stub_class(stub_image("Assembly-CSharp.dll"), "Game", "Chart", 0, nint.Zero);
        // The catalog's methods are registered in Assembly-CSharp.dll under Game.Chart at the
        // moved image's addresses, so the engine resolves them through the real metadata code.
        Method(klass, "ProcessNote", moved.Process);
        Method(klass, "AudioInit", moved.Init);
        var result = new CompatibilityResult();
        CompatibilityEngine.Resolve(TestImage.Catalog(), new NativeImage(moved.Bytes), new Il2CppMetadata(Base), CompatibilityMode.AutoCompatible, result, new CompatibilityBudget());
        Assert.Equal("AutoCompatible", result.Status);
        Assert.Equal(moved.Process, result.Addresses["ProcessNote"]);
        Assert.Equal(moved.Init, result.Addresses["AudioInit"]);
    }

    [Fact]
    public void SnapshotReadsTheDictionaryThroughRuntimeOffsets() {
        nint image = stub_image("Tests.Snapshot.dll");
        nint entry = stub_class(image, "", "Entry", 0x20, nint.Zero);
        // The entry field offsets are 0x10 more than where Memory.Entries writes: key 0x18 lands
        // at byte 8 and value 0x20 at byte 16 of each entry.
        foreach (var (name, offset) in new[] { ("hashCode", 0x10), ("next", 0x14), ("key", 0x18), ("value", 0x20) }) stub_field(entry, name, "", nint.Zero, 0, offset);
        nint dictionary = stub_class(image, "", "Judgements", 0, nint.Zero);
        foreach (var (name, offset) in new[] { ("_entries", 0x10), ("_count", 0x18), ("_freeCount", 0x1c) }) stub_field(dictionary, name, "", nint.Zero, 0, offset);
        nint records = Memory.Records((0, 1, 100), (1, 1, 200));
        // A zero-length Memory block gives a zeroed object whose first word is the Judgements
        // class; its fields are then written at the registered offsets.
        nint obj = Memory.Array(dictionary, 0, 0);
        Marshal.WriteIntPtr(obj, 0x10, Memory.Entries(stub_class(image, "", "Entry[]", 0, entry), (1, records, 0, 1), (2, records, 1, 1)));
        Marshal.WriteInt32(obj, 0x18, 2);
        // _count is 2 and _freeCount 0, so both entries are read and each lane holds its one
        // kind-1 record.
        var lanes = NoteJudgements.Snapshot(obj, 2);
        Assert.Equal(100.0, lanes[1].Single().TimeMs);
        Assert.Equal(200.0, lanes[2].Single().TimeMs);
        // A free count of 1 makes the same object unreadable, and Snapshot throws.
        Marshal.WriteInt32(obj, 0x1c, 1);
        Assert.Throws<InvalidOperationException>(() => NoteJudgements.Snapshot(obj, 2));
    }
}
