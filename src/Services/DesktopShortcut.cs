using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace RdpMAN.Services;

public static class DesktopShortcut
{
    private const string FileName = "RdpMAN.lnk";

    /// <summary>
    /// The installer puts the shortcut on the common desktop; an account that sees neither that
    /// one nor its own gets one on its desktop through Windows Script Host. Without WSH nothing
    /// is done.
    /// </summary>
    public static void Ensure()
    {
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (File.Exists(Path.Combine(common, FileName)) || File.Exists(Path.Combine(desktop, FileName))) return;
        var target = Environment.ProcessPath;
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null || target is null || desktop.Length == 0) return;

        var log = AppLog.Named(nameof(DesktopShortcut));
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            var link = shell.CreateShortcut(Path.Combine(desktop, FileName));
            link.TargetPath = target;
            link.WorkingDirectory = Path.GetDirectoryName(target);
            link.Save();
            log.LogInformation("Masaustu kisayolu olusturuldu");
        }
        // A shortcut that cannot be written must not stop the program from starting.
        catch (COMException ex)
        {
            log.LogWarning("Masaustu kisayolu olusturulamadi {Message}", ex.Message);
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
    }
}
