using System.Runtime.CompilerServices;

// The HUD runs once per session (its mutex): tests that start it must not run side by side, and a blocked test
// thread must not starve another test's continuations, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hud.Tests;

static class TestUmgebung
{
    /// <summary>Each test run gets its own data folder (AppData, user folder), so no run sees another's files.</summary>
    public static readonly string Ordner = Path.Combine(Path.GetTempPath(), "hud-tests-" + Environment.ProcessId);

    /// <summary>
    /// The module initializer runs before any test, so every HUD and setup the tests start inherits
    /// these variables.
    /// </summary>
    [ModuleInitializer]
    internal static void Setzen()
    {
        // The config folder is created before XDG_CONFIG_HOME points to it.
        Directory.CreateDirectory(Path.Combine(Ordner, "config"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Ordner, "config"));
        Environment.SetEnvironmentVariable("HOME", Ordner);
    }
}
