/*
 * View model mirroring a ConnectionNode with mostly read-only values; it fills defaults for unset
 * values, and only expansion, selection and state raise change notifications. From builds the
 * whole subtree recursively and gives each child its parent folder's name. Connections get no
 * children even if the model has some.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RdpMAN.Models;

namespace RdpMAN.ViewModels;

public partial class TreeNodeVM : ObservableObject
{
    [ObservableProperty] private ConnectionState state;
    [ObservableProperty] private bool isExpanded;
    [ObservableProperty] private bool isSelected;

    public ObservableCollection<TreeNodeVM> Children { get; } = new();

    public string Id { get; }
    public string Name { get; }
    public bool IsFolder { get; }
    public string Host { get; }
    public string FolderName { get; }
    public int Port { get; }
    public string Protocol { get; }
    public int? SshVersion { get; }
    public string? DefaultUserId { get; }
    public string? VncPasswordId { get; }
    public string? FolderColor { get; }
    public bool HasFolderColor => FolderBrush != null;
    public System.Windows.Media.Brush? FolderBrush { get; }
    public int DesktopWidth { get; }
    public int DesktopHeight { get; }
    public int ColorDepth { get; }
    public int ConnectCount { get; set; }
    public bool OrderLocked { get; set; }

    public TreeNodeVM(ConnectionNode node, string folderName)
    {
        Id = node.Id;
        Name = node.Name;
        IsFolder = node.IsFolder;
        Host = node.Host;
        FolderName = folderName;
        // Port falls back using the raw protocol value, while Protocol stores the normalized form.
        Port = node.Port > 0 ? node.Port : ConnectionProtocol.DefaultPort(node.Protocol);
        Protocol = ConnectionProtocol.Normalize(node.Protocol);
        SshVersion = node.SshVersion;
        DefaultUserId = node.DefaultUserId;
        // An empty password id becomes null, so callers only need to test for null.
        VncPasswordId = string.IsNullOrEmpty(node.VncPasswordId) ? null : node.VncPasswordId;
        // Only folders keep a color; connections get null. HasFolderColor depends on whether a
        // brush resulted.
        FolderColor = node.IsFolder ? FolderColors.Normalize(node.FolderColor) : null;
        FolderBrush = FolderColors.Brush(FolderColor);
        // Non-positive sizes and depth fall back to 1920 by 1080 at 16 bits; for example, a width
        // of 0 becomes 1920.
        DesktopWidth = node.DesktopWidth > 0 ? node.DesktopWidth : 1920;
        DesktopHeight = node.DesktopHeight > 0 ? node.DesktopHeight : 1080;
        ColorDepth = node.ColorDepth > 0 ? node.ColorDepth : 16;
        ConnectCount = node.ConnectCount;
        OrderLocked = node.OrderLocked;
        IsExpanded = node.IsExpanded;
        State = node.State;
    }

    public static TreeNodeVM From(ConnectionNode node, string folderName = "")
    {
        var vm = new TreeNodeVM(node, folderName);
        if (!node.IsFolder) return vm;
        foreach (var child in node.Children)
            vm.Children.Add(From(child, node.Name));
        return vm;
    }
}
