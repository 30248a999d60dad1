/*
 * Shows the Windows credential dialog, then unpacks the returned buffer into user name, domain and
 * password. A cancel, any non-zero status, a failed unpack or an empty user name gives null. The
 * result carries an empty UserId.
 */
using System.Runtime.InteropServices;
using System.Text;
using RdpMAN.Models;

namespace RdpMAN.Services;

// Oturum için Windows'un kendi kimlik doğrulama diyaloğu gösterilir; girilen kullanıcı
// adı, alan adı ve şifre oturum kimliği olarak döner.
public static class WindowsLogonPrompt
{
    /// <summary>
    /// CREDUIWIN_GENERIC asks for a plain user name and password, which is why the buffer can be
    /// unpacked with flag 0.
    /// </summary>
    private const uint CredUiGeneric = 0x0000_0001;

    public static SessionCredential? Ask(IntPtr owner, string server)
    {
        var info = new CredUiInfo
        {
            Size = Marshal.SizeOf<CredUiInfo>(),
            Parent = owner,
            Message = server + " için oturum açın",
            Caption = "Windows Güvenliği",
        };
        uint authPackage = 0;
        var save = false;
        // An authError of 0 and no input buffer open the dialog with empty fields.
        var status = CredUIPromptForWindowsCredentials(
            ref info, 0, ref authPackage, IntPtr.Zero, 0, out var outBuffer, out var outSize, ref save, CredUiGeneric);
        // The buffer is freed in finally only once it is received; an early return here has
        // nothing to free.
        if (status != 0 || outBuffer == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            // The capacities are passed as the maximum lengths. The unpack call fails instead of
            // truncating when a value does not fit, and the method then returns null.
            var user = new StringBuilder(513);
            var domain = new StringBuilder(256);
            var password = new StringBuilder(256);
            var maxUser = user.Capacity;
            var maxDomain = domain.Capacity;
            var maxPassword = password.Capacity;
            if (!CredUnPackAuthenticationBuffer(0, outBuffer, outSize, user, ref maxUser, domain, ref maxDomain, password, ref maxPassword))
            {
                return null;
            }
            var name = user.ToString();
            var dom = domain.ToString();
            var secret = password.ToString();
            // Şifre tamponu geçici bellekte kalmasın diye üzerine yazılır.
            password.Clear();
            for (var i = 0; i < password.Capacity; i++)
            {
                password.Append('\0');
            }
            // Kullanıcı adında DOMAIN\ varsa ayrılıp alan adına konur.
            var slash = name.IndexOf('\\');
            if (slash > 0)
            {
                if (dom.Length == 0)
                {
                    dom = name[..slash];
                }
                name = name[(slash + 1)..];
            }
            if (name.Length == 0)
            {
                return null;
            }
            return new SessionCredential { UserId = "", Username = name, Domain = dom, Password = secret };
        }
        finally
        {
            CoTaskMemFree(outBuffer);
        }
    }

    [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int CredUIPromptForWindowsCredentials(
        ref CredUiInfo info,
        int authError,
        ref uint authPackage,
        nint inBuffer,
        uint inBufferSize,
        out IntPtr outBuffer,
        out uint outBufferSize,
        ref bool save,
        uint flags);

    [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredUnPackAuthenticationBuffer(
        int flags,
        IntPtr authBuffer,
        uint authBufferSize,
        StringBuilder userName, ref int maxUserName,
        StringBuilder domainName, ref int maxDomainName,
        StringBuilder password, ref int maxPassword);

    [DllImport("ole32.dll", PreserveSig = true)]
    private static extern void CoTaskMemFree(nint pointer);

    /// <summary>
    /// Sequential Unicode layout matching the native CREDUI_INFOW structure. Size comes from
    /// Marshal.SizeOf, and Banner stays zero, so no bitmap is shown.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CredUiInfo
    {
        public int Size;
        public IntPtr Parent;
        public string Message;
        public string Caption;
        public IntPtr Banner;
    }
}
