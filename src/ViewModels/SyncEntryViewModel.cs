namespace Core.Desktop.ViewModels;

/// <summary>A synced file or folder of the library.</summary>
public sealed record SyncEntryViewModel(
    string ExternalPath, string Name, string SizeText, DateTimeOffset CreatedAt, bool IsFolder)
{
    public string KindText => IsFolder ? "Dossier" : $"Fichier · {SizeText}";

    public string SyncedAtText => $"Synchronisé le {CreatedAt.ToLocalTime():dd/MM/yyyy HH:mm}";
}
