/*
 * Maps lanes, note types and keyboard key spans to audio routes and to keyboard-feedback
 * ownership.
 */
namespace InFalsusChartAudio;

public static class NoteAudioPolicy {
    public static bool IsSide(int lane) => lane is 2 or 3;

    /// <summary>
    /// True only for lanes 1 to 3 together with type 1 or 2.
    /// </summary>
    public static bool OwnsKeyboardFeedback(int type, int lane) =>
        lane is >= 1 and <= 3 && type is 1 or 2;

    /// <summary>
    /// Only keys 0 to 5 with firstKey no greater than lastKey are valid; the route depends only on
    /// firstKey, so a 2..4 span gives KeyboardHoldHit and a 5..5 span gives SideKeyHit.
    /// </summary>
    public static AudioRoute FeedbackRoute(int firstKey, int lastKey) {
        if (firstKey < 0 || lastKey < firstKey || lastKey >= 6) throw new InvalidOperationException("Invalid keyboard key range");
        return firstKey == 0 || firstKey == 5 ? AudioRoute.SideKeyHit : AudioRoute.KeyboardHoldHit;
    }
}
