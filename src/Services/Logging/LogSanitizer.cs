using System.Text.RegularExpressions;

namespace RdpMAN.Services.Logging;

public static class LogSanitizer
{
    private const string Mask = "***";

    private static readonly Regex Pragma = new(
        @"PRAGMA\s+(?:re)?key\s*=\s*(?:'[^']*'|""[^""]*""|\S+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The name and its separator are kept and only the value is masked: "pwd: abc" becomes
    /// "pwd:***".
    /// </summary>
    private static readonly Regex Secret = new(
        @"(?<name>password|passwd|pwd|parola|şifre|sifre|secret|credential_key|cleartextpassword|db\.key)\s*(?<sep>[=:])\s*(?:'[^']*'|""[^""]*""|\S+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Hex runs of 32 or more characters are masked, which includes the 64-character database key
    /// and GUIDs in "N" form.
    /// </summary>
    private static readonly Regex LongHex = new(
        @"\b[0-9A-Fa-f]{32,}\b", RegexOptions.Compiled);

    public static string Clean(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            // Null becomes an empty string and an empty string is returned as it is.
            return text ?? "";
        }
        var result = Pragma.Replace(text, "PRAGMA key=***");
        result = Secret.Replace(result, match => match.Groups["name"].Value + match.Groups["sep"].Value + Mask);
        return LongHex.Replace(result, Mask);
    }
}
