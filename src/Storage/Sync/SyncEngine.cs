/*
 * Mirrors the cloud into the local sync folders, download only. InitAsync and PullAsync first make
 * sure each configured sync folder has a folder claim, then fetch the server's snapshot of all
 * objects. TiedObjects maps each object under a tied cloud folder to a local path. InitAsync
 * downloads what is missing or differs by SHA-256 and claims every mapped object. PullAsync
 * compares objects with the stored file claims by ID and checksum, downloads new or changed ones
 * and deletes files whose objects left the snapshot. LibraryAsync only reads claims back, page by
 * page.
 */
using System.Security.Cryptography;
using Core.Storage.Cloud;
using Core.Storage.Config;
using Core.Storage.Database;

namespace Core.Storage.Sync;

/// <summary>
/// Imported counts every mapped object that was claimed, whether or not it was downloaded;
/// UsedBytes is taken from the snapshot.
/// </summary>
public sealed record InitSummary(int Imported, long UsedBytes);

/// <summary>
/// Affected is Downloaded plus Deleted. Actions are the latest journal rows, which include earlier
/// activity as well as this pull.
/// </summary>
public sealed record PullReport(int Affected, int Downloaded, int Deleted, List<JournalEntry> Actions);

public sealed record LibraryEntry(string Kind, string Name, string ExternalPath, long Size, DateTimeOffset CreatedAt);

/// <summary>
/// Total counts all claims; Entries holds the page's files and Folders its folders.
/// </summary>
public sealed record LibraryPage(long Total, List<LibraryEntry> Entries, List<LibraryEntry> Folders);

/// <summary>
/// Pulls the Core cloud into the sync folders, download only. Each sync folder is tied to the cloud
/// folder of its name; its files are that folder's objects at the same relative paths.
/// </summary>
public sealed class SyncEngine
{
    /// <summary>
    /// State key under which each init or pull stores the snapshot fingerprint.
    /// </summary>
    private const string FingerprintKey = "known_fingerprint";
    /// <summary>
    /// How many of the latest journal rows a PullReport carries.
    /// </summary>
    private const int ActionCount = 50;

    public async Task<InitSummary> InitAsync()
    {
        await CloudStorageService.EnsureCoreFoldersAsync();
        var snapshot = await CoreStorage.Core.GetAsync<Snapshot>("sync/snapshot");
        var imported = 0;
        foreach (var (item, localPath) in TiedObjects(snapshot))
        {
            // An existing file whose hash matches the object's checksum is kept and only claimed,
            // so running init again downloads only what is still missing or different.
            if (!File.Exists(localPath) || Checksum(localPath) != item.Checksum)
            {
                await DownloadAsync(item, localPath);
            }

            CoreDatabase.SaveClaim(FileClaim(item, localPath));
            imported++;
        }

        CoreDatabase.WriteState(FingerprintKey, snapshot.Fingerprint);
        CoreDatabase.Journal(new JournalEntry("init", "", imported, 0, 0, 0));
        return new InitSummary(imported, snapshot.UsedBytes);
    }

    public async Task<PullReport> PullAsync()
    {
        // A sync folder added since the last check is tied here, so its files come as added.
        await CloudStorageService.EnsureCoreFoldersAsync();
        var snapshot = await CoreStorage.Core.GetAsync<Snapshot>("sync/snapshot");
        // Keyed by object ID; a file claim without one is keyed by the empty string, and two
        // claims with the same ID make ToDictionary throw.
        var claims = CoreDatabase.Claims(ClaimKind.File).ToDictionary(claim => claim.ObjectID ?? "");
        int added = 0, updated = 0, unchanged = 0, deleted = 0;
        foreach (var (item, localPath) in TiedObjects(snapshot))
        {
            // A matching checksum counts as unchanged, with no download and no check of the local
            // file. When the ID is new, TryGetValue leaves claim null.
            if (claims.TryGetValue(item.ID, out var claim) && claim.Checksum == item.Checksum)
            {
                unchanged++;
                continue;
            }

            // An object with no claim counts as added; one whose checksum differs from its claim
            // counts as updated. Both are downloaded over any local file and claimed again.
            if (claim is null) { added++; } else { updated++; }
            await DownloadAsync(item, localPath);
            CoreDatabase.SaveClaim(FileClaim(item, localPath));
            CoreDatabase.Journal(new JournalEntry("pull_download", localPath, 0, 0, 0, 0));
        }

        // A stored file claim is removed, together with its local file, only when its object ID is
        // absent from the whole snapshot. Objects outside tied folders still count as remaining
        // here.
        var remaining = snapshot.Objects.Select(item => item.ID).ToHashSet();
        foreach (var claim in claims.Values.Where(claim => !remaining.Contains(claim.ObjectID ?? "")))
        {
            // File.Delete does nothing when the file is already gone.
            File.Delete(claim.ExternalPath);
            CoreDatabase.DeleteClaim(claim.ExternalPath);
            CoreDatabase.Journal(new JournalEntry("pull_delete", claim.ExternalPath, 0, 0, 0, 0));
            deleted++;
        }

        CoreDatabase.WriteState(FingerprintKey, snapshot.Fingerprint);
        CoreDatabase.Journal(new JournalEntry("pull", "", added, updated, deleted, unchanged));
        // Example: 2 added, 1 updated and 3 deleted give Affected 6, Downloaded 3 and Deleted 3.
        return new PullReport(added + updated + deleted, added + updated, deleted, CoreDatabase.LatestJournal(ActionCount));
    }

