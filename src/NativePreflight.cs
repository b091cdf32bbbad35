/*
 * Checks a native binary before it is used: its hash must be one of the known values, and chosen
 * bytes at given offsets must match expected hex strings.
 */
namespace InFalsusChartAudio;

public sealed class NativeSignature {
    public readonly string Name, Hex;
    public readonly int Rva;
    public NativeSignature(string name, int rva, string hex) { Name = name; Rva = rva; Hex = hex; }
}

public sealed class NativePreflight {
    private readonly string[] hashes;
    private readonly NativeSignature[] signatures;
    public NativePreflight(string[] hashes, NativeSignature[] signatures) {
        // Copies both arrays, so later changes by the caller cannot change what is checked.
        this.hashes = (string[])hashes.Clone(); this.signatures = (NativeSignature[])signatures.Clone();
    }
    public bool Supports(string hash) => hashes.Any(x => string.Equals(x, hash, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// The callback is given an RVA and a byte count, where each two hex characters make one byte;
    /// a null or short read throws before any byte is compared.
    /// </summary>
    public void Validate(Func<int, int, byte[]> read) {
        foreach (NativeSignature x in signatures) {
            int length = x.Hex.Length / 2;
            byte[] actual = read(x.Rva, length);
            if (actual == null || actual.Length != length) throw new InvalidOperationException("Incomplete native entry: " + x.Name);
            for (int i = 0; i < length; i++)
                if (actual[i] != Convert.ToByte(x.Hex.Substring(i * 2, 2), 16))
                    throw new InvalidOperationException("Native signature mismatch: " + x.Name + " RVA=0x" + x.Rva.ToString("X"));
        }
    }
}
