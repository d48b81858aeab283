// Stands in for the vendor portal that CalraNo.evvera's AHWebServicesBase talks to (firmware catalogue
// and downloads, IP tester cloud presets, API login, log inbox). A plain HTTP test server on loopback that
// serves what is in its data folder; the inbox and the issued tokens live in memory.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Portal;

public static class PortalServer
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Options: --urls (default http://127.0.0.1:5080), --data (default the data folder beside the program).</summary>
    public static WebApplication Build(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] is null)
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        string data = Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data"));
        string firmwareDir = Path.Combine(data, "firmware");
        ConcurrentDictionary<string, (string User, DateTime ValidUntil)> tokens = new();
        List<JsonObject> inbox = new();

        WebApplication app = builder.Build();
        app.MapMethods("/", ["GET", "HEAD"], () => "Portal stand-in");

        app.MapGet("/api/ip-tester/presets", () => Results.Json(new JsonObject
        {
            ["data"] = new JsonArray(Directory.GetFiles(Path.Combine(data, "presets"), "*.json").Order()
                .Select(f => JsonNode.Parse(File.ReadAllText(f))).ToArray())
        }));

        // Each folder under firmware/ is one article: its article.json, whose firmware entries name a file
        // in the folder; extension, size and download link come from that file.
        app.MapGet("/api/v1/customer-dlc/downloads/firmware", (HttpRequest req) =>
        {
            List<JsonObject> articles = new();
            foreach (string dir in Directory.GetDirectories(firmwareDir).Order())
            {
                JsonObject article = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "article.json")))!.AsObject();
                foreach (JsonObject fw in article["firmware"]?.AsArray().OfType<JsonObject>() ?? [])
                {
                    string file = (string)fw["file"]!;
                    long size = new FileInfo(Path.Combine(dir, file)).Length;
                    fw["fileExtension"] = Path.GetExtension(file);
                    fw["fileSizeBytes"] = size;
                    fw["fileSizeDisplayName"] = $"{size / 1024.0:0.#} KB";
                    fw["downloadLink"] = $"{req.Scheme}://{req.Host}/downloads/{Uri.EscapeDataString(Path.GetFileName(dir))}/{Uri.EscapeDataString(file)}";
                }
                articles.Add(article);
            }
            (List<JsonObject> page, int total) = Query(articles, req.Query["query"], "numItems");
            JsonObject items = new();
            foreach (JsonObject article in page)
                items[(string?)article["articleNumber"] ?? ""] = article;
            return Results.Json(new JsonObject { ["data"] = new JsonObject { ["data"] = items, ["totalRecords"] = total } });
        });

        app.MapGet("/downloads/{article}/{file}", (string article, string file) =>
        {
            string path = Path.Combine(firmwareDir, Path.GetFileName(article), Path.GetFileName(file));
            return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        });

        // Accounts are the pairs of users.json ({"username": "password"}).
        app.MapPost("/api-login", async (HttpRequest req) =>
        {
            JsonObject? body = await req.ReadFromJsonAsync<JsonObject>();
            string? user = (string?)body?["username"];
            JsonObject users = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "users.json")))!.AsObject();
            if (user is null || (string?)users[user] is not { } password || password != (string?)body!["password"])
                return Results.Json(new JsonObject { ["message"] = "Invalid username or password" }, statusCode: 401);
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = (user, DateTime.UtcNow.AddHours(1));
            return Results.Json(new JsonObject { ["token"] = token, ["expires_in"] = 3600 });
        });

        string? UserOf(HttpRequest req)
        {
            string auth = req.Headers.Authorization.ToString();
            return auth.StartsWith("Bearer ") && tokens.TryGetValue(auth[7..], out var t) && t.ValidUntil > DateTime.UtcNow ? t.User : null;
        }
        IResult Unauthorized() => Results.Json(new JsonObject { ["message"] = "Unauthorized" }, statusCode: 401);

        app.MapPost("/api/v1/supplier/belrito-data", async (HttpRequest req) =>
        {
            if (UserOf(req) is not { } user) return Unauthorized();
            JsonObject? body = await req.ReadFromJsonAsync<JsonObject>();
            if ((string?)body?["dataCategory"] is not { Length: > 0 } category || body["data"] is not JsonObject values)
                return Results.Json(new JsonObject { ["message"] = "dataCategory and data are required" }, statusCode: 400);
            JsonObject item = new()
            {
                ["id"] = Guid.NewGuid().ToString("N"), ["dataCategory"] = category, ["createdBy"] = user,
                ["createdAt"] = DateTime.UtcNow.ToString("O"), ["data"] = values.DeepClone()
            };
            lock (inbox) inbox.Add(item);
            return Results.Json(new JsonObject { ["data"] = item.DeepClone() }, statusCode: 201);
        });

        app.MapGet("/api/v1/supplier/belrito-data", (HttpRequest req) =>
        {
            if (UserOf(req) is null) return Unauthorized();
            List<JsonObject> page; int total;
            lock (inbox) (page, total) = Query(inbox, req.Query["query"], "rows");
            return Results.Json(new JsonObject { ["data"] = new JsonObject { ["data"] = new JsonArray(page.Select(i => i.DeepClone()).ToArray()), ["totalRecords"] = total } });
        });

        app.MapDelete("/api/v1/supplier/belrito-data/{id}", (HttpRequest req, string id) =>
        {
            if (UserOf(req) is null) return Unauthorized();
            lock (inbox) return inbox.RemoveAll(i => (string?)i["id"] == id) > 0 ? Results.NoContent() : Results.NotFound();
        });

        return app;
    }

    /// <summary>
    /// Applies the portal query ({"first", countName, "filters": {field: {"value": v or [v...]}}}): keeps the
    /// items whose field equals the value (or one of them), then skips first and takes countName if set.
    /// </summary>
    private static (List<JsonObject> Page, int Total) Query(IEnumerable<JsonObject> items, string? queryJson, string countName)
    {
        using JsonDocument query = JsonDocument.Parse(string.IsNullOrEmpty(queryJson) ? "{}" : queryJson);
        JsonElement root = query.RootElement;
        List<JsonObject> matches = items.ToList();
        if (root.TryGetProperty("filters", out JsonElement filters) && filters.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty filter in filters.EnumerateObject())
            {
                JsonElement value = filter.Value.GetProperty("value");
                List<string?> wanted = value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().Select(v => v.GetString()).ToList() : [value.GetString()];
                matches = matches.Where(i => wanted.Contains(i[filter.Name]?.ToString())).ToList();
            }
        int first = root.TryGetProperty("first", out JsonElement f) && f.ValueKind == JsonValueKind.Number ? f.GetInt32() : 0;
        IEnumerable<JsonObject> page = matches.Skip(first);
        if (root.TryGetProperty(countName, out JsonElement n) && n.ValueKind == JsonValueKind.Number)
            page = page.Take(n.GetInt32());
        return (page.ToList(), matches.Count);
    }
}
