/*
 * Exercises sign-in and sign-out of the main view model against the stub API. The tests check that
 * sign-out revokes the token on the server, that refused or failed sign-ins map to user messages,
 * and that a missing MFA code triggers a second prompt. Sign-in answers come from a queue that the
 * view model's dialog callback empties one item per prompt.
 */
using System.Net;
using System.Net.Http.Headers;
using Avalonia.Headless.XUnit;
using Core.Desktop.Models;
using Core.Storage.Database;

namespace Core.Desktop.Tests;

public class SessionTests : IClassFixture<StubApi>
{
    private readonly StubApi _api;

    public SessionTests(StubApi api) => _api = api;

    [AvaloniaFact]
    public async Task Sign_in_then_sign_out_revokes_the_token()
    {
        TestEnv.NewHome(_api.Url);
        var viewModel = await TestEnv.SignedIn();
        Assert.Equal("Connecté", viewModel.StatusText);
        Assert.Equal("Se déconnecter", viewModel.SessionActionLabel);
        // The token is read before sign-out so it can be replayed against the API afterwards.
        var token = CoreDatabase.ReadState("access_token");

        await viewModel.SessionActionCommand.ExecuteAsync(null);

        Assert.False(viewModel.LoggedIn);
        Assert.Equal("Déconnecté", viewModel.Headline);
        Assert.Null(CoreDatabase.ReadState("access_token"));
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, _api.Url + "/me");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Replaying the old token directly proves the server revoked it, not only that the local
        // copy was cleared.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(request)).StatusCode);

        // The separate login and logout commands must toggle LoggedIn the same way as the combined
        // session action.
        await viewModel.LoginCommand.ExecuteAsync(null);
        Assert.True(viewModel.LoggedIn);
        await viewModel.LogoutCommand.ExecuteAsync(null);
        Assert.False(viewModel.LoggedIn);
    }

    [AvaloniaFact]
    public async Task Sign_in_reports_a_sync_folder_the_cloud_refuses()
    {
        // "/" is given as the only sync folder; sign-in itself succeeds but the headline must
        // report the cloud's refusal.
        TestEnv.NewHome(_api.Url, "/");
        var viewModel = await TestEnv.SignedIn();
        Assert.StartsWith("Échec : ", viewModel.Headline);
    }

    [AvaloniaFact]
    public async Task Refused_sign_ins_show_their_message()
    {
        TestEnv.NewHome(_api.Url);
        var answers = new Queue<LoginInput>();
        var viewModel = await TestEnv.StartedViewModel(answers);

        answers.Enqueue(new LoginInput("demo", StubApi.Email, "mauvais", ""));
        await viewModel.SessionActionCommand.ExecuteAsync(null);
        Assert.Equal("Email ou mot de passe incorrect.", viewModel.LoginResultMessage);

        // With the earlier refusal these six make seven wrong attempts, after which the stub must
        // answer with the too-many-attempts message instead.
        for (var i = 0; i < 6; i++)
        {
            answers.Enqueue(new LoginInput("demo", "autre@core.test", "mauvais", ""));
            await viewModel.SessionActionCommand.ExecuteAsync(null);
        }

        Assert.Equal("Trop de tentatives, réessayez plus tard.", viewModel.LoginResultMessage);

        // Rewriting the config with an address where nothing answers makes the next sign-in fail
        // at the network level; the view model must pick up the new host.
        TestEnv.NewHome("http://127.0.0.1:9");
        answers.Enqueue(new LoginInput("demo", StubApi.Email, StubApi.Password, ""));
        await viewModel.SessionActionCommand.ExecuteAsync(null);
        Assert.Equal("Serveur indisponible. Réessayez.", viewModel.LoginResultMessage);
        Assert.False(viewModel.LoggedIn);
    }

    [AvaloniaFact]
    public async Task Missing_mfa_code_is_asked_for_then_accepted()
    {
        // A separate stub started with an MFA code demands it at sign-in; `using` stops its
        // process at the end of the test.
        using var api = new StubApi("123456");
        TestEnv.NewHome(api.Url);
        var answers = new Queue<LoginInput>([
            new LoginInput("demo", StubApi.Email, StubApi.Password, ""),
            new LoginInput("demo", StubApi.Email, StubApi.Password, "123456")]);
        var viewModel = await TestEnv.StartedViewModel(answers);

        await viewModel.SessionActionCommand.ExecuteAsync(null);

        // An empty queue shows the dialog was asked twice: first without a code, then with it.
        Assert.Empty(answers);
        Assert.True(viewModel.LoggedIn);
    }
}
