// STAND-IN for the product's central server, TechIDHost (the maker's own service, which commands the
// agents and can't be had here). It serves, on 127.0.0.1 only, the endpoints that TechIDHost
// (001 TechIDHost.g.cs), HttpHelper and the setup's Installer call. Posted data is kept in memory per
// ClientGuid and DomainGuid; what the real server holds from its portal (techs and their public keys,
// client options, images, word list, releases, the Azure primary key) is read from a data folder.
// A request whose ClientGuid is not the data folder's gets 401 (time, images and releases are public).
// Request signatures are not checked.
//
//   dotnet TechIDHost.Stub.dll --port 5099 --data stubs/TechIDHost/data [--https-port 443 --cert-dir /tmp/azure-stub/tls]
//
// For checks, as a technician would act in the portal:
//   GET  /stub/state                                   everything posted, per agent, and the elevate requests
//   POST /stub/elevate/{id}/approve?message=...        approve a pending elevate request
//   POST /stub/elevate/{id}/deny?message=...           deny it
//   POST /stub/account_request  {DomainGuid, Username, Minutes}   a just-in-time account request
//   POST /stub/clearkey/{DomainGuid}                   "Clear the public key" of an agent, so another may take it over
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

string Arg(string name, string def) { int i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : def; }
var port = int.Parse(Arg("--port", "5099"));
var data = Path.GetFullPath(Arg("--data", Path.Combine(AppContext.BaseDirectory, "data")));
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(System.Net.IPAddress.Loopback, port);
    // --https-port N --cert-dir DIR: also HTTPS, for the address the code names (stubs/entra-setup.sh).
    if (Arg("--https-port", "") is var httpsPort && httpsPort != "")
    {
        string dir = Arg("--cert-dir", "/tmp/azure-stub/tls");
        var pem = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPemFile(Path.Combine(dir, "cert.pem"), Path.Combine(dir, "key.pem"));
        k.Listen(System.Net.IPAddress.Loopback, int.Parse(httpsPort), listen => listen.UseHttps(
            System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12(pem.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pkcs12), null)));
    }
});
var app = builder.Build();

JsonNode ReadData(string file) => File.Exists(Path.Combine(data, file)) ? JsonNode.Parse(File.ReadAllText(Path.Combine(data, file))) : null;
var client = (JsonObject)ReadData("client.json");
var clientGuid = (string)client["ClientGuid"];
var agents = new Dictionary<string, JsonObject>();      // DomainGuid -> what the agent posted
var elevates = new List<JsonObject>();
var accountRequests = new List<JsonObject>();
var gate = new object();
string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

JsonObject Agent(HttpContext c)
{
    string dg = c.Request.Query["DomainGuid"];
    if (!agents.TryGetValue(dg ?? "", out var a))
        agents[dg ?? ""] = a = new JsonObject { ["DomainGuid"] = dg, ["Options"] = new JsonObject(), ["Status"] = new JsonArray(),
            ["AccountInfo"] = new JsonArray(), ["SecondFactors"] = new JsonArray(), ["Links"] = new JsonArray() };
    a["LastChange"] = a["LastChange"] ?? Now();
    return a;
}
async Task<JsonNode> Body(HttpContext c) => JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync());
IResult Ok(string message = "Success") => Results.Json(new JsonObject { ["Success"] = true, ["Status"] = "Success", ["Message"] = message });
IResult Fail(string message) => Results.Json(new JsonObject { ["Success"] = false, ["Status"] = "Fail", ["Message"] = message });
JsonArray Techs() => (JsonArray)ReadData("techs.json") ?? new JsonArray();

// Every call but the public ones (time, images, releases) carries the ClientGuid; the portal knows
// only the data folder's.
app.Use(async (c, next) =>
{
    if (!new[] { "/stub", "/management", "/release", "/tech/image" }.Any(p => c.Request.Path.StartsWithSegments(p))
        && !string.Equals(c.Request.Query["ClientGuid"], clientGuid, StringComparison.OrdinalIgnoreCase))
    {
        c.Response.StatusCode = 401;
        await c.Response.WriteAsync("Unknown ClientGuid");
        return;
    }
    await next();
});

app.MapGet("/management/time", () => Now());

// ---- domain: the agent registers itself, its options and its status
app.MapPost("/domain/new", async c =>
{
    var dom = await Body(c);
    bool known;
    lock (gate)
    {
        known = agents.ContainsKey((string)dom["DomainGuid"]);
        if (!known) Agent(c)["Info"] = dom;
    }
    await (known ? Fail("DomainGuid already in use") : Ok()).ExecuteAsync(c);
});
// The public key a DomainGuid registered stays until the portal clears it: another key is refused.
foreach (var path in new[] { "/domain/info", "/domain/info2" })
    app.MapPost(path, async c =>
    {
        var dom = await Body(c);
        bool refused;
        lock (gate)
        {
            var key = (string)Agent(c)["Info"]?["PublicKey"];
            refused = !string.IsNullOrEmpty(key) && key != (string)dom["PublicKey"];
            if (!refused) Agent(c)["Info"] = dom;
        }
        await (refused ? Fail("Public key does not match the one registered") : Ok()).ExecuteAsync(c);
    });
