/*
 * Settings model that holds only the chosen application theme.
 */
namespace RdpMAN.Models;

public sealed class AppSettings
{
    public AppTheme Theme { get; set; }
}
