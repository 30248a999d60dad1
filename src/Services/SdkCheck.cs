using System.IO;
using System.Runtime.InteropServices;

namespace RdpMAN.Services;

// Programı çalıştıran .NET kurulumunda 10.x masaüstü çalışma zamanı ya da 10.x SDK var mı.
public static class SdkCheck
{
    public static bool HasDotNet10Sdk()
    {
        // The runtime directory is <root>/shared/Microsoft.NETCore.App/<version>/.
        var runtime = new DirectoryInfo(RuntimeEnvironment.GetRuntimeDirectory().TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var root = runtime.Parent?.Parent?.Parent?.FullName;
        return root is not null
            && (HasVersion10(Path.Combine(root, "shared", "Microsoft.WindowsDesktop.App"))
                || HasVersion10(Path.Combine(root, "sdk")));
    }

    private static bool HasVersion10(string folder) =>
        Directory.Exists(folder) && Directory.EnumerateDirectories(folder, "10.*").Any();
}
