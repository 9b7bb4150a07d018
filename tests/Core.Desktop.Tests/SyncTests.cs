/*
 * Tests syncing from the stub store into a local "Docs" folder. The first run imports the cloud
 * files, and later refreshes apply downloads, rewrites and deletions and record them as
 * activities. The last test checks that the library lists every synced entry. Each test instance
 * empties the shared store and makes a new home whose only sync folder is `_local`, and Dispose
 * deletes that folder's temporary parent.
 */
using Avalonia.Headless.XUnit;

namespace Core.Desktop.Tests;

public class SyncTests : IClassFixture<StubApi>, IDisposable
{
    private readonly StubApi _api;
    /// <summary>
    /// Only the parent directory is created here; Docs itself is left for the sync to create, and
    /// deleting the parent in Dispose takes it along.
    /// </summary>
    private readonly string _local = Path.Combine(Directory.CreateTempSubdirectory("core-local").FullName, "Docs");

    public SyncTests(StubApi api)
    {
        _api = api;
        // The store is shared across the class, so it is wiped to keep earlier tests' files out of
        // the import and change counts.
        Directory.Delete(api.Store, recursive: true);
        Directory.CreateDirectory(api.Store);
        TestEnv.NewHome(api.Url, _local);
    }

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_local)!, recursive: true);

    [AvaloniaFact]
    public async Task Synchroniser_imports_the_cloud_files_into_the_tied_folder()
    {
        _api.Put("Docs/a.txt", "alpha");
        _api.Put("Docs/sub/b.txt", "beta");
        // Other is not the tied cloud folder, so c.txt must not be imported, leaving the count at
        // 2.
        _api.Put("Other/c.txt", "not tied");
        var viewModel = await TestEnv.SignedIn();

        await viewModel.RunCommand.ExecuteAsync(null);

        Assert.Equal("Initialisation terminée. 2 importés", viewModel.Headline);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(_local, "a.txt")));
        Assert.Equal("beta", File.ReadAllText(Path.Combine(_local, "sub", "b.txt")));
        // Sorting the names keeps the comparison independent of directory enumeration order.
        Assert.Equal(["a.txt", "sub"], Directory.EnumerateFileSystemEntries(_local).Select(Path.GetFileName).Order());
    }

    [AvaloniaFact]
    public async Task Actualiser_downloads_rewrites_and_deletes_and_the_activity_names_them()
    {
        _api.Put("Docs/kept.txt", "kept");
        _api.Put("Docs/changed.txt", "v1");
        _api.Put("Docs/removed.txt", "bye");
        var viewModel = await TestEnv.SignedIn();
        // The first refresh performs the initial sync, which downloads v1.
        await viewModel.RefreshCommand.ExecuteAsync(null);
        Assert.True(viewModel.InitialSyncDone);
        Assert.Equal("v1", File.ReadAllText(Path.Combine(_local, "changed.txt")));
        // The activity list pulls again after each check; that pull is left to finish first.
        await TestEnv.Until(() => viewModel.HasActivities);

        _api.Put("Docs/added.txt", "new");
        _api.Put("Docs/changed.txt", "v2");
        // Deleting straight from the store acts as a deletion made in the cloud.
        File.Delete(Path.Combine(_api.Store, "Docs", "removed.txt"));
        await viewModel.RefreshCommand.ExecuteAsync(null);

        // Two downloads are added.txt and changed.txt, one deletion is removed.txt, and kept.txt
        // is untouched.
        Assert.Equal("2 téléchargé(s), 1 supprimé(s).", viewModel.Headline);
        Assert.Equal("new", File.ReadAllText(Path.Combine(_local, "added.txt")));
        Assert.Equal("v2", File.ReadAllText(Path.Combine(_local, "changed.txt")));
        Assert.False(File.Exists(Path.Combine(_local, "removed.txt")));
        // Activities arrive from a background pull, so the test waits for the deletion entry
        // before reading the list.
        await TestEnv.Until(() => viewModel.Activities.Any(entry => entry.Path == Path.Combine(_local, "removed.txt")));
        var titles = viewModel.Activities.Select(entry => (entry.Title, Path.GetFileName(entry.Path))).ToList();
        Assert.Contains(("Fichier téléchargé", "added.txt"), titles);
        Assert.Contains(("Fichier téléchargé", "changed.txt"), titles);
        Assert.Contains(("Fichier supprimé", "removed.txt"), titles);
        Assert.Contains(viewModel.Activities, entry => entry.Message.Contains("1 ajouté(s), 1 mis à jour, 1 supprimé(s), 1 inchangé(s)"));
        Assert.True(viewModel.HasActivities);
    }

    [AvaloniaFact]
    public async Task Library_lists_every_page_of_synced_entries()
    {
        // 130 files, enough for the library to need several pages according to the test name.
        for (var i = 0; i < 130; i++)
        {
            _api.Put($"Docs/f{i:000}.txt", $"{i}");
        }

        var viewModel = await TestEnv.SignedIn();
        await viewModel.RefreshCommand.ExecuteAsync(null);

        await TestEnv.Until(() => viewModel.SyncedBrowserItems.Count > 0);
        // 131 is the 130 files plus one folder entry, which the next line expects to be last.
        Assert.Equal(131, viewModel.SyncedBrowserItems.Count);
        Assert.True(viewModel.SyncedBrowserItems[^1].IsFolder);
        Assert.True(viewModel.HasSyncedBrowserItems);
    }
}
