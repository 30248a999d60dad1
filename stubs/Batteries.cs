// Stand-in for SQLitePCL.Batteries_V2, whose bundle package is not served: it loads the native
// SQLCipher library e_sqlcipher (e_sqlcipher.dll beside the program on Windows, libe_sqlcipher.so
// built by stubs/sqlcipher/build.sh on Linux) through SQLitePCLRaw.provider.dynamic_cdecl.
using System.Runtime.InteropServices;

namespace SQLitePCL;

public static class Batteries_V2
{
    private static readonly object Gate = new();
    private static bool _done;

    public static void Init()
    {
        lock (Gate)
        {
            if (_done) return;
            var handle = System.Runtime.InteropServices.NativeLibrary.Load(
                "e_sqlcipher", typeof(Batteries_V2).Assembly, DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.SafeDirectories);
            SQLite3Provider_dynamic_cdecl.Setup("e_sqlcipher", new Exports(handle));
            raw.SetProvider(new SQLite3Provider_dynamic_cdecl());
            _done = true;
        }
    }

    private sealed class Exports(IntPtr handle) : IGetFunctionPointer
    {
        public IntPtr GetFunctionPointer(string name) =>
            System.Runtime.InteropServices.NativeLibrary.TryGetExport(handle, name, out var address) ? address : IntPtr.Zero;
    }
}
