using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Core.Storage.Config;
using Core.Storage.Database;

namespace Core.Storage.Cloud;

public enum LoginResult
{
    Success,
    MfaRequired,
    BadCredentials,
    RateLimited,
    Unavailable
}

public sealed record MeInfo(string Email, long UsedBytes, string? ApiBaseUrl);

/// <summary>Signs in and out of the Core API and keeps the token and the profile in the local state.</summary>
public sealed class AuthClient
{
    private const string ProfileKey = "profile";

    /// <summary>Never throws: a server that fails or can't be reached gives <see cref="LoginResult.Unavailable"/>.</summary>
    public async Task<LoginResult> LoginAsync(string email, string password, string mfaCode)
    {
        try
        {
            var body = new { tenant = CoreConfig.Load().Api.Tenant, email, password, mfaCode };
            using var response = await CoreStorage.Core.SendAsync(HttpMethod.Post, "auth/login", body);
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    var token = await response.Content.ReadFromJsonAsync<TokenResponse>(CoreStorage.JsonOptions);
                    CoreDatabase.WriteState(CoreStorage.TokenKey, token!.AccessToken);
                    CoreDatabase.Journal(new JournalEntry("login", email, 0, 0, 0, 0));
                    return LoginResult.Success;
                case HttpStatusCode.TooManyRequests:
                    return LoginResult.RateLimited;
                case HttpStatusCode.Unauthorized:
                    var error = await response.Content.ReadFromJsonAsync<ErrorResponse>(CoreStorage.JsonOptions);
                    return error?.Error == "mfa_required" ? LoginResult.MfaRequired : LoginResult.BadCredentials;
                default:
                    return LoginResult.Unavailable;
            }
        }
        catch
        {
            return LoginResult.Unavailable;
        }
    }

    public Task<MeInfo> MeAsync() => CoreStorage.Core.GetAsync<MeInfo>("me");

    /// <summary>Revokes the token on the server; the local token is removed even when that call fails.</summary>
    public async Task LogoutAsync()
    {
        try
        {
            using var response = await CoreStorage.Core.SendAsync(HttpMethod.Post, "auth/logout");
            response.EnsureSuccessStatusCode();
        }
        finally
        {
            CoreDatabase.WriteState(CoreStorage.TokenKey, null);
        }
    }

    public Task SaveProfileAsync(bool minimizeToTray)
    {
        CoreDatabase.WriteState(ProfileKey, JsonSerializer.Serialize(new Profile(minimizeToTray), CoreStorage.JsonOptions));
        return Task.CompletedTask;
    }

    /// <summary>The tray preference of the saved profile; false when none is saved.</summary>
    public static bool SavedMinimizeToTray() =>
        CoreDatabase.ReadState(ProfileKey) is { } json
        && JsonSerializer.Deserialize<Profile>(json, CoreStorage.JsonOptions)!.MinimizeToTray;

    private sealed record TokenResponse(string AccessToken);

    private sealed record ErrorResponse(string Error);

    private sealed record Profile(bool MinimizeToTray);
}
