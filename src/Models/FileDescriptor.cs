namespace Core.Desktop.Models;

/// <summary>A file to save, by its path.</summary>
public sealed record FileDescriptor(string Path);
