/*
 * Checks that settings written through one view model are read back by another, and that claim
 * lookups by local path ignore a trailing separator and letter case.
 */
using Avalonia.Headless.XUnit;
using Core.Storage.Database;

namespace Core.Desktop.Tests;

public class SettingsTests : IClassFixture<StubApi>
{
    private readonly StubApi _api;

    public SettingsTests(StubApi api) => _api = api;

    [AvaloniaFact]
    public async Task Changed_email_and_tray_preference_come_back_in_a_new_view_model()
    {
        TestEnv.NewHome(_api.Url);
        var viewModel = await TestEnv.StartedViewModel();
        viewModel.UserEmail = "nouvelle@core.test";
        viewModel.MinimizeToTray = true;

        // The second view model shares the same home, so it can only see these values if the first
        // one saved them.
        var next = await TestEnv.StartedViewModel();
        Assert.Equal("nouvelle@core.test", next.UserEmail);
        Assert.True(next.MinimizeToTray);
    }

    [Fact]
    public void Claims_are_found_with_a_trailing_separator_or_in_another_case()
    {
        TestEnv.NewHome(_api.Url);
        // A folder claim for Docs and a file claim inside it; the folder claim has no object ID.
        CoreDatabase.SaveClaim(new Claim("/home/user/Docs", ClaimKind.Folder, null, "c1", "/Docs", "Docs", 0, null, DateTimeOffset.UtcNow));
        CoreDatabase.SaveClaim(new Claim("/home/user/Docs/a.txt", ClaimKind.File, "o1", "c1", "/Docs/a.txt", "a.txt", 3, "x", DateTimeOffset.UtcNow));

        Assert.Equal("/Docs", CoreDatabase.ResolveCloudPath("/home/user/Docs/"));
        Assert.Equal("/Docs", CoreDatabase.ResolveCloudPath("/HOME/user/docs"));
        // Only the folder claim resolves to a cloud path; the file path gives null.
        Assert.Null(CoreDatabase.ResolveCloudPath("/home/user/Docs/a.txt"));
        // The file claim is still found when every letter case in the path differs from what was
        // saved.
        Assert.Equal("o1", CoreDatabase.ResolveClaimForExternalPath("/home/user/DOCS/A.TXT")?.ObjectID);
        Assert.Null(CoreDatabase.ResolveClaimForExternalPath("/home/user/Other"));
    }
}
