/*
 * Holds shared test scaffolding: a headless Avalonia app, a StubApi fixture that runs the stub API
 * as a child process, and TestEnv helpers. StubApi picks a free loopback port, starts the built
 * stub with `dotnet` and blocks until it answers HTTP. TestEnv writes a fresh config under a new
 * XDG_CONFIG_HOME, builds view models whose dialogs give scripted answers, and polls conditions.
 * Parallelization is turned off because the environment variables and the config home are
 * process-wide.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Headless;
using Core.Desktop;
using Core.Desktop.Models;
using Core.Desktop.ViewModels;
using Core.Storage.Config;

[assembly: AvaloniaTestApplication(typeof(Core.Desktop.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.Desktop.Tests;

public static class TestApp
{
    /// <summary>
    /// The real App runs on the headless platform, so windows, bindings and commands work without a
    /// display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The stand-in Core API (stubs/CoreApi), started on a free loopback port with its own store.</summary>
public sealed class StubApi : IDisposable
{
    /// <summary>
    /// These are the only account credentials handed to the stub, and tests sign in with them.
    /// </summary>
    public const string Email = "user@core.test";
    public const string Password = "motdepasse";

    private readonly Process _process;

    public StubApi() : this(null) { }

    internal StubApi(string? mfaCode)
    {
        // Binding to port 0 lets the OS choose a free port; the listener is stopped at once so the
        // stub can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // The test output sits in bin/<configuration>/<framework>; reusing both names finds the
        // stub built the same way. Trimming the trailing '/' makes Name the last folder rather
        // than empty.
        var build = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        var dll = Path.Combine(TestEnv.RepoRoot, "stubs", "CoreApi", "bin", build.Parent!.Name, build.Name, "CoreApi.dll");
        // Output and error are redirected and drained asynchronously so the child cannot stall on
        // full pipes.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { dll, "--urls", Url, "--store", Store, "--email", Email, "--password", Password })
        {
            start.ArgumentList.Add(arg);
        }

        if (mfaCode is not null)
        {
            start.ArgumentList.Add("--mfa");
            start.ArgumentList.Add(mfaCode);
        }

        _process = Process.Start(start)!;
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        using var http = new HttpClient();
        // Any HTTP response counts as ready, even 401. Up to 100 connection failures are retried
        // 200 ms apart, about 20 s; after that the filter no longer matches and the exception
        // propagates.
        for (var tries = 0; ; tries++)
        {
            try
            {
                http.GetAsync(Url + "/me").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException) when (tries < 100)
            {
                Thread.Sleep(200);
            }
        }
    }

    public string Url { get; }

    /// <summary>
    /// This initializer runs before the constructor body, so Store is already set when it is passed
    /// as an argument above.
    /// </summary>
    public string Store { get; } = Directory.CreateTempSubdirectory("core-store").FullName;

    /// <summary>Writes a file into the account's cloud.</summary>
    public void Put(string cloudPath, string content)
    {
        // The cloud path is taken relative to the store root; missing parent folders are created
        // first.
        var path = Path.Combine(Store, cloudPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    public void Dispose()
    {
        // Waiting after Kill ensures the process is gone before the fixture is considered
        // disposed.
        _process.Kill();
        _process.WaitForExit();
    }
}

public static class TestEnv
{
    /// <summary>
    /// The root is found by walking up from the test output directory until a folder contains
    /// "stubs".
    /// </summary>
    public static string RepoRoot { get; } = FindRepoRoot();

    /// <summary>A new home for the config and the database, pointed at the stand-in API.</summary>
    public static string NewHome(string apiUrl, params string[] syncFolders)
    {
        var home = Directory.CreateTempSubdirectory("core-home").FullName;
        // Setting XDG_CONFIG_HOME redirects where the config is saved; later view models and
        // database calls in the test read from this home.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        CoreConfig.Save(new CoreConfig { Api = new ApiSettings { Host = apiUrl }, SyncFolders = syncFolders });
        return home;
    }

    /// <summary>A view model as the window makes it, whose sign-in dialog gives the answers in turn.</summary>
    public static MainWindowViewModel ViewModel(Queue<LoginInput>? answers = null) =>
        new(() => Task.FromResult<string?>(null),
            () => Task.FromResult(answers is { Count: > 0 } ? answers.Dequeue() : null),
            _ => Task.FromResult<string?>(null));

    /// <summary>A view model whose start-up checks are done.</summary>
    public static async Task<MainWindowViewModel> StartedViewModel(Queue<LoginInput>? answers = null)
    {
        var viewModel = ViewModel(answers);
        // Start-up is considered done once ApiStatusText leaves its initial checking text.
        await Until(() => viewModel.ApiStatusText != "Vérification…");
        return viewModel;
    }

    public static async Task<MainWindowViewModel> SignedIn()
    {
        // One scripted answer with the stub's credentials; the session action's dialog consumes
        // it.
        var viewModel = await StartedViewModel(new Queue<LoginInput>([new LoginInput("demo", StubApi.Email, StubApi.Password, "")]));
        await viewModel.SessionActionCommand.ExecuteAsync(null);
        // On failure the assertion message shows the view model's login result text.
        Assert.True(viewModel.LoggedIn, viewModel.LoginResultMessage);
        return viewModel;
    }

    public static async Task Until(Func<bool> condition)
    {
        // The condition is checked before each 50 ms delay, so a condition that is already true
        // returns at once; after 15 s the assertion fails.
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 15000, "timed out");
            await Task.Delay(50);
        }
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
        {
            dir = dir.Parent!;
        }

        return dir.FullName;
    }
}
