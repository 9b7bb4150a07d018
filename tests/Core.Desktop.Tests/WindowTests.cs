/*
 * Opens the real main window headlessly against the stub API. The test checks that the dashboard
 * title is shown and that the window's own view model reports the API online, the database open
 * and the user signed out once start-up checks finish.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Core.Desktop.ViewModels;
using Core.Desktop.Views;

namespace Core.Desktop.Tests;

public class WindowTests : IClassFixture<StubApi>
{
    private readonly StubApi _api;

    public WindowTests(StubApi api) => _api = api;

    [AvaloniaFact]
    public async Task Window_opens_on_the_dashboard_with_the_real_state()
    {
        TestEnv.NewHome(_api.Url);
        var window = new MainWindow();
        window.Show();

        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == "Tableau de bord");
        // The window must create its own view model and set it as DataContext.
        var viewModel = Assert.IsType<MainWindowViewModel>(window.DataContext);
        // The status starts at its checking text and changes asynchronously, so the test waits
        // before comparing values.
        await TestEnv.Until(() => viewModel.ApiStatusText != "Vérification…");
        Assert.Equal("En ligne", viewModel.ApiStatusText);
        Assert.Equal("Ouverte", viewModel.DatabaseStatusText);
        Assert.Equal("Déconnecté", viewModel.StatusText);
        window.Close();
    }
}
