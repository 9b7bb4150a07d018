using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Core.Storage.Config;
using Core.Storage.Database;

namespace Core.Storage.Cloud;

/// <summary>
/// The client of the Core API: every call goes to the configured host with the stored bearer token.
/// </summary>
public sealed class CoreStorage
{
    internal const string TokenKey = "access_token";

    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private string _host = "";
    private string? _token;

    public static CoreStorage Core { get; } = new();

    /// <summary>Reads the API host and the access token from the local state.</summary>
    public void Initialize()
    {
        _host = CoreConfig.Load().Api.Host.TrimEnd('/');
        _token = CoreDatabase.ReadState(TokenKey);
    }

    internal bool HasToken => _token is not null;

    internal async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null)
    {
        Initialize();
        return await _http.SendAsync(Request(method, path, body));
    }

    internal async Task<T> GetAsync<T>(string path)
    {
        using var response = await SendAsync(HttpMethod.Get, path);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>(JsonOptions))!;
    }

    /// <summary>A blocking GET for the synchronous browse calls; null when the API answers 404.</summary>
    internal T? Get<T>(string path) where T : class
    {
        Initialize();
        using var response = _http.Send(Request(HttpMethod.Get, path, null));
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        using var stream = response.Content.ReadAsStream();
        return JsonSerializer.Deserialize<T>(stream, JsonOptions);
    }

    private HttpRequestMessage Request(HttpMethod method, string path, object? body)
    {
        var request = new HttpRequestMessage(method, $"{_host}/{path}");
        if (_token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        }

        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: JsonOptions);
        }

        return request;
    }
}