app.MapPost("/domain/info/option", async c =>
{
    var opt = (JsonObject)await Body(c);
    opt["CentralHostDateTime"] = DateTime.Now;
    opt["SetFrom"] = "agent";
    var stored = opt.DeepClone();
    stored["Signature"] = (string)c.Request.Query["Signature"];
    lock (gate) { var a = Agent(c); a["Options"][(string)opt["Name"]] = stored; a["LastChange"] = Now(); }
    await Results.Json(opt).ExecuteAsync(c);
});
app.MapPost("/domain/status", async c => { var st = await Body(c); lock (gate) ((JsonArray)Agent(c)["Status"]).Add(st); await Ok().ExecuteAsync(c); });
app.MapPost("/domain/callurl", async c => { var url = await new StreamReader(c.Request.Body).ReadToEndAsync(); lock (gate) Agent(c)["CallURL"] = url; await Ok().ExecuteAsync(c); });
app.MapPost("/domain/datastorage", async c => { var d = await new StreamReader(c.Request.Body).ReadToEndAsync(); lock (gate) Agent(c)["DataStorage"] = d; await Ok().ExecuteAsync(c); });
app.MapGet("/domain/datastorage", c => { lock (gate) return c.Response.WriteAsync((string)Agent(c)["DataStorage"] ?? ""); });
app.MapPost("/domain/link", async c => { var l = await Body(c); lock (gate) ((JsonArray)Agent(c)["Links"]).Add(l); await Ok().ExecuteAsync(c); });
app.MapGet("/domain/setup", c =>
{
    lock (gate)
    {
        var a = Agent(c);
        var dom = (JsonObject)(a["Info"]?.DeepClone() ?? new JsonObject { ["DomainGuid"] = a["DomainGuid"]?.DeepClone() });
        dom["PasswordCriteria"] = client["PasswordCriteria"]?.DeepClone();
        dom["DomainOptions"] = new JsonArray(((JsonObject)a["Options"]).Select(o => o.Value.DeepClone()).ToArray());
        return c.Response.WriteAsJsonAsync(dom);
    }
});
app.MapGet("/domain/lastchange", c => { lock (gate) return c.Response.WriteAsync(((int)(DateTime.Now - DateTime.Parse((string)Agent(c)["LastChange"])).TotalMinutes).ToString()); });
app.MapGet("/domain/lastchanged_datetime", c =>
{
    lock (gate)
    {
        var last = DateTime.Parse((string)Agent(c)["LastChange"]);
        return c.Response.WriteAsJsonAsync(new JsonObject { ["MinutesSinceLastChange"] = (int)(DateTime.Now - last).TotalMinutes, ["TechIDHostLastChangeDateTime"] = last });
    }
});
app.MapGet("/domain/account_request/list", c =>
{
    lock (gate)
    {
        string dg = c.Request.Query["DomainGuid"];
        var list = accountRequests.Where(r => string.Equals((string)r["DomainGuid"], dg, StringComparison.OrdinalIgnoreCase))
            .Select(r => { var x = r.DeepClone(); x["CentralHostDateTime"] = DateTime.Now; return x; });
        return c.Response.WriteAsJsonAsync(new JsonArray(list.ToArray()));
    }
});
app.MapGet("/domain/azureprimary/publickey/{type?}", (string type) => (string)client["AzurePrimary"]?[type ?? ""]?["PublicKey"] ?? "");
app.MapGet("/domain/azureprimary/callurl/{type?}", (string type) => (string)client["AzurePrimary"]?[type ?? ""]?["CallURL"] ?? "");
app.MapPost("/domain/azureprimary/{type?}", async (HttpContext c, string type) =>
{
    var info = await Body(c);
    lock (gate) { client["AzurePrimary"] ??= new JsonObject(); client["AzurePrimary"][type ?? ""] = new JsonObject { ["PublicKey"] = info["PublicKey"]?.DeepClone(), ["CallURL"] = info["BaseCallURL"]?.DeepClone() }; }
    await Ok().ExecuteAsync(c);
});

// ---- tech: the client's technicians, options and images, and the accounts the agent made for them
app.MapGet("/tech/list", () => Techs());
app.MapGet("/tech/domain_specific_list", () => Techs());
app.MapGet("/tech/domain_specific_type_specific_list", () => Techs());
app.MapGet("/tech/option/{name}", (string name) => (string)client["Options"]?[name] ?? "");
app.MapGet("/tech/options/all", () => client["Options"] ?? new JsonObject());
app.MapGet("/tech/image/{file}", (string file) =>
{
    var path = Path.Combine(data, "images", Path.GetFileName(file));
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});
app.MapPut("/tech/account_info", async c => { var ai = await Body(c); lock (gate) ((JsonArray)Agent(c)["AccountInfo"]).Add(ai); await Ok().ExecuteAsync(c); });
app.MapPut("/tech/account_info/secondfactor", async c => { var ai = await Body(c); lock (gate) ((JsonArray)Agent(c)["SecondFactors"]).Add(ai); await Ok().ExecuteAsync(c); });
app.MapPut("/tech/clear_all_others_account_info", async c =>
{
    var keep = ((JsonArray)await Body(c)).Select(t => (int)t["TechId"]).ToHashSet();
    lock (gate)
    {
        var list = (JsonArray)Agent(c)["AccountInfo"];
        foreach (var ai in list.Where(ai => !keep.Contains((int)ai["TechId"])).ToList()) list.Remove(ai);
    }
    await Ok().ExecuteAsync(c);
});

