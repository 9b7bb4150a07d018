using System.Net.Http.Json;
using Core.Storage.Config;
using Core.Storage.Database;

namespace Core.Storage.Cloud;

/// <summary>The user's folders in the Core cloud.</summary>
public static class CloudStorageService
{
    public const string UserRootPath = "/";

    /// <summary>The user's root folder, or null when the API does not know it.</summary>
    public static CloudFolder? ContainersForUser() => CoreStorage.Core.Get<CloudFolder>("containers/root");

    public static CloudFolder? ContainersForUser(string? id) =>
        string.IsNullOrWhiteSpace(id) ? null : CoreStorage.Core.Get<CloudFolder>($"containers/{Uri.EscapeDataString(id)}");

    public static long TotalStoredBytes() => CoreStorage.Core.Get<MeInfo>("me")!.UsedBytes;

    /// <summary>
    /// Ties each sync folder to the cloud folder of its name under the root, making it where missing,
    /// and records the folder claim. Does nothing while signed out.
    /// </summary>
    public static async Task EnsureCoreFoldersAsync()
    {
        CoreStorage.Core.Initialize();
        if (!CoreStorage.Core.HasToken)
        {
            return;
        }

        var root = await CoreStorage.Core.GetAsync<CloudFolder>("containers/root");
        foreach (var localPath in CoreConfig.Load().SyncFolders)
        {
            var name = Path.GetFileName(localPath.TrimEnd('/', '\\'));
            using var response = await CoreStorage.Core.SendAsync(HttpMethod.Post, "containers", new { parentId = root.ID, name });
            response.EnsureSuccessStatusCode();
            var folder = (await response.Content.ReadFromJsonAsync<CloudFolder>(CoreStorage.JsonOptions))!;
            CoreDatabase.SaveClaim(new Claim(localPath, ClaimKind.Folder, null, folder.ID, folder.AbsolutePath,
                folder.Name, 0, null, DateTimeOffset.UtcNow));
        }
    }
}
