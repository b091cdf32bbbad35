/*
 * Loads the plug-in in the test process, where no module named GameAssembly.dll is found. Load
 * must report Incompatible with a failure naming that file instead of throwing. The chart calls
 * afterwards return at once, because no API or scheduler was set.
 */
namespace InFalsusChartAudio.Tests;

public class PluginTests {
    [Fact]
    public void LoadWithoutTheGameKeepsTheGameAudioAndChartCallsDoNothing() {
        using var plugin = new Plugin(CompatibilityMode.AutoCompatible);
        CompatibilityResult result = plugin.Load();
        Assert.Equal("Incompatible", result.Status);
        Assert.Contains("GameAssembly.dll", result.Failure);
        Assert.False(result.CanEnable);
        plugin.StartChart(nint.Zero, 0, nint.Zero, new nint[2], new nint[2]);
        plugin.Update(0, 0, 1);
    }
}
