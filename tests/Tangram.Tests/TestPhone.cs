using StandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tangram.Tests;

/// <summary>
/// Starts the app on the stand-in phone, as the start command does, on a device of its own, and types
/// the given lines to it.
/// </summary>
static class TestPhone
{
    public static readonly string DeviceDir = Path.Combine(Path.GetTempPath(), "tangram-tests-" + Environment.ProcessId);

    static TestPhone()
    {
        Environment.SetEnvironmentVariable("DEVICE_DIR", DeviceDir);
    }

    public static string DataFolder => Path.Combine(DeviceDir, "data", "Tangram");
    public static string CacheFolder => Path.Combine(DeviceDir, "cache", "Tangram");
    public static string Outbox => Path.Combine(DeviceDir, "outbox");

    /// <summary>A device as after a new install: no designs, no settings but its Android id.</summary>
    public static void Reset()
    {
        foreach (var folder in new[] { "data", "cache", "outbox" })
        {
            var path = Path.Combine(DeviceDir, folder);
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        var preferences = Path.Combine(DeviceDir, "settings", "preferences.json");
        if (File.Exists(preferences))
        {
            File.Delete(preferences);
        }
    }

    /// <summary>Starts the app and types the lines; returns what the phone printed.</summary>
    public static string Run(params string[] lines)
    {
        var output = new StringWriter();
        Phone.Start(new StringReader(string.Join("\n", lines)), output).Run();
        return output.ToString();
    }

    /// <summary>The screen printed after the last line.</summary>
    public static string LastScreen(string output) => output.Substring(output.LastIndexOf("== ", StringComparison.Ordinal));
}