    /// <summary>
    /// Page is zero-based: pageSize 20 with page 2 reads claims 41 to 60. Files come before folders
    /// because kind sorts by name. The two split lists together never exceed pageSize.
    /// </summary>
    public Task<LibraryPage> LibraryAsync(long pageSize, long page)
    {
        var (claims, total) = CoreDatabase.ClaimsPage(pageSize, page);
        var entries = claims.Select(claim => new LibraryEntry(claim.Kind == ClaimKind.Folder ? "folder" : "file",
            claim.Name, claim.ExternalPath, claim.Size, claim.SyncedAt)).ToList();
        return Task.FromResult(new LibraryPage(total,
            entries.Where(entry => entry.Kind == "file").ToList(), entries.Where(entry => entry.Kind == "folder").ToList()));
    }

    /// <summary>The snapshot's objects that lie in a tied sync folder, with their local paths.</summary>
    private static IEnumerable<(SnapshotObject Item, string LocalPath)> TiedObjects(Snapshot snapshot)
    {
        // Runs lazily on the first enumeration. Only folder claims whose path matches a configured
        // sync folder take part, compared without a trailing separator and ignoring case, so
        // claims of folders dropped from the config are skipped.
        var syncFolders = CoreConfig.Load().SyncFolders;
        var tied = CoreDatabase.Claims(ClaimKind.Folder)
            .Where(folder => syncFolders.Any(path => string.Equals(path.TrimEnd('/', '\\'), folder.ExternalPath, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        foreach (var item in snapshot.Objects)
        {
            // The first tied folder whose cloud path plus "/" prefixes the object path wins,
            // compared ordinally. A folder whose cloud path is the root "/" trims to "" and so
            // matches every object.
            var folder = tied.FirstOrDefault(folder => item.Path.StartsWith(folder.CloudPath.TrimEnd('/') + "/", StringComparison.Ordinal));
            if (folder is not null)
            {
                // Example: cloud path "/Photos" and object "/Photos/trip/a.jpg" give "trip/a.jpg",
                // which becomes "<local folder>\trip\a.jpg" on Windows.
                var relative = item.Path[(folder.CloudPath.TrimEnd('/').Length + 1)..];
                yield return (item, Path.Combine(folder.ExternalPath, relative.Replace('/', Path.DirectorySeparatorChar)));
            }
        }
    }

    /// <summary>
    /// The claim's name is the local file name and its sync time is now; its cloud path, size and
    /// checksum come from the snapshot.
    /// </summary>
    private static Claim FileClaim(SnapshotObject item, string localPath) =>
        new(localPath, ClaimKind.File, item.ID, item.ContainerID, item.Path, Path.GetFileName(localPath), item.Size,
            item.Checksum, DateTimeOffset.UtcNow);

    /// <summary>
    /// Streams into a sibling ".core-download" file and only then moves it over the target, so a
    /// failed transfer leaves any earlier file in place. Missing parent folders for nested paths
    /// are created first.
    /// </summary>
    private static async Task DownloadAsync(SnapshotObject item, string localPath)
    {
        using var response = await CoreStorage.Core.SendAsync(HttpMethod.Get, $"objects/{Uri.EscapeDataString(item.ID)}/content");
        response.EnsureSuccessStatusCode();
        Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
        var partial = localPath + ".core-download";
        await using (var file = File.Create(partial))
        {
            await response.Content.CopyToAsync(file);
        }

        File.Move(partial, localPath, overwrite: true);
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the whole file. InitAsync compares it as is with the snapshot
    /// checksum.
    /// </summary>
    private static string Checksum(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private sealed record Snapshot(string Fingerprint, long UsedBytes, List<SnapshotObject> Objects);

    /// <summary>
    /// Path is the object's full cloud path, which TiedObjects matches against the folder cloud
    /// paths.
    /// </summary>
    private sealed record SnapshotObject(string ID, string ContainerID, string Path, long Size, string Checksum);
}
