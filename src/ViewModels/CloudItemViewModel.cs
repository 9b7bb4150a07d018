namespace Core.Desktop.ViewModels;

/// <summary>A row of the cloud browser; Kind is "Folder" or "File".</summary>
public sealed record CloudItemViewModel(
    string Id, string Name, string Kind, string SizeLabel, string ModifiedLabel, string DetailText)
{
    public string TypeLabel => Kind == "Folder" ? "Dossier" : "Fichier";

    /// <summary>Only folders open, so file rows show an empty button.</summary>
    public string ActionLabel => Kind == "Folder" ? "Ouvrir" : "";
}
