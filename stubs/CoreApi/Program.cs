// Stand-in for the Core API server (sign-in and cloud storage), which can't be had here.
// One account, set on the command line; its cloud is a folder on disk that a person fills with files.
//   dotnet run --project stubs/CoreApi -- --urls http://127.0.0.1:5080 --store /tmp/core-store \
//     --email user@example.com --password secret [--mfa 123456]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

var builder = WebApplication.CreateBuilder(args);
var store = Path.GetFullPath(builder.Configuration["store"] ?? "core-store");
var email = builder.Configuration["email"] ?? "user@example.com";
var password = builder.Configuration["password"] ?? "secret";
var mfa = builder.Configuration["mfa"];
Directory.CreateDirectory(store);

var tokens = new ConcurrentDictionary<string, bool>();
var failures = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
var app = builder.Build();

// Every call but login takes a bearer token that login returned and logout has not revoked.
app.Use(async (context, next) =>
{
    var header = context.Request.Headers.Authorization.ToString();
    if (context.Request.Path != "/auth/login"
        && !(header.StartsWith("Bearer ") && tokens.ContainsKey(header["Bearer ".Length..])))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    await next();
});

app.MapPost("/auth/login", (LoginRequest request) =>
{
    if (failures.GetValueOrDefault(request.Email) >= 5)
    {
        return Results.StatusCode(StatusCodes.Status429TooManyRequests);
    }

    var known = string.Equals(request.Email, email, StringComparison.OrdinalIgnoreCase) && request.Password == password;
    if (known && mfa is not null && string.IsNullOrEmpty(request.MfaCode))
    {
        return Results.Json(new { error = "mfa_required" }, statusCode: StatusCodes.Status401Unauthorized);
    }

    if (!known || (mfa is not null && request.MfaCode != mfa))
    {
        failures.AddOrUpdate(request.Email, 1, (_, count) => count + 1);
        return Results.Json(new { error = "bad_credentials" }, statusCode: StatusCodes.Status401Unauthorized);
    }

    var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
    tokens[token] = true;
    return Results.Json(new { accessToken = token });
});

app.MapPost("/auth/logout", (HttpContext context) =>
{
    tokens.TryRemove(context.Request.Headers.Authorization.ToString()["Bearer ".Length..], out _);
    return Results.NoContent();
});

app.MapGet("/me", (HttpContext context) => Results.Json(new
{
    email,
    usedBytes = Files().Sum(file => file.Length),
    apiBaseUrl = $"{context.Request.Scheme}://{context.Request.Host}"
}));

app.MapGet("/containers/{id}", (string id) =>
    FindFolder(id) is { } folder ? Results.Json(Folder(folder, withChildren: true)) : Results.NotFound());

app.MapPost("/containers", (NewFolder request) =>
{
    if (FindFolder(request.ParentId) is not { } parent || request.Name.Length == 0 || request.Name.IndexOfAny(['/', '\\']) >= 0)
    {
        return Results.BadRequest();
    }

    return Results.Json(Folder(Directory.CreateDirectory(Path.Combine(parent.FullName, request.Name)), withChildren: false));
});

app.MapGet("/sync/snapshot", () =>
{
    var objects = Files().Select(file => new
    {
        id = Id("o", file.FullName),
        containerId = Id("c", file.DirectoryName!),
        path = CloudPath(file.FullName),
        size = file.Length,
        checksum = Checksum(file),
        uploaded = file.LastWriteTimeUtc
    }).ToList();
    var fingerprint = Convert.ToHexStringLower(SHA256.HashData(
        Encoding.UTF8.GetBytes(string.Join("\n", objects.Select(item => $"{item.path}:{item.checksum}")))));
    return Results.Json(new { fingerprint, usedBytes = objects.Sum(item => item.size), objects });
});

app.MapGet("/objects/{id}/content", (string id) =>
    Files().FirstOrDefault(file => Id("o", file.FullName) == id) is { } file
        ? Results.File(file.FullName, "application/octet-stream")
        : Results.NotFound());

app.Run();

// IDs come from the path, so they stay the same across restarts.
string Id(string kind, string fullPath) =>
    kind + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(CloudPath(fullPath))))[..24];

string CloudPath(string fullPath) =>
    Path.GetRelativePath(store, fullPath) is var relative && relative == "." ? "/" : "/" + relative.Replace('\\', '/');

IEnumerable<FileInfo> Files() => new DirectoryInfo(store).EnumerateFiles("*", SearchOption.AllDirectories);

DirectoryInfo? FindFolder(string id) =>
    id == "root"
        ? new DirectoryInfo(store)
        : new DirectoryInfo(store).EnumerateDirectories("*", SearchOption.AllDirectories)
            .Prepend(new DirectoryInfo(store)).FirstOrDefault(folder => Id("c", folder.FullName) == id);

string Checksum(FileInfo file)
{
    using var stream = file.OpenRead();
    return Convert.ToHexStringLower(SHA256.HashData(stream));
}

object Folder(DirectoryInfo folder, bool withChildren)
{
    var isRoot = Path.GetFullPath(folder.FullName).TrimEnd('/') == store.TrimEnd('/');
    return new
    {
        id = Id("c", folder.FullName),
        name = isRoot ? "" : folder.Name,
        parentId = isRoot ? null : Id("c", folder.Parent!.FullName),
        absolutePath = CloudPath(folder.FullName),
        modified = folder.LastWriteTimeUtc,
        containers = withChildren ? folder.EnumerateDirectories().Select(child => Folder(child, false)).ToList() : [],
        objects = withChildren
            ? folder.EnumerateFiles().Select(file => new
            {
                id = Id("o", file.FullName),
                name = file.Name,
                size = file.Length,
                uploaded = file.LastWriteTimeUtc,
                checksum = Checksum(file),
                hidden = file.Name.StartsWith('.')
            }).ToList<object>()
            : []
    };
}

record LoginRequest(string? Tenant, string Email, string Password, string? MfaCode);

record NewFolder(string ParentId, string Name);
