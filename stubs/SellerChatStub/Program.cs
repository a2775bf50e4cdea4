// Stand-in for the outside services of the agent, for running and testing it on this machine: the
// seller chat (a realtime database over a websocket, protocol version 5, the part the agent
// uses), the seller API (token, seller info, products, invoices, sending to a buyer) and the bot
// engine. Under /stub/ it lets a buyer or the store write into a room, reads a room, and revokes
// the token, closes or drops the connections of a store. It is not the real service.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Everything the chat serves lives in one in-memory JSON tree, read and written under a lock,
// while the seller data, products, orders and bot login come from data.json beside the program. A
// socket client first gets a hello frame, then authenticates with a token from the cookie-checked
// token endpoint, which ties the connection to that seller's store. Only after that may it send
// listen queries: each one records the path and returns its current value and then an
// acknowledgement. Messages from the store API and from the /stub/ buyer and store endpoints go
// through Write, whose Set pushes each change to connections listening on that path or a path
// above it. Revoking a store removes its tokens and resets its open connections to unauthenticated
// with no listens.
var app = WebApplication.CreateBuilder(args).Build();
app.UseWebSockets();

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;
var tree = new JsonObject();
var tokens = new ConcurrentDictionary<string, string>();
var botTokens = new ConcurrentDictionary<string, bool>();
var connections = new ConcurrentDictionary<Connection, bool>();
long counter = 0;

JsonNode? Seller(string? cookies) =>
    data["sellers"]!.AsArray().FirstOrDefault(s => (string?)s!["cookies"] == cookies);

JsonNode? Get(string path)
{
    lock (tree)
    {
        JsonNode? node = tree;
        foreach (var seg in path.Split('/')) node = node?[seg];
        return node?.DeepClone();
    }
}

// Writes a value and pushes it to every connection listening on the path or above it.
async Task Set(string path, JsonNode value)
{
    lock (tree)
    {
        var segs = path.Split('/');
        var node = tree;
        foreach (var seg in segs[..^1]) node = node[seg] as JsonObject ?? (JsonObject)(node[seg] = new JsonObject());
        node[segs[^1]] = value.DeepClone();
    }
    await Task.WhenAll(connections.Keys.Where(c => c.Listens.Any(l => path == l || path.StartsWith(l + "/")))
        .Select(c => c.Send(new { t = "d", d = new { a = "d", b = new { p = path, d = value } } })));
}

// A message in a buyer's room, then the store's session node for that buyer.
async Task<JsonObject> Write(string store, string buyer, string sender, string senderType, JsonObject msg)
{
    var id = "m" + Interlocked.Increment(ref counter).ToString("D6");
    msg["chatId"] = id;
    msg["sender"] = sender;
    msg["senderType"] = senderType;
    msg["createdAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    msg["type"] ??= "TEXT";
    msg["text"] ??= new JsonObject { ["body"] = "" };
    await Set($"sellerChat/chatRooms/{buyer}_{store}/chats/{id}", msg);
    await Set($"sellerChat/storeChatSessions/{store}/sessions/{buyer}", new JsonObject
    {
        ["senderType"] = senderType,
        ["chat"] = new JsonObject { ["type"] = msg["type"]!.DeepClone(), ["text"] = msg["text"]!.DeepClone() }
    });
    return msg;
}

app.Map("/.ws", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }
    using var ws = await context.WebSockets.AcceptWebSocketAsync();
    var conn = new Connection(ws, context);
    connections[conn] = true;
    try
    {
        await conn.Send(new { t = "c", d = new { t = "h", d = new { ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), v = "5", h = context.Request.Host.ToString(), s = Guid.NewGuid().ToString("N") } } });
        string? text;
        while ((text = await conn.Receive()) != null)
        {
            var d = JsonNode.Parse(text)?["d"];
            var r = (int?)d?["r"];
            var body = d?["b"];
            switch ((string?)d?["a"])
            {
                case "auth":
                    conn.Store = tokens.GetValueOrDefault((string?)body?["cred"] ?? "");
                    await conn.Send(new { t = "d", d = new { r, b = new { s = conn.Store == null ? "invalid_token" : "ok", d = new { auth = new { store = conn.Store } } } } });
                    break;
                case "q":
                    var path = (string)body!["p"]!;
                    if (conn.Store == null)
                    {
                        await conn.Send(new { t = "d", d = new { r, b = new { s = "permission_denied", d = "Permission denied" } } });
                        break;
                    }
                    conn.Listens.Add(path);
                    await conn.Send(new { t = "d", d = new { a = "d", b = new { p = path, d = Get(path) } } });
                    await conn.Send(new { t = "d", d = new { r, b = new { s = "ok", d = new { } } } });
                    break;
            }
        }
    }
    catch (Exception e)
    {
        app.Logger.LogInformation("Connection ended: {0}", e.Message);
    }
    finally
    {
        connections.TryRemove(conn, out _);
    }
});

