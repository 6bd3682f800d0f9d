using System.Runtime.CompilerServices;

namespace Hud.Tests;

static class TestUmgebung
{
    /// <summary>Each test run gets its own data folder (AppData, user folder), so no run sees another's files.</summary>
    public static readonly string Ordner = Path.Combine(Path.GetTempPath(), "hud-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Setzen()
    {
        Directory.CreateDirectory(Path.Combine(Ordner, "config"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Ordner, "config"));
        Environment.SetEnvironmentVariable("HOME", Ordner);
    }
}
