/*
 * Covers the sync-folder list of the main view model. Removing a folder must update both the list
 * and the saved config. Opening a folder tied to the cloud shows its cloud folder, and opening a
 * missing one falls back to its nearest existing parent.
 */
using Avalonia.Headless.XUnit;
using Core.Storage.Config;

namespace Core.Desktop.Tests;

public class SyncFolderTests : IClassFixture<StubApi>
{
    private readonly StubApi _api;

    public SyncFolderTests(StubApi api) => _api = api;

    [AvaloniaFact]
    public async Task Removing_a_folder_drops_it_from_the_list_and_the_config()
    {
        // Neither path is created, which is why the remaining folder reports "Introuvable".
        TestEnv.NewHome(_api.Url, "/tmp/core-a", "/tmp/core-b");
        var viewModel = await TestEnv.StartedViewModel();

        viewModel.RemoveSyncFolderCommand.Execute(viewModel.SyncFolders.First(folder => folder.Path == "/tmp/core-a"));

        Assert.Equal(["/tmp/core-b"], viewModel.SyncFolders.Select(folder => folder.Path));
        Assert.Equal(["/tmp/core-b"], CoreConfig.Load().SyncFolders);
        Assert.Equal("Introuvable", viewModel.SyncFolders[0].StatusText);
    }

    [AvaloniaFact]
    public async Task Opening_a_tied_folder_shows_its_cloud_folder()
    {
        // The folder exists, so after sign-in it is tied to a cloud folder named after its last
        // segment.
        var local = Directory.CreateTempSubdirectory("core-tied").FullName;
        TestEnv.NewHome(_api.Url, local);
        var viewModel = await TestEnv.SignedIn();

        await viewModel.OpenSyncFolderCommand.ExecuteAsync(viewModel.SyncFolders.Single());

        Assert.Equal("/" + Path.GetFileName(local), viewModel.CloudPathLabel);
        Assert.StartsWith("Dossier affiché dans le cloud", viewModel.Headline);
    }

    [AvaloniaFact]
    public async Task Opening_a_missing_untied_folder_opens_its_nearest_parent()
    {
        var parent = Directory.CreateTempSubdirectory("core-parent").FullName;
        var missing = Path.Combine(parent, "gone", "deeper");
        TestEnv.NewHome(_api.Url, missing);
        var path = Environment.GetEnvironmentVariable("PATH");
        // The repo's stubs directory is put first on PATH so the program launched to show a folder
        // is found there; PATH is set back after the command.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(TestEnv.RepoRoot, "stubs") + Path.PathSeparator + path);
        var viewModel = await TestEnv.StartedViewModel();

        await viewModel.OpenSyncFolderCommand.ExecuteAsync(viewModel.SyncFolders.Single());

        Environment.SetEnvironmentVariable("PATH", path);
        // The expected headline names the configured missing path as written.
        Assert.Equal($"Dossier introuvable localement. Dossier parent ouvert : {missing}", viewModel.Headline);
    }
}
