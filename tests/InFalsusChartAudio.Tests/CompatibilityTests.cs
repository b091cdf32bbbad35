
/*
 * Tests CompatibilityEngine.Resolve on synthetic images from TestImage, with a metadata object
 * that returns the image's known addresses and can be told to fail layout checks. Check runs one
 * resolution with a chosen mode, layout mismatch, live-memory reader and time budget, and returns
 * both the result record and the resolved API. The cases cover a verified build, moved code, one
 * broken contract at a time, PE header and range refusals, signature matching and byte preflight.
 */
namespace InFalsusChartAudio.Tests;

public class CompatibilityTests {
    private static readonly CompatibilityCatalog catalog = TestImage.Catalog();

    private sealed class TestMetadata : IGameMetadata {
        private readonly Dictionary<string, int> rvas;
        public string Mismatch;
        /// <summary>
        /// Only the ProcessNote and AudioInit keys are known; resolving any other key throws
        /// KeyNotFoundException.
        /// </summary>
        public TestMetadata(TestImage built) => rvas = new() { ["ProcessNote"] = built.Process, ["AudioInit"] = built.Init };
        public int Resolve(MethodIdentity method) => rvas[method.Key];
        /// <summary>
        /// A non-null Mismatch makes every layout check throw with that text, which the engine
        /// reports after "Layout mismatches: ".
        /// </summary>
        public void Validate(TypeContract type) { if (Mismatch != null) throw new InvalidDataException(Mismatch); }
        public IDictionary<string, IntPtr> Fields { get; } = new Dictionary<string, IntPtr>();
    }

    /// <summary>
    /// Defaults to AutoCompatible, a 2000 budget and no live reader, so each test changes only what
    /// it checks.
    /// </summary>
    private static (CompatibilityResult Result, ResolvedGameApi Api) Check(TestImage built, CompatibilityMode mode = CompatibilityMode.AutoCompatible,
        string mismatch = null, Func<int, int, byte[]> liveRead = null, double budget = 2000) {
        var result = new CompatibilityResult();
        ResolvedGameApi api = CompatibilityEngine.Resolve(catalog, new NativeImage(built.Bytes), new TestMetadata(built) { Mismatch = mismatch }, mode, result, new CompatibilityBudget(budget), liveRead);
        return (result, api);
    }

    [Fact]
    public void EmbeddedCatalogLoadsAndReadRefusesOtherSchemasAndVersions() {
        // The embedded catalog has schema 1 and no methods; Read refuses schema 2 and a version
        // that is not numeric.
        CompatibilityCatalog embedded = CompatibilityCatalog.Load();
        Assert.Equal(1, embedded.Schema);
        Assert.Empty(embedded.Methods);
        Assert.Throws<InvalidDataException>(() => CompatibilityCatalog.Read("{\"Schema\":2,\"Version\":\"1.0.0\"}"));
        Assert.Throws<InvalidDataException>(() => CompatibilityCatalog.Read("{\"Schema\":1,\"Version\":\"one\"}"));
    }

    [Fact]
    public void VerifiedImagePassesAsVerifiedBuild() {
        // The unshifted build passes as VerifiedBuild with an API, under the default
        // AutoCompatible mode.
        var (result, api) = Check(TestImage.Build());
        Assert.Equal("VerifiedBuild", result.Status);
        Assert.True(result.CanEnable);
        Assert.NotNull(api);
    }

    [Fact]
    public void MovedCodePassesAsAutoCompatibleWithTheMovedAddresses() {
        // Code shifted by 0x80 is still accepted as AutoCompatible. The live reader serves bytes
        // from the same image, so live memory agrees with the file, and the expected addresses are
        // the moved ones.
        TestImage moved = TestImage.Build(0x80);
        var (result, api) = Check(moved, liveRead: new NativeImage(moved.Bytes).Read);
        Assert.Equal("AutoCompatible", result.Status);
        Assert.True(result.CanEnable);
        Assert.Equal(moved.Process, result.Addresses["ProcessNote"]);
        Assert.Equal(moved.Enqueue, api.Method("Enqueue"));
        Assert.Equal(moved.Init + 3, api.MuteJump);
    }