// ---- word list and releases
app.MapGet("/wordlist/list", () => File.ReadAllText(Path.Combine(data, "wordlist.txt")));
app.MapGet("/wordlist/hash", () => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(data, "wordlist.txt")))));
IResult Release(HttpContext c, string product, string platform, string version, string stability)
{
    var match = ((JsonArray)ReadData("releases.json") ?? new JsonArray()).FirstOrDefault(r => (string)r["Product"] == product
        && (string)r["Platform"] == platform && (string)r["Stability"] == stability && (version == null || (string)r["Version"] == version));
    if (match == null) return Results.Json(new JsonObject { ["Version"] = "unknown" });
    var info = (JsonObject)match.DeepClone();
    info["DownloadURL"] = $"http://127.0.0.1:{port}/release/download/{Uri.EscapeDataString((string)info["File"])}";
    return Results.Json(info);
}
app.MapGet("/release/{product}/{platform}/{stability}", (HttpContext c, string product, string platform, string stability) => Release(c, product, platform, null, stability));
app.MapGet("/release/{product}/{platform}/{version}/{stability}", Release);
app.MapGet("/release/download/{file}", (string file) =>
{
    var path = Path.Combine(data, "releases", Path.GetFileName(file));
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

// ---- login: account lists and account info requests between agents
app.MapGet("/login/account/list/{toDomainGuid}", (string toDomainGuid) =>
{
    lock (gate)
        return agents.TryGetValue(toDomainGuid, out var a) ? new JsonArray(((JsonArray)a["AccountInfo"]).Select(ai => (JsonNode)(string)ai["TechName"]).Distinct().ToArray()) : new JsonArray();
});
app.MapPut("/login/account/info/request/{techName}", async (HttpContext c, string techName) =>
{
    var air = (JsonObject)await Body(c);
    air["Status"] = "pending";
    air["RequestCentralHostDateTime"] = DateTime.Now;
    lock (gate) { var a = Agent(c); a["AccountInfoRequests"] ??= new JsonArray(); ((JsonArray)a["AccountInfoRequests"]).Add(air.DeepClone()); }
    await Results.Json(air).ExecuteAsync(c);
});

// ---- elevate: a request stays pending until approved or denied through /stub/elevate
app.MapPut("/elevate/request", async c =>
{
    var req = (JsonObject)await Body(c);
    JsonNode answer;
    lock (gate)
    {
        var known = elevates.FirstOrDefault(e => (int)e["ElevateRequestId"] == (int?)req["ElevateRequestId"]);
        if (known == null)
        {
            req["ElevateRequestId"] = elevates.Count + 1;
            req["Status"] = "pending";
            req["RequestCentralHostDateTime"] = DateTime.Now;
            req["DomainGuid"] = (string)c.Request.Query["DomainGuid"];
            elevates.Add(known = req);
        }
        answer = known.DeepClone();
    }
    await c.Response.WriteAsJsonAsync(answer);
});
app.MapPost("/stub/elevate/{id:int}/{answer}", (int id, string answer, string message) =>
{
    lock (gate)
    {
        var req = elevates.FirstOrDefault(e => (int)e["ElevateRequestId"] == id);
        if (req == null || (answer != "approve" && answer != "deny")) return Results.NotFound();
        req["Status"] = answer == "approve" ? "approved" : "denied";
        req["Message"] = message ?? "";
        return Results.Json(req);
    }
});
app.MapPost("/stub/account_request", async c =>
{
    var r = (JsonObject)await Body(c);
    int minutes = (int?)r["Minutes"] ?? 60;
    r["JITAccountRequestId"] = accountRequests.Count + 1;
    r["EnableCentralHostDateTime"] = DateTime.Now.AddMinutes(-1);
    r["DisableCentralHostDateTime"] = DateTime.Now.AddMinutes(minutes);
    lock (gate) accountRequests.Add(r);
    await Results.Json(r).ExecuteAsync(c);
});
app.MapPost("/stub/clearkey/{domainGuid}", (string domainGuid) =>
{
    lock (gate)
    {
        if (!agents.TryGetValue(domainGuid, out var a)) return Results.NotFound();
        if (a["Info"] is JsonObject info) info["PublicKey"] = null;
        return Results.Ok();
    }
});
app.MapGet("/stub/state", () => { lock (gate) return Results.Json(new JsonObject { ["ClientGuid"] = clientGuid,
    ["Agents"] = new JsonObject(agents.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode)kv.Value.DeepClone()))),
    ["ElevateRequests"] = new JsonArray(elevates.Select(e => e.DeepClone()).ToArray()) }); });

Console.WriteLine($"TechIDHost stand-in on http://127.0.0.1:{port}/ with data {data}");
app.Run();
