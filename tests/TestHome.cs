using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RdpMAN.Tests;

// Points the program's Documents folder (on Linux: $HOME/Documents, used only when it exists) at a
// folder of the tests' own before AppPaths is first touched.
internal static class TestHome
{
    public static string Root { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Root = Path.Combine(Path.GetTempPath(), "rdpman-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(Path.Combine(Root, "Documents"));
        Environment.SetEnvironmentVariable("HOME", Root);
        foreach (var name in new[] { "XDG_DOCUMENTS_DIR", "XDG_CONFIG_HOME", "XDG_DATA_HOME" })
            Environment.SetEnvironmentVariable(name, null);
    }

    // A fresh catalogue path under the user folder.
    public static string NewDatabasePath() =>
        Path.Combine(RdpMAN.Services.AppPaths.UserRoot, "t" + Guid.NewGuid().ToString("N")[..8], "rdpman.db");
}
