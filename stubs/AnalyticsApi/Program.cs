// Stand-in for the CyveLia Analytics API service: answers the lookups, calculations and results
// that MelmeRen asks for from data.json, for the one user it holds, on http://localhost:5080
// unless --urls says otherwise. Results live in memory only.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

JsonNode data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
JsonNode engines = data["engines"];
var calculations = new ConcurrentDictionary<string, JsonObject>();
var polls = new ConcurrentDictionary<string, int>();
var results = new ConcurrentDictionary<string, JsonNode>();
string credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{data["user"]["name"]}:{data["user"]["password"]}"));

var app = WebApplication.Create(new[] { "--urls", "http://localhost:5080" }.Concat(args).ToArray());

app.Use(async (context, next) =>
{
    context.Response.Headers["x-datadirect-request-key"] = Guid.NewGuid().ToString("N").Substring(0, 12);
    if (context.Request.Headers.Authorization != credentials)
    {
        context.Response.StatusCode = 401;
        await context.Response.WriteAsync("Unauthorized: wrong user name or password");
        return;
    }
    await next();
});

IResult Found(JsonNode node, string error) => node != null ? Results.Json(node) : Results.Text(error, statusCode: 404);
string Url(HttpRequest request, string path) => $"{request.Scheme}://{request.Host}/analytics/engines/v2/{path}";

app.MapGet("/analytics/lookups/v2/engines/pa/currencies", () => Results.Json(data["currencies"]));
app.MapGet("/analytics/lookups/v2/engines/{engine}/frequencies", (string engine) => Found(engines[engine]?["frequencies"], "Unknown engine " + engine));
app.MapGet("/analytics/lookups/v2/engines/vault/configurations", (string account) => Found(engines["vault"]["configurations"][account], "Unknown account " + account));
app.MapGet("/analytics/lookups/v2/engines/{engine}/components/{id}", (string engine, string id) => Found(engines[engine]?["components"][id]?["details"], "Unknown component " + id));
app.MapGet("/analytics/lookups/v2/engines/{engine}/components", (string engine, string document) =>
{
    var components = new JsonObject();
    foreach (var (id, component) in engines[engine]?["components"].AsObject() ?? new JsonObject())
    {
        if ((string)component["document"] == document)
        {
            components[id] = new JsonObject { ["name"] = component["name"].DeepClone(), ["category"] = component["category"].DeepClone() };
        }
    }
    return components.Count > 0 ? Results.Json(components) : Results.Text("Unknown document " + document, statusCode: 404);
});

app.MapPost("/analytics/engines/v2/calculations", async (HttpRequest request) =>
{
    try
    {
        JsonObject body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()).AsObject();
        string id = Guid.NewGuid().ToString("N");
        calculations[id] = body;
        return Results.Accepted(Url(request, "calculations/" + id + "/status"));
    }
    catch (Exception)
    {
        return Results.Text("The body is not a JSON object of calculation units", statusCode: 400);
    }
});

// The first poll answers Executing; later ones run every unit: a unit whose componentid is one of
// its engine's components gets a result whose id comes from the engine, the unit's id and body.
app.MapGet("/analytics/engines/v2/calculations/{id}/status", (string id, HttpRequest request, HttpResponse response) =>
{
    if (!calculations.TryGetValue(id, out JsonObject body))
    {
        return Results.Text("Unknown calculation " + id, statusCode: 404);
    }
    if (polls.AddOrUpdate(id, 1, (key, count) => count + 1) == 1)
    {
        response.Headers.CacheControl = "max-age=1";
        return Results.Json(new JsonObject { ["status"] = "Executing" });
    }
    var status = new JsonObject { ["status"] = "Failed" };
    foreach (var (engine, units) in body)
    {
        if (engines[engine] == null || units is not JsonObject || units.AsObject().Count == 0)
        {
            continue;
        }
        var unitStatuses = new JsonObject();
        foreach (var (unitId, unit) in units.AsObject())
        {
            string componentId = (string)unit?["componentid"] ?? "";
            JsonNode table = engines[engine]["components"][componentId]?["table"];
            if (table == null)
            {
                unitStatuses[unitId] = new JsonObject { ["status"] = "Failed", ["points"] = 0, ["error"] = $"Component {componentId} is not a {engine} component" };
                continue;
            }
            string resultId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(engine + unitId + unit.ToJsonString()))).Substring(0, 12);
            results[resultId] = table;
            unitStatuses[unitId] = new JsonObject { ["status"] = "Success", ["points"] = 1, ["result"] = Url(request, "results/" + resultId) };
        }
        status[engine] = unitStatuses;
        status["status"] = "Completed";
    }
    return Results.Json(status);
});

app.MapGet("/analytics/engines/v2/results/{id}", (string id) =>
{
    if (!results.TryGetValue(id, out JsonNode table))
    {
        return Results.Text("Unknown result " + id, statusCode: 404);
    }
    JsonNode answer = table.DeepClone();
    answer["definition"]["id"] = id;
    return Results.Json(new JsonObject { ["tables"] = new JsonObject { [id] = answer } });
});

app.Run();
