/*
 * Checks the cloud browser of the main view model against a stub API process whose file store is
 * shared by every test in the class through the fixture. xUnit builds a new class instance for
 * each test, so the constructor seeds the store and makes a fresh config home before every test.
 * Each test signs in and refreshes before it drives the open and up commands. It then reads back
 * the listed items, the path label and the status text.
 */
using Avalonia.Headless.XUnit;

namespace Core.Desktop.Tests;

public class CloudTests : IClassFixture<StubApi>
{
    private readonly StubApi _api;

    public CloudTests(StubApi api)
    {
        _api = api;
        // Files persist in the shared store between tests, and writing the same path again only
        // overwrites it, so reseeding in each constructor is harmless.
        api.Put("Zeta/b.txt", "b");
        api.Put("Alpha/Photos/p.jpg", "photo");
        api.Put("a.txt", "a");
        api.Put(".secret", "hidden");
        // A new home per test gives each view model a fresh config and database pointing at this
        // fixture's URL.
        TestEnv.NewHome(api.Url);
    }

    [AvaloniaFact]
    public async Task Refresh_lists_folders_before_files_without_hidden_ones()
    {
        var viewModel = await TestEnv.SignedIn();
        await viewModel.RefreshCloudCommand.ExecuteAsync(null);

        // The order checked is folders first, each group sorted by name; ".secret" was put in the
        // store but must not appear.
        Assert.Equal(["Alpha", "Zeta", "a.txt"], viewModel.CloudBrowserItems.Select(item => item.Name));
        Assert.Equal(["Folder", "Folder", "File"], viewModel.CloudBrowserItems.Select(item => item.Kind));
        Assert.Equal("/", viewModel.CloudPathLabel);
        Assert.False(viewModel.CanGoUp);
    }

    [AvaloniaFact]
    public async Task Open_a_folder_then_go_back_up()
    {
        var viewModel = await TestEnv.SignedIn();
        await viewModel.RefreshCloudCommand.ExecuteAsync(null);

        await viewModel.OpenCloudItemCommand.ExecuteAsync(viewModel.CloudBrowserItems.Single(item => item.Name == "Alpha"));
        Assert.Equal("/Alpha", viewModel.CloudPathLabel);
        Assert.Equal(["Photos"], viewModel.CloudBrowserItems.Select(item => item.Name));
        Assert.True(viewModel.CloudUpCommand.CanExecute(null));

        await viewModel.CloudUpCommand.ExecuteAsync(null);
        Assert.Equal("/", viewModel.CloudPathLabel);
        // Three is the root listing seeded by the constructor: Alpha, Zeta and a.txt, with
        // ".secret" left out.
        Assert.Equal(3, viewModel.CloudBrowserItems.Count);
    }

    [AvaloniaFact]
    public async Task Opening_a_folder_that_is_gone_says_so()
    {
        _api.Put("Gone/x.txt", "x");
        var viewModel = await TestEnv.SignedIn();
        await viewModel.RefreshCloudCommand.ExecuteAsync(null);
        // The folder is removed after the listing was taken, so the item still shows but opening
        // it must fail and leave the browser at the root.
        Directory.Delete(Path.Combine(_api.Store, "Gone"), recursive: true);

        await viewModel.OpenCloudItemCommand.ExecuteAsync(viewModel.CloudBrowserItems.Single(item => item.Name == "Gone"));

        Assert.Equal("Impossible d'ouvrir Gone.", viewModel.CloudStatus);
        Assert.Equal("/", viewModel.CloudPathLabel);
    }
}
