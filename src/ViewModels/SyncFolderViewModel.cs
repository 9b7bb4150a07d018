namespace Core.Desktop.ViewModels;

/// <summary>A configured sync folder; StatusText is "OK" or "Introuvable".</summary>
public sealed record SyncFolderViewModel(string Path, string StatusText);
