// Stands in for a HashiCorp Vault server, for VaultConnector's tests and example. It answers only the calls
// that VaultSharp and RestSharp make for the library's jobs: health, userpass and cert login, KV v1 read,
// write and list, KV v2 read. Users, the accepted client certificate and the secrets come from the JSON
// seed file named by --seed; writes are held in memory. Start it with --urls https://127.0.0.2:8200 (etc.).
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Server.Kestrel.Https;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https =>
{
    https.ServerCertificate = X509Certificate2.CreateFromPemFile(
        "/usr/local/share/ca-certificates/vaultconnector-standin.crt", "/etc/ssl/private/vaultconnector-standin.key");
    https.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
    https.AllowAnyClientCertificate();
}));
var app = builder.Build();

var seed = JsonNode.Parse(File.ReadAllText(app.Configuration["seed"] ?? throw new ArgumentException("--seed FILE is required")))!;
var users = seed["users"]!.AsObject();
var acceptedCertificate = X509Certificate2.CreateFromPem(File.ReadAllText((string)seed["certificate"]!));
var kv = new ConcurrentDictionary<string, JsonObject>(seed["kv"]!.AsObject().ToDictionary(p => p.Key, p => p.Value!.AsObject()));
var kvVersions = seed["kv2"]!.AsObject();
var tokens = new ConcurrentDictionary<string, string>();

IResult Error(int status, params string[] errors) => Results.Json(new { errors }, statusCode: status);

IResult Login(string name)
{
    var token = "s." + Guid.NewGuid().ToString("N");
    tokens[token] = name;
    return Results.Json(new { auth = new { client_token = token, policies = new[] { "default" }, lease_duration = 2764800, renewable = true } });
}

app.MapGet("/v1/sys/health", () => Results.Json(new { initialized = true, @sealed = false, standby = false }));

app.MapPost("/v1/auth/userpass/login/{user}", async (string user, HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    var password = (string?)users[user];
    return password != null && password == (string?)body?["password"] ? Login(user) : Error(400, "invalid username or password");
});

app.MapPost("/v1/auth/cert/login", (HttpContext context) =>
    context.Connection.ClientCertificate?.RawData.SequenceEqual(acceptedCertificate.RawData) == true
        ? Login(context.Connection.ClientCertificate.Subject)
        : Error(400, "invalid certificate or no client certificate supplied"));

app.MapMethods("/v1/{mount}/{**path}", new[] { "GET", "POST", "PUT", "LIST" }, async (string mount, string path, HttpRequest request) =>
{
    // Vault takes the token from X-Vault-Token or, as VaultSharp sends it, from a bearer Authorization header
    var token = request.Headers["X-Vault-Token"].ToString() is { Length: > 0 } header ? header : request.Headers.Authorization.ToString().Replace("Bearer ", "");
    if (!tokens.ContainsKey(token))
    {
        return Error(403, "permission denied");
    }
    var key = $"{mount}/{path.TrimEnd('/')}";
    if (request.Method is "POST" or "PUT")
    {
        kv[key] = (await JsonNode.ParseAsync(request.Body))!.AsObject();
        return Results.NoContent();
    }
    if (request.Method == "LIST" || request.Query["list"] == "true")
    {
        // The names right below the path; a deeper secret shows as its folder, with a trailing slash
        var keys = kv.Keys.Where(k => k.StartsWith(key + "/")).Select(k => k[(key.Length + 1)..])
            .Select(k => k.Contains('/') ? k[..(k.IndexOf('/') + 1)] : k).Distinct().Order().ToArray();
        return keys.Length == 0 ? Error(404) : Results.Json(new { data = new { keys } });
    }
    if (kv.TryGetValue(key, out var data))
    {
        return Results.Json(new { lease_duration = 2764800, renewable = false, data });
    }
    // KV v2: /v1/{mount}/data/{path}, latest version unless ?version=N
    if (path.StartsWith("data/") && kvVersions[$"{mount}/{path[5..]}"] is JsonArray versions)
    {
        var version = int.TryParse(request.Query["version"], out var asked) && asked > 0 ? asked : versions.Count;
        if (version <= versions.Count)
        {
            return Results.Json(new { data = new { data = versions[version - 1], metadata = new { version, destroyed = false } } });
        }
    }
    return Error(404);
});

app.Run();
