namespace Core.Desktop.ViewModels;

/// <summary>A row of the activity list, shown by MainWindow.EntryTemplate.</summary>
public sealed record ActivityEntryViewModel(string? Path, string Title, string Message, string Detail, string Time);