app.MapGet("/seller-api/chat/token", (HttpRequest req) =>
{
    var seller = Seller(req.Headers.Cookie);
    if (seller == null) return Results.Unauthorized();
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = (string)seller["storeId"]!;
    return Results.Json(new { token });
});

app.MapGet("/seller-api/store/{storeId}", (string storeId) =>
{
    var seller = data["sellers"]!.AsArray().FirstOrDefault(s => (string?)s!["storeId"] == storeId);
    return seller == null ? Results.NotFound() : Results.Json(new { data = new { name = (string?)seller["name"], storeId } });
});

app.MapGet("/seller-api/products/{productId}/{skuId}", (string productId, string skuId) =>
    data["products"]![productId] is JsonNode product ? Results.Json(new { data = product }) : Results.NotFound());

app.MapGet("/seller-api/orders/{orderId}", (string orderId) =>
    data["orders"]![orderId] is JsonNode order ? Results.Json(new { data = order }) : Results.NotFound());

app.MapPost("/seller-api/chat/{buyerId}/{kind}", async (string buyerId, string kind, HttpRequest req, JsonObject body) =>
{
    var seller = Seller(req.Headers.Cookie);
    if (seller == null) return Results.Unauthorized();
    var store = (string)seller["storeId"]!;
    var msg = kind == "image"
        ? new JsonObject { ["type"] = "IMAGE", ["image"] = new JsonObject { ["imagePath"] = body["imageUrl"]?.DeepClone() } }
        : new JsonObject { ["type"] = "TEXT", ["text"] = new JsonObject { ["body"] = body["text"]?.DeepClone() } };
    return Results.Json(await Write(store, buyerId, store, "STORE", msg));
});

app.MapPost("/stub/buyer/{storeId}/{buyerId}", async (string storeId, string buyerId, JsonObject msg) =>
    Results.Json(await Write(storeId, buyerId, buyerId, "CUSTOMER", msg)));

app.MapPost("/stub/store/{storeId}/{buyerId}", async (string storeId, string buyerId, JsonObject msg) =>
    Results.Json(await Write(storeId, buyerId, storeId, "STORE", msg)));

app.MapGet("/stub/room/{storeId}/{buyerId}", (string storeId, string buyerId) =>
    Results.Json((Get($"sellerChat/chatRooms/{buyerId}_{storeId}/chats") as JsonObject ?? new JsonObject())
        .OrderBy(m => m.Key).Select(m => m.Value)));

app.MapPost("/stub/{action}/{storeId}", async (string action, string storeId) =>
{
    foreach (var conn in connections.Keys.Where(c => c.Store == storeId))
    {
        switch (action)
        {
            case "revoke":
                foreach (var token in tokens.Where(t => t.Value == storeId)) tokens.TryRemove(token.Key, out _);
                conn.Store = null;
                conn.Listens.Clear();
                await conn.Send(new { t = "d", d = new { a = "ac", b = new { s = "expired_token", d = "Auth token is expired." } } });
                break;
            case "close":
                await conn.Close();
                break;
            case "drop":
                conn.Context.Abort();
                break;
            default:
                return Results.NotFound();
        }
    }
    return Results.Ok();
});

app.MapPost("/bot/login", (JsonObject body) =>
{
    if ((string?)body["username"] != (string?)data["bot"]!["username"] || (string?)body["password"] != (string?)data["bot"]!["password"])
        return Results.Unauthorized();
    var token = Guid.NewGuid().ToString("N");
    botTokens[token] = true;
    return Results.Json(new { token });
});

// The bot's answer is made from the text it gets.
app.MapPost("/bot/answer", (HttpRequest req, JsonObject body) =>
{
    if (!botTokens.ContainsKey(req.Headers.Authorization.ToString().Replace("Bearer ", "")))
        return Results.Unauthorized();
    return Results.Json(new { replies = new[] { $"Halo {body["user"]}, pesan \"{body["text"]}\" sudah kami terima." } });
});

app.Run();

class Connection(WebSocket ws, HttpContext context)
{
    private readonly SemaphoreSlim sending = new(1, 1);

    public HttpContext Context { get; } = context;
    public HashSet<string> Listens { get; } = new();
    public string? Store { get; set; }

    public async Task Send(object frame)
    {
        await sending.WaitAsync();
        try
        {
            await ws.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(frame)), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception)
        {
            // the connection is gone; its receive loop ends it
        }
        finally
        {
            sending.Release();
        }
    }

    public async Task Close()
    {
        await sending.WaitAsync();
        try
        {
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closed by server", CancellationToken.None);
        }
        finally
        {
            sending.Release();
        }
    }

    // The next text frame, or null when the client closes.
    public async Task<string?> Receive()
    {
        var buffer = new byte[8192];
        using var ms = new MemoryStream();
        while (true)
        {
            var result = await ws.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                if (ws.State == WebSocketState.CloseReceived) await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                return null;
            }
            ms.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return Encoding.UTF8.GetString(ms.ToArray());
        }
    }
}
