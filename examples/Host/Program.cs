// The loader's part: create the plug-in with the mode named by the first argument, and load it.
using InFalsusChartAudio;

CompatibilityMode mode = args.Length > 0 ? Enum.Parse<CompatibilityMode>(args[0]) : CompatibilityMode.VerifiedOnly;
using var plugin = new Plugin(mode);
CompatibilityResult result = plugin.Load();
Console.WriteLine("Status: " + result.Status);
Console.WriteLine("Failure: " + result.Failure);
