/*
 * Plain data shapes for the API's folder and object JSON. Every property is init-only with a
 * non-null default, so a field absent from the response keeps "", "/", an empty list or zero. A
 * folder holds only its direct subfolders and objects, and both Enumerate methods hand back those
 * same lists.
 */
namespace Core.Storage.Cloud;

/// <summary>A folder of the Core cloud as the API returns it, with its direct children.</summary>
public sealed class CloudFolder
{
    public string ID { get; init; } = "";
    public string Name { get; init; } = "";
    public string? ParentID { get; init; }
    public string AbsolutePath { get; init; } = "/";
    public DateTimeOffset Modified { get; init; }
    public List<CloudFolder> Containers { get; init; } = [];
    public List<CloudObject> Objects { get; init; } = [];

    public IEnumerable<CloudFolder> EnumerateContainers() => Containers;

    public IEnumerable<CloudObject> EnumerateObjects() => Objects;
}

public sealed class CloudObject
{
    public string ID { get; init; } = "";
    public string Name { get; init; } = "";
    public long Size { get; init; }
    public DateTimeOffset Uploaded { get; init; }
    public string Checksum { get; init; } = "";
    public bool Hidden { get; init; }
}
