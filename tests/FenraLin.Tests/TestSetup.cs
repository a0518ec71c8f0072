using System.Runtime.CompilerServices;

// The stand-in grid is one world per process and the data folder is process-wide: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FenraLin.Tests;

/// <summary>Points the data folder at a throwaway directory before any test runs.</summary>
internal static class TestSetup
{
    public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "fenralin-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataDir);
        Environment.SetEnvironmentVariable("FENRALIN_DATA", DataDir);
    }

    /// <summary>Waits until <paramref name="done"/> holds, or fails after a few seconds.</summary>
    public static async Task Until(Func<bool> done, string what, int seconds = 10)
    {
        for (var t = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(50))
            if (DateTime.UtcNow > t) throw new TimeoutException("Timed out waiting for " + what);
    }
}
