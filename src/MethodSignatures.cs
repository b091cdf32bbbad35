/*
 * Compares method signatures by text, after formatting differences between sources are removed,
 * and picks the single exact match.
 */
using System.Text.RegularExpressions;

namespace InFalsusChartAudio;

// Native method discovery must match every type and parameter; a getter/setter or
// same-named overload is not equivalent.
public static class MethodSignatures {
    /// <summary>
    /// Removes generic arity suffixes, turns nested-type separators into dots and drops spaces; for
    /// example "List`1&lt;A+B&gt;" becomes "List&lt;A.B&gt;". Null is treated as empty.
    /// </summary>
    public static string Normalize(string value) =>
        Regex.Replace(value ?? "", "`[0-9]+", "").Replace('/', '.').Replace('+', '.').Replace(" ", "");

    /// <summary>
    /// Name, static-ness and generic-ness must be equal, the return types must be equal, and the
    /// parameters must match one for one in order.
    /// </summary>
    public static bool Matches(MethodIdentity expected, MethodIdentity actual) =>
        expected.Name == actual.Name && expected.Static == actual.Static && expected.Generic == actual.Generic &&
        Normalize(expected.Return) == Normalize(actual.Return) &&
        expected.Parameters.Select(Normalize).SequenceEqual(actual.Parameters.Select(Normalize));

    /// <summary>
    /// Throws both when nothing matches and when more than one candidate matches, so a result is
    /// never picked at random.
    /// </summary>
    public static MethodIdentity Unique(MethodIdentity expected, IEnumerable<MethodIdentity> candidates) {
        var exact = candidates.Where(x => Matches(expected, x)).ToArray();
        if (exact.Length != 1) throw new InvalidDataException((exact.Length == 0 ? "Missing" : "Ambiguous") + " exact method signature: " + expected.Key);
        return exact[0];
    }
}
