/*
 * Checks that the game's native x64 assembly matches a bundled catalog of method and type
 * contracts before audio hooks are enabled, and fills a CompatibilityResult along the way.
 * CompatibilityCatalog.Load reads the embedded JSON. NativeImage parses the PE file bytes and maps
 * RVAs to sections, and NativeVerifier disassembles method bodies with Iced and compares digests
 * in which the relocation slots are zeroed. CompatibilityEngine.Resolve runs the steps in order:
 * method addresses from IGameMetadata, Enqueue derived from a call inside ProcessNote, type
 * layouts, native or live-entry checks, then the unique mute branch. One CompatibilityBudget
 * bounds the whole pass, and any exception inside Resolve becomes an Incompatible result with a
 * null API.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Iced.Intel;

namespace InFalsusChartAudio
{
    /// <summary>
    /// Resolve rejects any value outside these two. VerifiedOnly blocks every image whose hash is
    /// not in VerifiedHashes, while AutoCompatible also accepts unknown builds that pass all native
    /// contracts.
    /// </summary>
    public enum CompatibilityMode
    {
        AutoCompatible,
        VerifiedOnly
    }

    /// <summary>
    /// Resolve's result is treated as a method RVA and checked to be executable. Validate reports a
    /// layout mismatch by throwing, and the exception message is collected. Fields is copied as-is
    /// into ResolvedGameApi.
    /// </summary>
    public interface IGameMetadata
    {
        int Resolve(MethodIdentity method);
        void Validate(TypeContract type);
        IDictionary<string, IntPtr> Fields { get; }
    }

    /// <summary>
    /// Key names the entry in Resolve's address dictionary. Rva is the recorded address: known
    /// builds must resolve to exactly this value, and Capture reads the body from it.
    /// </summary>
    public sealed class MethodIdentity
    {
        public string Key { get; set; }
        public string Assembly { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string Return { get; set; }
        public string[] Parameters { get; set; }
        public bool Static { get; set; }
        public bool Generic { get; set; }
        public int Rva { get; set; }
    }

    /// <summary>
    /// Length is the number of body bytes decoded, and Entry holds the hex of the first bytes (at
    /// most 12). Digest is SHA-256 hex of the body with every reference slot zeroed. References are
    /// compared by index, so their order must match decode order.
    /// </summary>
    public sealed class MethodContract
    {
        public MethodIdentity Identity { get; set; }
        public int Length { get; set; }
        public string Entry { get; set; }
        public string Digest { get; set; }
        public List<NativeReference> References { get; set; } = new List<NativeReference>();
    }

    public sealed class TypeContract
    {
        public string Assembly { get; set; }
        public string Type { get; set; }
        public int ValueSize { get; set; }
        public string OwnerType { get; set; }
        public string[] FieldPath { get; set; }
        public bool Partial { get; set; }
        public List<FieldContract> Fields { get; set; }
    }

    public sealed class FieldContract
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public bool Static { get; set; }
        public int Offset { get; set; }
    }

    /// <summary>
    /// Offset and Size locate the displacement or immediate bytes inside the method body, and
    /// Target is an RVA. A call target is either a named catalog method (Symbol) or a digest of
    /// TargetLength bytes. A data target is either a relative jump table (TableTargets) or an
    /// 8-byte digest.
    /// </summary>
    public sealed class NativeReference
    {
        public int Offset { get; set; }
        public int Size { get; set; }
        public string Kind { get; set; }
        public int Target { get; set; }
        public string Symbol { get; set; }
        public string Digest { get; set; }
        public string Section { get; set; }
        public int TargetLength { get; set; }
        public int[] TableTargets { get; set; }
    }

    /// <summary>
    /// EnqueueCallOffset locates a call instruction inside ProcessNote. MutePattern is hex with
    /// "??" wildcards, and Layout is passed straight into ResolvedGameApi.
    /// </summary>
    public sealed class CompatibilityCatalog
    {
        public int Schema { get; set; }
        public string Version { get; set; }
        public string Unity { get; set; }
        public int Metadata { get; set; }
        public string[] VerifiedHashes { get; set; }
        public Dictionary<string, string> Environment { get; set; }
        public List<MethodContract> Methods { get; set; }
        public List<TypeContract> Types { get; set; }
        public Dictionary<string, int> Layout { get; set; }
        public int EnqueueCallOffset { get; set; }
        public string MutePattern { get; set; }
        public int MuteJumpOffset { get; set; }
        public List<MethodIdentity> Targets { get; set; } = new List<MethodIdentity>();

        public static CompatibilityCatalog Load()
        {
            using (Stream stream = typeof(CompatibilityCatalog).Assembly.GetManifestResourceStream("InFalsus.compatibility.json"))
            {
                // With no embedded resource under this exact name, loading fails here instead of
                // continuing with an empty catalog.
                if (stream == null) throw new InvalidDataException("Missing embedded compatibility catalog");
                return Read(new StreamReader(stream).ReadToEnd());
            }
        }

        public static CompatibilityCatalog Read(string json)
        {
            var catalog = System.Text.Json.JsonSerializer.Deserialize<CompatibilityCatalog>(json);
            // Only schema 1 is accepted, and Version must parse as System.Version: "1.2.0" passes,
            // "1.2-beta" fails.
            if (catalog == null || catalog.Schema != 1 || !System.Version.TryParse(catalog.Version, out _))
                throw new InvalidDataException("Unsupported compatibility schema/version");
            return catalog;
        }
    }

    public sealed class CompatibilityResult
    {
        /// <summary>
        /// The default is Incompatible, so a result that no step reaches can never enable;
        /// CanEnable is true only for the two success statuses Resolve sets.
        /// </summary>
        public string Status { get; set; } = "Incompatible";
        public string Version { get; set; }
        public string PluginHash { get; set; }
        public string GameHash { get; set; }
        public string Source { get; set; }
        public string Failure { get; set; }
        public double ElapsedMs { get; set; }
        public Dictionary<string, int> Addresses { get; set; }
        public Dictionary<string, string> Environment { get; set; } = new Dictionary<string, string>();
        public List<string> Checks { get; set; } = new List<string>();
        public List<string> LayoutObservations { get; set; } = new List<string>();
        public bool UserAccepted { get; set; }
        public bool CanEnable { get { return Status == "VerifiedBuild" || Status == "AutoCompatible"; } }
    }

    public sealed class ResolvedGameApi
    {
        private readonly ReadOnlyDictionary<string, int> methods;
        private readonly ReadOnlyDictionary<string, int> layout;
        private readonly ReadOnlyDictionary<string, IntPtr> fields;
        public int MuteJump { get; }
        /// <summary>
        /// Each input is copied into a new dictionary, so later changes to the caller's address map
        /// do not reach this object. Unknown keys in the lookups throw KeyNotFoundException.
        /// </summary>
        public ResolvedGameApi(IDictionary<string, int> methods, IDictionary<string, int> layout, int muteJump, IDictionary<string, IntPtr> fields)
        {
            this.methods = new ReadOnlyDictionary<string, int>(new Dictionary<string, int>(methods));
            this.layout = new ReadOnlyDictionary<string, int>(new Dictionary<string, int>(layout));
            this.fields = new ReadOnlyDictionary<string, IntPtr>(new Dictionary<string, IntPtr>(fields));
            MuteJump = muteJump;
        }
        public int Method(string key) { return methods[key]; }
        public int Layout(string key) { return layout[key]; }
        public IntPtr Field(string key) { return fields[key]; }
    }

    /// <summary>
    /// The clock starts at construction, so time spent before the first Check counts. Check runs
    /// only between steps, so one long step can overrun before the timeout is raised.
    /// </summary>
    public sealed class CompatibilityBudget
    {
        private readonly double limit;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        public CompatibilityBudget(double milliseconds = 2000) { limit = milliseconds; }
        public double ElapsedMs { get { return clock.Elapsed.TotalMilliseconds; } }
        public void Check()
        {
            if (ElapsedMs > limit) throw new TimeoutException("Compatibility check exceeded " + limit + " ms; original audio retained");
        }
    }

    public sealed class NativeImage
    {
        private readonly byte[] data;
        public ulong ImageBase { get; }
        public string Hash { get; }
        public sealed class Section
        {
            public string Name;
            public int Rva;
            public int Size;
            public int Raw;
            public int RawSize;
            public uint Flags;
        }
        private readonly List<Section> sections = new List<Section>();
        public NativeImage(byte[] bytes)
        {
            data = bytes;
            Hash = Digest(bytes);
            // The offset at 0x3c points to the PE header. U32's checked cast throws
            // OverflowException for values above int.MaxValue, which rejects corrupt offsets.
            int pe = U32(0x3c);
            // Requires the PE signature, the AMD64 machine type and the PE32+ optional-header
            // magic.
            if (U32(pe) != 0x00004550 || U16(pe + 4) != 0x8664 || U16(pe + 24) != 0x20b) throw new InvalidDataException("Expected x64 PE32+ GameAssembly");
            ImageBase = BitConverter.ToUInt64(data, pe + 48);
            // NumberOfSections sits at pe+6. The section table starts right after the optional
            // header, whose size is read from pe+20.
            int count = U16(pe + 6), start = pe + 24 + U16(pe + 20);
            if (count < 1 || count > 96) throw new InvalidDataException("Invalid PE sections");
            // Adds a pseudo-section spanning SizeOfHeaders so that RVAs inside the headers also
            // resolve through At and Read.
            sections.Add(new Section { Name = "Headers", Rva = 0, Size = U32(pe + 84), Raw = 0, RawSize = U32(pe + 84), Flags = 0 });
            for (int i = 0; i < count; i++)
            {
                // Section headers are 40 bytes each. VirtualSize, VirtualAddress, SizeOfRawData,
                // PointerToRawData and Characteristics are read from their standard offsets.
                int at = start + i * 40;
                sections.Add(new Section { Name = Encoding.ASCII.GetString(data, at, 8).TrimEnd('\0'), Size = U32(at + 8), Rva = U32(at + 12), RawSize = U32(at + 16), Raw = U32(at + 20), Flags = BitConverter.ToUInt32(data, at + 36) });
            }
        }
        private int U16(int p) { return BitConverter.ToUInt16(data, p); }
        private int U32(int p) { return checked((int)BitConverter.ToUInt32(data, p)); }
        public Section At(int rva, int length = 1)
        {
            // A range maps only if it lies wholly inside one section, whose extent is the larger
            // of its virtual and raw sizes; long arithmetic avoids overflow. Example: Rva 0x1000,
            // Size 0x200, RawSize 0x400 covers 0x1000–0x13FF. Overlapping sections make
            // SingleOrDefault throw.
            Section s = sections.SingleOrDefault(x => rva >= x.Rva && (long)rva + length <= (long)x.Rva + Math.Max(x.Size, x.RawSize));
            if (s == null) throw new InvalidDataException("Unmapped PE range 0x" + rva.ToString("X"));
            return s;
        }
        public byte[] Read(int rva, int length)
        {
            if (length < 1 || length > 1048576) throw new InvalidDataException("Invalid native read size");
            Section s = At(rva, length);
            var r = new byte[length];
            // Bytes past the section's raw data are left as zero, like a zero-filled virtual tail.
            // Example: section Rva 0x1000 with RawSize 0x100, reading 0x20 bytes at 0x10F0 copies
            // 0x10 bytes and leaves 0x10 zeros.
            int have = Math.Min(length, Math.Max(0, s.RawSize - (rva - s.Rva)));
            if (have > 0) Buffer.BlockCopy(data, s.Raw + rva - s.Rva, r, 0, have);
            return r;
        }
        /// <summary>
        /// Checks the section's execute characteristic; the whole range must lie in that single
        /// section.
        /// </summary>
        public void Executable(int rva, int length) { if ((At(rva, length).Flags & 0x20000000u) == 0) throw new InvalidDataException("Native entry is not executable"); }
        /// <summary>
        /// Convert.ToHexString gives uppercase. Digest comparisons elsewhere are ordinal, so
        /// catalog digests must be stored in uppercase.
        /// </summary>
        public static string Digest(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return Convert.ToHexString(sha.ComputeHash(bytes)); }
        public static byte[] Hex(string text) { return Convert.FromHexString(text); }
    }

    public static class NativeVerifier
    {
        /// <summary>
        /// Decodes with absolute addresses (ImageBase + rva), so branch and memory targets come
        /// back absolute and are turned back into RVAs. RIP-relative memory operands are recorded
        /// as Data. Near branches whose target leaves the body, jumps included, are recorded as
        /// Call.
        /// </summary>
        public static List<NativeReference> Decode(NativeImage image, int rva, int length, CompatibilityBudget budget)
        {
            image.Executable(rva, length);
            var decoder = Iced.Intel.Decoder.Create(64, image.Read(rva, length), image.ImageBase + (uint)rva, DecoderOptions.None);
            var found = new List<NativeReference>();
            while (decoder.IP < image.ImageBase + (uint)rva + (uint)length)
            {
                budget.Check();
                Instruction instruction = decoder.Decode();
                // current is the instruction's offset within the body, so the slot offsets stored
                // are body-relative.
                int current = checked((int)(instruction.IP - image.ImageBase - (uint)rva));
                // A zero-length result would leave IP unchanged and loop forever.
                if (instruction.Length == 0) throw new InvalidDataException("Decoder made no progress");
                ConstantOffsets c = decoder.GetConstantOffsets(in instruction);
                if (instruction.IsIPRelativeMemoryOperand)
                    found.Add(new NativeReference { Offset = current + c.DisplacementOffset, Size = c.DisplacementSize, Kind = "Data", Target = checked((int)(instruction.IPRelativeMemoryAddress - image.ImageBase)) });
                if (instruction.Op0Kind == OpKind.NearBranch64)
                {
                    int target = checked((int)(instruction.NearBranchTarget - image.ImageBase));
                    // Branches inside the body are not recorded. Their displacement bytes stay in
                    // the digest, so internal control flow must match exactly.
                    if (target < rva || target >= rva + length)
                        found.Add(new NativeReference { Offset = current + c.ImmediateOffset, Size = c.ImmediateSize, Kind = "Call", Target = target });
                }
            }
            return found;
        }
        /// <summary>
        /// Zeroes each reference slot so the digest ignores where targets moved, while every other
        /// byte must still match. A slot outside the body is rejected rather than clipped.
        /// </summary>
        public static string CodeDigest(NativeImage image, int rva, int length, List<NativeReference> refs)
        {
            byte[] code = image.Read(rva, length);
            foreach (NativeReference r in refs)
            {
                if (r.Size < 1 || r.Offset < 0 || r.Offset + r.Size > length) throw new InvalidDataException("Invalid relocation slot");
                Array.Clear(code, r.Offset, r.Size);
            }
            return NativeImage.Digest(code);
        }
        /// <summary>
        /// Builds a contract from a reference image by filling Entry, References and Digest. Call
        /// targets that equal another resolved address get that key as Symbol. Any other call
        /// target is fingerprinted by up to 32 of its bytes, and data targets by 8 bytes.
        /// </summary>
        public static void Capture(NativeImage image, MethodContract m, Dictionary<string, int> addresses, CompatibilityBudget budget)
        {
            int rva = m.Identity.Rva;
            m.Entry = Convert.ToHexString(image.Read(rva, Math.Min(12, m.Length)));
            m.References = Decode(image, rva, m.Length, budget);
            foreach (NativeReference r in m.References)
            {
                r.Section = image.At(r.Target).Name;
                if (r.Kind == "Call")
                {
                    r.Symbol = addresses.FirstOrDefault(x => x.Value == r.Target).Key;
                    // TargetLength is capped at 32 and at the raw bytes left in the target's
                    // section.
                    if (r.Symbol == null) { r.TargetLength = Math.Min(32, image.At(r.Target).RawSize - (r.Target - image.At(r.Target).Rva)); r.Digest = NativeImage.Digest(image.Read(r.Target, r.TargetLength)); }
                }
                else
                {
                    // For these two key and target pairs, the data is read as a table of 24 or 9
                    // int32 entries instead of being digested.
                    bool table = (m.Identity.Key == "Dispatch" && r.Target == 0x707000) || (m.Identity.Key == "GroupSelector" && r.Target == 0x449110);
                    if (table)
                    {
                        int n = m.Identity.Key == "Dispatch" ? 24 : 9;
                        byte[] raw = image.Read(r.Target, n * 4);
                        r.TableTargets = new int[n];
                        // Entries are stored relative to the method start. Validate subtracts the
                        // newly resolved rva, so a moved method with the same table shape still
                        // matches.
                        for (int i = 0; i < n; i++) r.TableTargets[i] = BitConverter.ToInt32(raw, i * 4) - rva;
                    }
                    else { r.TargetLength = 8; r.Digest = NativeImage.Digest(image.Read(r.Target, 8)); }
                }
            }
            m.Digest = CodeDigest(image, rva, m.Length, m.References);
        }
        /// <summary>
        /// Decodes at the resolved rva using the recorded length; the reference count and masked
        /// digest must both match. References are then compared one by one on kind, slot position,
        /// section and target.
        /// </summary>
        public static void Validate(NativeImage image, MethodContract rule, int rva, Dictionary<string, int> addresses, Dictionary<string, int> sectionDeltas, CompatibilityBudget budget)
        {
            List<NativeReference> seen = Decode(image, rva, rule.Length, budget);
            if (seen.Count != rule.References.Count || CodeDigest(image, rva, rule.Length, seen) != rule.Digest)
                throw new InvalidDataException("Native control flow/constants changed: " + rule.Identity.Key);
            for (int i = 0; i < seen.Count; i++)
            {
                budget.Check();
                NativeReference a = seen[i], b = rule.References[i];
                if (a.Kind != b.Kind || a.Offset != b.Offset || a.Size != b.Size || image.At(a.Target).Name != b.Section) throw new InvalidDataException("Native reference shape changed: " + rule.Identity.Key);
                // A symbol missing from addresses throws KeyNotFoundException, which Resolve also
                // reports as a failure.
                if (b.Symbol != null) { if (a.Target != addresses[b.Symbol]) throw new InvalidDataException("Native call target changed: " + rule.Identity.Key + " -> " + b.Symbol); }
                else if (b.TableTargets != null)
                {
                    byte[] raw = image.Read(a.Target, b.TableTargets.Length * 4);
                    for (int j = 0; j < b.TableTargets.Length; j++) if (BitConverter.ToInt32(raw, j * 4) - rva != b.TableTargets[j]) throw new InvalidDataException("Audio dispatch table changed: " + rule.Identity.Key);
                }
                else if (NativeImage.Digest(image.Read(a.Target, b.TargetLength)) != b.Digest) throw new InvalidDataException("Native reference content changed: " + rule.Identity.Key + " at +0x" + a.Offset.ToString("X"));
                // All .data references must move by the same amount across every method sharing
                // sectionDeltas. Example: one reference shifted by +0x40 and another by +0x80
                // throws.
                if (b.Kind == "Data" && b.Section == ".data")
                {
                    int delta = a.Target - b.Target;
                    int previous;
                    if (sectionDeltas.TryGetValue(b.Section, out previous) && previous != delta) throw new InvalidDataException("Static reference topology changed: " + rule.Identity.Key);
                    sectionDeltas[b.Section] = delta;
                }
            }
        }
    }

    public static class CompatibilityEngine
    {
        public static bool Verified(CompatibilityCatalog c, string hash)
        {
            // Hash comparison ignores case, so either hex case in VerifiedHashes matches.
            return c.VerifiedHashes.Any(x => string.Equals(x, hash, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Reads a 5-byte E8 rel32 call; the target is the address after the instruction plus the
        /// signed displacement. Example: process 0x1000, offset 0x20, displacement 0x100 gives
        /// 0x1125.
        /// </summary>
        public static int ResolveEnqueue(NativeImage image, int process, int offset)
        {
            byte[] call = image.Read(process + offset, 5);
            if (call[0] != 0xe8) throw new InvalidDataException("Keyboard queue call is missing");
            return checked(process + offset + 5 + BitConverter.ToInt32(call, 1));
        }
        /// <summary>
        /// The pattern uses two hex characters per byte, with "??" matching anything. It is tried
        /// at every start position and must match exactly once. Example: a match at i 0x30 in
        /// method 0x2000 with jumpOffset 4 returns 0x2034.
        /// </summary>
        public static int FindMute(NativeImage image, int method, int length, string hex, int jumpOffset)
        {
            byte[] code = image.Read(method, length); int want = hex.Length / 2; int found = -1;
            for (int i = 0; i <= code.Length - want; i++)
            {
                bool ok = true;
                for (int j = 0; j < want; j++) { string b = hex.Substring(j * 2, 2); if (b != "??" && code[i + j] != Convert.ToByte(b, 16)) { ok = false; break; } }
                if (ok) { if (found != -1) throw new InvalidDataException("Ambiguous offset mute gate"); found = method + i + jumpOffset; }
            }
            if (found == -1) throw new InvalidDataException("Unrecognized offset mute logic; absence does not prove removal");
            return found;
        }
        public static ResolvedGameApi Resolve(CompatibilityCatalog catalog, NativeImage image, IGameMetadata metadata, CompatibilityMode mode, CompatibilityResult result, CompatibilityBudget budget, Func<int, int, byte[]> liveRead = null, bool inspectKnown = false)
        {
            try
            {
                result.Version = catalog.Version; result.GameHash = image.Hash;
                // Guards against undefined enum values cast into mode.
                if (mode != CompatibilityMode.AutoCompatible && mode != CompatibilityMode.VerifiedOnly) throw new InvalidDataException("Invalid compatibility mode");
                bool known = Verified(catalog, image.Hash);
                result.Source = known ? "verified profile" : "runtime metadata + native contracts";
                if (!known && mode == CompatibilityMode.VerifiedOnly) throw new InvalidDataException("Unknown build blocked by VerifiedOnly");
                var addresses = new Dictionary<string, int>();
                foreach (MethodContract m in catalog.Methods)
                {
                    budget.Check();
                    // Enqueue gets no metadata lookup; its address is derived after the loop from
                    // the call in ProcessNote, so ProcessNote must appear in the catalog.
                    if (m.Identity.Key == "Enqueue") continue;
                    // Requires at least 12 executable bytes even for shorter bodies, so the entry
                    // comparison length is always covered.
                    int rva = metadata.Resolve(m.Identity); image.Executable(rva, Math.Max(12, m.Length));
                    if (known && rva != m.Identity.Rva) throw new InvalidDataException("Known method address mismatch: " + m.Identity.Key);
                    // Add throws on a duplicate key, which fails the whole check.
                    addresses.Add(m.Identity.Key, rva);
                }
                addresses.Add("Enqueue", ResolveEnqueue(image, addresses["ProcessNote"], catalog.EnqueueCallOffset));
                result.Checks.Add("All method signatures and keyboard queue call resolved");
                var layout = new List<string>();
                foreach (TypeContract t in catalog.Types)
                {
                    budget.Check();
                    // Collects every layout failure first so the message lists all mismatches, not
                    // just the first.
                    try { metadata.Validate(t); } catch (Exception ex) { layout.Add(ex.Message); }
                }
                if (layout.Count > 0) throw new InvalidDataException("Layout mismatches: " + string.Join("; ", layout));
                result.Checks.Add("All game layouts match baseline");
                // Targets are resolved only when native inspection runs; the indexer overwrites
                // any existing key.
                if (!known || inspectKnown)
                {
                    foreach (MethodIdentity t in catalog.Targets)
                    {
                        budget.Check();
                        addresses[t.Key] = metadata.Resolve(t);
                    }
                }
                if (known)
                {
                    // For known builds, NativePreflight gets the verified hashes and each method's
                    // recorded RVA and entry bytes, reading through liveRead when given and
                    // otherwise from the file image.
                    new NativePreflight(catalog.VerifiedHashes, catalog.Methods.Select(x => new NativeSignature(x.Identity.Key, x.Identity.Rva, x.Entry)).ToArray()).Validate(liveRead ?? image.Read);
                }
                var deltas = new Dictionary<string, int>();
                foreach (MethodContract rule in catalog.Methods)
                {
                    budget.Check();
                    int rva = addresses[rule.Identity.Key];
                    // The full native contract check runs for unknown builds or when inspectKnown
                    // is set. The shared deltas enforce one .data shift across all methods.
                    if (!known || inspectKnown) NativeVerifier.Validate(image, rule, rva, addresses, deltas, budget);
                    // When live memory is available, each method's first bytes (at most 12) must
                    // equal the file bytes.
                    if (liveRead != null && !liveRead(rva, Math.Min(12, rule.Length)).AsSpan().SequenceEqual(image.Read(rva, Math.Min(12, rule.Length)))) throw new InvalidDataException("Live entry differs: " + rule.Identity.Key);
                }
                result.Checks.Add((known && !inspectKnown) ? "Known hash and live entries passed" : "Native instruction, call and data-reference contracts passed");
                // Single throws unless exactly one catalog method is keyed AudioInit.
                MethodContract init = catalog.Methods.Single(x => x.Identity.Key == "AudioInit");
                int jump = FindMute(image, addresses["AudioInit"], init.Length, catalog.MutePattern, catalog.MuteJumpOffset);
                // The two live bytes at the branch must equal the fixed expected bytes.
                if (liveRead != null && !liveRead(jump, 2).AsSpan().SequenceEqual(new byte[] { 0x7f, 0x0b })) throw new InvalidDataException("Live mute branch differs");
                result.Checks.Add("Unique >100 ms mute branch verified");
                budget.Check();
                result.Status = known ? "VerifiedBuild" : "AutoCompatible";
                result.Addresses = addresses;
                return new ResolvedGameApi(addresses, catalog.Layout, jump, metadata.Fields);
            }
            catch (Exception ex)
            {
                // Any failure here, including a timeout or a missing key, yields Incompatible with
                // the message and a null API. The finally block records the elapsed time in every
                // case.
                result.Status = "Incompatible"; result.Failure = ex.Message; return null;
            }
            finally { result.ElapsedMs = budget.ElapsedMs; }
        }
    }
}
