/*
 * Defines the app's theme choices and a three-level connection status.
 */
namespace RdpMAN.Models;

public enum AppTheme
{
    Dark,
    Light,
    System,
}

public enum ConnectionState
{
    Offline,
    Warning,
    Connected,
}
