/*
 * View model for one open session tab, holding a snapshot of a tree node's connection settings
 * taken at creation. The counters ConnectGeneration and LogRequest only go up and raise change
 * notifications, so observers can react to every reconnect or log request even when no other value
 * changes. Close passes the tab to the callback supplied by its owner.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RdpMAN.Models;

namespace RdpMAN.ViewModels;

public partial class SessionTabVM : ObservableObject
{
    private readonly Action<SessionTabVM> _close;

    [ObservableProperty] private ConnectionState state;
    [ObservableProperty] private string status = "";
    [ObservableProperty] private bool isLogging;
    [ObservableProperty] private bool isActive;

    private SessionTabVM(TreeNodeVM node, Action<SessionTabVM> close, SessionCredential? credential, string? displayName)
    {
        _close = close;
        NodeId = node.Id;
        // A blank or whitespace-only display name falls back to the node's name.
        Name = string.IsNullOrWhiteSpace(displayName) ? node.Name : displayName;
        Host = node.Host ?? "";
        Protocol = ConnectionProtocol.Normalize(node.Protocol);
        Port = node.Port > 0 ? node.Port : ConnectionProtocol.DefaultPort(Protocol);
        DesktopWidth = node.DesktopWidth;
        DesktopHeight = node.DesktopHeight;
        ColorDepth = node.ColorDepth;
        State = node.State;
        // Runs Use once here, so ConnectGeneration starts at 1 rather than 0.
        Use(credential);
    }

    public string NodeId { get; }
    public string Name { get; }
    public string Host { get; }
    public string Protocol { get; }
    public int Port { get; }
    public int DesktopWidth { get; }
    public int DesktopHeight { get; }
    public int ColorDepth { get; }
    public int ConnectGeneration { get; private set; }
    public string? AccountLabel { get; private set; }
    public Action<int>? VersionSeen { get; set; }
    public SessionCredential? Credential { get; private set; }
    public string? VncPasswordId { get; set; }
    public string? LogPath { get; private set; }
    public int LogRequest { get; private set; }

    public bool PromptPassword { get; set; }

    public static SessionTabVM From(TreeNodeVM node, Action<SessionTabVM> close, SessionCredential? credential = null, string? displayName = null) =>
        new(node, close, credential, displayName);

    public void Use(SessionCredential? credential)
    {
        Credential = credential;
        AccountLabel = credential?.Label;
        // A credential change also bumps the generation, so anything watching ConnectGeneration
        // treats it as a new connection attempt.
        ConnectGeneration++;
        OnPropertyChanged(nameof(AccountLabel));
        OnPropertyChanged(nameof(ConnectGeneration));
    }

    public void Reconnect(bool promptPassword = false)
    {
        // The prompt flag is set before the generation changes, so handlers of that change already
        // see it.
        PromptPassword = promptPassword;
        ConnectGeneration++;
        OnPropertyChanged(nameof(ConnectGeneration));
    }

    public void RequestLog(string path)
    {
        LogPath = path;
        // IsLogging is cleared before LogRequest changes, so a handler starts from a not-logging
        // state.
        IsLogging = false;
        LogRequest++;
        OnPropertyChanged(nameof(LogRequest));
    }

    [RelayCommand]
    private void Close() => _close(this);
}
