// Stands in for Azure Key Vault's secrets endpoint and for the sign-in service's token endpoint, for
// VaultConnector's tests and example. Serve keyvault.example and login.example from one process:
// --urls "https://127.0.0.5:443;https://127.0.0.6:443". The tenant, the client credentials that it accepts
// and the secrets come from the JSON seed file named by --seed.
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate =
    X509Certificate2.CreateFromPemFile("/usr/local/share/ca-certificates/vaultconnector-standin.crt", "/etc/ssl/private/vaultconnector-standin.key")));
var app = builder.Build();

var seed = JsonNode.Parse(File.ReadAllText(app.Configuration["seed"] ?? throw new ArgumentException("--seed FILE is required")))!;
var tenant = (string)seed["tenant"]!;
var clients = seed["clients"]!.AsObject();
var secrets = seed["secrets"]!.AsObject();
var tokens = new ConcurrentDictionary<string, string>();

// Sign-in service: the OAuth 2.0 client credentials grant (tenant names are not case-sensitive)
app.MapPost("/{tenantId}/oauth2/v2.0/token", (string tenantId, HttpRequest request) =>
{
    var form = request.Form;
    var secret = (string?)clients[form["client_id"].ToString()];
    if (!tenantId.Equals(tenant, StringComparison.OrdinalIgnoreCase) || secret == null || secret != form["client_secret"])
    {
        return Results.Json(new { error = "invalid_client", error_description = $"Invalid client credentials for tenant '{tenantId}'." }, statusCode: 401);
    }
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = form["scope"].ToString();
    return Results.Json(new { token_type = "Bearer", access_token = token, expires_in = 3600, ext_expires_in = 3600 });
});

// Key Vault: GET /secrets/{name}[/{version}]?api-version=...
app.MapGet("/secrets/{name}/{version?}", (string name, string? version, HttpRequest request, HttpResponse response) =>
{
    var authorization = request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ") || !tokens.ContainsKey(authorization["Bearer ".Length..]))
    {
        // The challenge names the sign-in authority and the resource that a token must be asked for
        response.Headers.WWWAuthenticate = $"Bearer authorization=\"https://login.example/{tenant}\", resource=\"https://example\"";
        return Results.Json(new { error = new { code = "Unauthorized", message = "AKV10000: Request is missing a Bearer or PoP token." } }, statusCode: 401);
    }
    var secret = secrets[name];
    if (secret == null || (version != null && version != (string?)secret["version"]))
    {
        return Results.Json(new { error = new { code = "SecretNotFound", message = $"A secret with (name/id) {name} was not found in this key vault." } }, statusCode: 404);
    }
    return Results.Json(new
    {
        value = (string?)secret["value"],
        id = $"https://{request.Host.Host}/secrets/{name}/{secret["version"]}",
        attributes = new { enabled = true, created = (long?)secret["created"], updated = (long?)secret["created"], recoveryLevel = "Recoverable+Purgeable" },
    });
});

app.Run();
