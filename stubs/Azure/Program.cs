// STAND-IN for Microsoft Graph and Azure Resource Manager, the cloud services the Entra ID installer
// calls (sign-in and tenant services that can't be had here). One HTTPS server on 127.0.0.2:443 answers
// for graph.microsoft.com/.us and management.azure.com/usgovcloudapi.net (stubs/entra-setup.sh maps
// those names there and makes the certificate). Every call must carry a bearer token that the az
// stand-in issued. The tenant, its domains, subscriptions, resource groups and Function Apps come from
// data.json; app registrations, service principals, secrets and role assignments are kept as made.
//
//   dotnet Azure.Stub.dll [--data stubs/Azure/data.json] [--address 127.0.0.2] [--port 443]
//   GET /stub/state lists what was made.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

string Arg(string name, string def) { int i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : def; }
var data = JsonNode.Parse(File.ReadAllText(Arg("--data", Path.Combine(AppContext.BaseDirectory, "data.json"))))!;
string state = Environment.GetEnvironmentVariable("AZURE_STUB_STATE") ?? "/tmp/azure-stub";
var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(state, "tls", "cert.pem"), Path.Combine(state, "tls", "key.pem"));
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Parse(Arg("--address", "127.0.0.2")), int.Parse(Arg("--port", "443")),
    listen => listen.UseHttps(X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null))));
var app = builder.Build();

var made = new JsonObject { ["applications"] = new JsonArray(), ["servicePrincipals"] = new JsonArray(), ["roleAssignments"] = new JsonArray() };
var gate = new object();
JsonArray Made(string kind) => (JsonArray)made[kind]!;
async Task<JsonObject> Body(HttpContext c) => (JsonObject)JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync())!;
JsonObject Values(IEnumerable<JsonNode?> items) => new JsonObject { ["value"] = new JsonArray(items.Select(i => i?.DeepClone()).ToArray()) };
JsonNode Subscription(string id) => data["Subscriptions"]!.AsArray().First(s => (string?)s!["subscriptionId"] == id)!;
JsonNode Group(string s, string g) => Subscription(s)["ResourceGroups"]!.AsArray().First(r => string.Equals((string?)r!["name"], g, StringComparison.OrdinalIgnoreCase))!;

// Only a token the az stand-in issued gets in.
app.Use(async (c, next) =>
{
    var tokensFile = Path.Combine(state, "tokens");
    string auth = c.Request.Headers.Authorization.ToString();
    bool known = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && File.Exists(tokensFile)
        && File.ReadAllLines(tokensFile).Contains(auth.Substring(7).Trim());
    if (!known && !c.Request.Path.StartsWithSegments("/stub"))
    {
        c.Response.StatusCode = 401;
        await c.Response.WriteAsJsonAsync(new JsonObject { ["error"] = new JsonObject { ["code"] = "InvalidAuthenticationToken" } });
        return;
    }
    await next();
});

// ---- Microsoft Graph (v1.0)
app.MapGet("/v1.0/organization", () => Values([new JsonObject { ["id"] = (string?)data["TenantId"], ["displayName"] = (string?)data["TenantDisplayName"] }]));
app.MapGet("/v1.0/domains", () => Values(data["Domains"]!.AsArray().Select(d => (JsonNode)new JsonObject { ["id"] = (string?)d, ["isVerified"] = true })));
app.MapPost("/v1.0/applications", async c =>
{
    var application = await Body(c);
    application["id"] = Guid.NewGuid().ToString();
    application["appId"] = Guid.NewGuid().ToString();
    application["passwordCredentials"] = new JsonArray();
    lock (gate) Made("applications").Add(application);
    c.Response.StatusCode = 201;
    await c.Response.WriteAsJsonAsync(application);
});
app.MapPost("/v1.0/applications/{id}/addPassword", async (HttpContext c, string id) =>
{
    var request = await Body(c);
    var credential = (JsonObject)(request["passwordCredential"]?.DeepClone() ?? new JsonObject());
    credential["keyId"] = Guid.NewGuid().ToString();
    credential["secretText"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(30));
    credential["endDateTime"] ??= DateTimeOffset.UtcNow.AddYears(2).ToString("o");
    lock (gate)
    {
        var application = Made("applications").FirstOrDefault(a => (string?)a!["id"] == id);
        if (application == null) return Results.NotFound();
        application["passwordCredentials"]!.AsArray().Add(credential.DeepClone());
    }
    return Results.Json(credential);
});
app.MapPost("/v1.0/servicePrincipals", async c =>
{
    var principal = await Body(c);
    lock (gate)
    {
        if (!Made("applications").Any(a => (string?)a!["appId"] == (string?)principal["appId"])) { c.Response.StatusCode = 400; return; }
        principal["id"] = Guid.NewGuid().ToString();
        Made("servicePrincipals").Add(principal);
    }
    c.Response.StatusCode = 201;
    await c.Response.WriteAsJsonAsync(principal);
});
app.MapPost("/v1.0/roleManagement/directory/roleAssignments", async c =>
{
    var assignment = await Body(c);
    assignment["id"] = Guid.NewGuid().ToString();
    lock (gate) Made("roleAssignments").Add(assignment);
    c.Response.StatusCode = 201;
    await c.Response.WriteAsJsonAsync(assignment);
});

// ---- Azure Resource Manager
app.MapGet("/subscriptions", () => Values(data["Subscriptions"]!.AsArray().Select(s =>
    (JsonNode)new JsonObject { ["subscriptionId"] = (string?)s!["subscriptionId"], ["displayName"] = (string?)s["displayName"], ["state"] = "Enabled" })));
app.MapGet("/subscriptions/{s}/resourcegroups", (string s) => Values(Subscription(s)["ResourceGroups"]!.AsArray().Select(g =>
    (JsonNode)new JsonObject { ["name"] = (string?)g!["name"], ["id"] = $"/subscriptions/{s}/resourceGroups/{g["name"]}" })));
app.MapGet("/subscriptions/{s}/resourceGroups/{g}/providers/Microsoft.Web/sites", (string s, string g) => Values(Group(s, g)["Sites"]!.AsArray().Select(site =>
    (JsonNode)new JsonObject { ["name"] = (string?)site!["name"], ["kind"] = (string?)site["kind"] })));
app.MapPost("/subscriptions/{s}/resourceGroups/{g}/providers/Microsoft.Web/sites/{site}/config/appsettings/list", (string s, string g, string site) =>
    new JsonObject { ["name"] = "appsettings", ["properties"] = Group(s, g)["Sites"]!.AsArray().First(x => (string?)x!["name"] == site)!["AppSettings"]!.DeepClone() });

app.MapGet("/stub/state", () => { lock (gate) return made.DeepClone(); });

Console.WriteLine($"Graph and ARM stand-in on https://{Arg("--address", "127.0.0.2")}:{Arg("--port", "443")}/");
app.Run();