    [Fact]
    public void EachBrokenContractGivesIncompatibleWithItsReason() {
        TestImage moved = TestImage.Build(0x80), changed = TestImage.Build(0x80);
        // mov rcx instead of mov rax
        changed.Bytes[changed.Process - 0x1000 + 0x200 + 2] = 0x0d;
        // Read by the mute-branch case to serve every live read except the 2-byte one.
        var image = new NativeImage(moved.Bytes);
        // Each case changes one input from the passing moved image, and its Failure must start
        // with the given reason. VerifiedOnly blocks the unknown build, the patched byte changes
        // ProcessNote, the live 2-byte read returns 7F 0C, and a budget of -1 is exceeded.
        var cases = new[] {
            (Check(moved, CompatibilityMode.VerifiedOnly).Result, "Unknown build blocked by VerifiedOnly"),
            (Check(changed).Result, "Native control flow/constants changed: ProcessNote"),
            (Check(moved, mismatch: "Game.Chart: wrong offset").Result, "Layout mismatches: Game.Chart: wrong offset"),
            (Check(moved, liveRead: (rva, length) => length == 2 ? new byte[] { 0x7f, 0x0c } : image.Read(rva, length)).Result, "Live mute branch differs"),
            (Check(moved, budget: -1).Result, "Compatibility check exceeded"),
        };
        foreach (var (result, reason) in cases) {
            Assert.Equal("Incompatible", result.Status);
            Assert.False(result.CanEnable);
            Assert.StartsWith(reason, result.Failure);
        }
    }

    [Fact]
    public void NativeImageRefusesOtherHeadersAndUnmappedOrDataRanges() {
        // Writing the 32-bit x86 machine value at 0x84 or the PE32 optional-header magic at 0x98
        // makes the constructor refuse the image.
        foreach (var (at, value) in new[] { (0x84, 0x14c), (0x98, 0x10b) }) {
            byte[] bytes = TestImage.Build().Bytes;
            BitConverter.GetBytes((ushort)value).CopyTo(bytes, at);
            Assert.Throws<InvalidDataException>(() => new NativeImage(bytes));
        }
        var image = new NativeImage(TestImage.Build().Bytes);
        // RVA 0x3000 lies outside every mapped section, and the Data range is mapped but not
        // executable.
        Assert.Throws<InvalidDataException>(() => image.Read(0x3000, 4));
        Assert.Throws<InvalidDataException>(() => image.Executable(TestImage.Data, 8));
    }

    [Fact]
    public void UniqueMatchesNormalizedTypeNamesAndRefusesMissingOrAmbiguous() {
        MethodIdentity Method(string result, params string[] parameters) => new MethodIdentity { Key = "Play", Name = "Play", Return = result, Parameters = parameters };
        // The expected form uses a generic arity marker and "+" and "/" for nesting, the candidate
        // uses plain dots and angle brackets, and normalization makes them equal. The
        // Int32-returning candidate is excluded by its return type.
        MethodIdentity expected = Method("System.Void", "System.Collections.Generic.List`1<Game.Chart+Note>", "Game.Chart/Lane");
        MethodIdentity match = Method("System.Void", "System.Collections.Generic.List<Game.Chart.Note>", "Game.Chart.Lane");
        Assert.Same(match, MethodSignatures.Unique(expected, new[] { Method("System.Int32", match.Parameters), match }));
        // A parameterless candidate leaves no match ("Missing"), and the same match listed twice
        // is "Ambiguous".
        Assert.StartsWith("Missing", Assert.Throws<InvalidDataException>(() => MethodSignatures.Unique(expected, new[] { Method("System.Void") })).Message);
        Assert.StartsWith("Ambiguous", Assert.Throws<InvalidDataException>(() => MethodSignatures.Unique(expected, new[] { match, match })).Message);
    }

    [Fact]
    public void PreflightRefusesAWrongByteAndAShortRead() {
        // One signature at RVA 0x1040; Validate is given the reader, so a single differing last
        // byte or a read one byte short both throw.
        var preflight = new NativePreflight(new string[0], new[] { new NativeSignature("AudioInit", 0x1040, "83F9647F0B") });
        preflight.Validate((rva, length) => Convert.FromHexString("83F9647F0B"));
        Assert.Throws<InvalidOperationException>(() => preflight.Validate((rva, length) => Convert.FromHexString("83F9647F0C")));
        Assert.Throws<InvalidOperationException>(() => preflight.Validate((rva, length) => Convert.FromHexString("83F9647F")));
    }
}
