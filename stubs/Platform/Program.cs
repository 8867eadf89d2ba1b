// Stand-in for the boxes' cloud platform (a sign-in service and a server that commands
// gateway boxes, which cannot be had here). Serves the same HTTP API and WebSocket the
// program talks to, on the data in data.json (read at start, changed in memory only).
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

// The program strips every backslash from answers before parsing: never escape non-ASCII.
var json = new JsonSerializerOptions
{
    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    IncludeFields = true,
    PropertyNameCaseInsensitive = true,
};
var data = JsonSerializer.Deserialize<Data>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), json)!;
var aesKey = Encoding.ASCII.GetBytes(data.aes_key);
var tokens = new ConcurrentDictionary<string, (string User, DateTime Expires)>();

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
app.UseWebSockets();
app.Use(async (ctx, next) =>
{
    await next();
    var ok = ctx.Items.TryGetValue("ok", out var o) ? o : null;
    Log($"{ctx.Request.Method} {ctx.Request.Path} success={(ok is bool b ? (b ? "true" : "false") : "-")} status={ctx.Response.StatusCode}");
});

app.MapPost("/origin-api/oauth/token/login", async (HttpContext ctx) =>
{
    var b = await Body(ctx);
    if (b == null) return Answer(ctx, false, "请求格式错误");
    var user = data.users.FirstOrDefault(u => u.name == Text(b.Value, "key_id"));
    if (user == null || Decrypt(Text(b.Value, "key_secret")) != user.password)
        return Answer(ctx, false, "用户名或密码错误");
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    tokens[token] = (user.name, DateTime.UtcNow.AddSeconds(data.token_expire));
    return Answer(ctx, true, "ok", new { token, expire = data.token_expire });
});

Api("/origin-api/organization/project/getVisibleProjectList", (user, b) =>
    (true, "ok", data.projects.Where(p => user.projects.Contains(p.id))
        .Select(p => new { p.id, p.name, device_num = data.boxes.Count(x => x.project == p.id) }).ToList()));

Api("/origin-api/business/gateway/box/getVboxList", (user, b) =>
{
    // resource_ids: an array of project ids (text or numbers); absent means all visible projects.
    var ids = b.TryGetProperty("resource_ids", out var r) ? Texts(r) : user.projects;
    return (true, "ok", data.boxes.Where(x => ids.Contains(x.project) && user.projects.Contains(x.project))
        .Select(x => new { x.vbox_id, x.name, resource_id = x.project }).ToList());
});

Api("/origin-api/business/gateway/variant/getVariantList", (user, b) =>
{
    var project = Text(b, "resource_id");
    if (project == null || !user.projects.Contains(project)) return (false, "项目不存在或无权访问", null);
    int size = int.TryParse(Text(b, "pagesize"), out var s) && s > 0 ? s : 10000;
    int num = int.TryParse(Text(b, "pagenum"), out var n) && n > 0 ? n : 1;
    var boxes = data.boxes.Where(x => x.project == project).Select(x => x.vbox_id).ToList();
    var list = data.variables.Where(v => boxes.Contains(v.vbox_id)).Skip((num - 1) * size).Take(size)
        .Select(v => new { v.id, v.vbox_id, v.name, v.date_type, v.iswriteable }).ToList();
    return (true, "ok", new { list });
});

Api("/origin-api/business/gateway/variant/writeVariantValue", (user, b) =>
{
    string? project = Text(b, "project_id"), box = Text(b, "vbox_id");
    if (!b.TryGetProperty("params", out var p) || p.ValueKind != JsonValueKind.String) return (false, "参数格式错误", null);
    JsonElement items;
    try { items = JsonDocument.Parse(p.GetString()!).RootElement; } catch (JsonException) { return (false, "参数格式错误", null); }
    if (items.ValueKind != JsonValueKind.Array) return (false, "参数格式错误", null);
    bool boxOk = project != null && user.projects.Contains(project)
        && data.boxes.Any(x => x.vbox_id == box && x.project == project);
    var changes = new List<(Variable Var, string Value)>();
    foreach (var it in items.EnumerateArray())
    {
        string? id = Text(it, "tag_id"), value = Text(it, "tag_v");
        var v = boxOk ? data.variables.FirstOrDefault(x => x.vbox_id == box && x.id.ToString(CultureInfo.InvariantCulture) == id) : null;
        if (v == null || !v.iswriteable || value == null) return (false, "变量不可写", null);
        changes.Add((v, value));
    }
    lock (data) foreach (var (v, value) in changes) { v.value = value; v.good = true; }
    return (true, "ok", null);
});

app.Map("/ws/v1/websocket", async (HttpContext ctx) =>
{
    var user = TokenUser(ctx.Request.Query["token"].ToString());
    if (user == null) { ctx.Items["ok"] = false; ctx.Response.StatusCode = 401; return; }
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Items["ok"] = false; ctx.Response.StatusCode = 400; return; }
    ctx.Items["ok"] = true;
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    Log($"WS open user={user.name}");
    var buf = new byte[8192];
    var msg = new MemoryStream();
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            var r = await ws.ReceiveAsync(buf, ctx.RequestAborted);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                break;
            }
            if (msg.Length < 1 << 20) msg.Write(buf, 0, r.Count);
            if (!r.EndOfMessage) continue;
            var text = msg.ToArray();
            msg.SetLength(0);
            var answer = r.MessageType == WebSocketMessageType.Text ? Snapshot(user, text) : null;
            Log($"WS message success={(answer != null ? "true" : "false")}");
            if (answer != null)
                await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(answer, json), WebSocketMessageType.Text, true, ctx.RequestAborted);
        }
    }
    catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    Log($"WS closed user={user.name}");
});

app.MapFallback((HttpContext ctx) => { ctx.Response.StatusCode = 404; return Answer(ctx, false, "接口不存在"); });
app.Lifetime.ApplicationStarted.Register(() => Log($"listening on {string.Join(", ", app.Urls)}"));
app.Run();

// {"VB01":[1001,1002],...} -> {"vars":{"VB01":{"1001":{"value":..,"time":..,"good":..}}}}; null when malformed.
object? Snapshot(User user, byte[] text)
{
    JsonElement root;
    try { root = JsonDocument.Parse(text).RootElement; } catch (JsonException) { return null; }
    if (root.ValueKind != JsonValueKind.Object) return null;
    var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    var vars = new Dictionary<string, Dictionary<string, object>>();
    lock (data)
        foreach (var prop in root.EnumerateObject())
        {
            var box = data.boxes.FirstOrDefault(x => x.vbox_id == prop.Name && user.projects.Contains(x.project));
            if (box == null) continue;
            var values = new Dictionary<string, object>();
            foreach (var id in Texts(prop.Value))
            {
                var v = data.variables.FirstOrDefault(x => x.vbox_id == box.vbox_id && x.id.ToString(CultureInfo.InvariantCulture) == id);
                if (v != null) values[id] = new { v.value, time = now, v.good };
            }
            if (values.Count > 0) vars[box.vbox_id] = values;
        }
    return new { vars };
}

void Api(string path, Func<User, JsonElement, (bool Ok, string Msg, object? Data)> handler) =>
    app.MapPost(path, async (HttpContext ctx) =>
    {
        var h = ctx.Request.Headers.Authorization.ToString();
        var user = h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? TokenUser(h[7..].Trim()) : null;
        if (user == null) return Answer(ctx, false, "token无效或已过期");
        var b = await Body(ctx);
        if (b == null) return Answer(ctx, false, "请求格式错误");
        var (ok, msg, d) = handler(user, b.Value);
        return Answer(ctx, ok, msg, d);
    });

User? TokenUser(string? token)
{
    if (string.IsNullOrEmpty(token) || !tokens.TryGetValue(token, out var t)) return null;
    if (t.Expires > DateTime.UtcNow) return data.users.First(u => u.name == t.User);
    tokens.TryRemove(token, out _);
    return null;
}

IResult Answer(HttpContext ctx, bool ok, string msg, object? d = null)
{
    ctx.Items["ok"] = ok;
    return Results.Json(d == null ? new { success = ok, msg } : new { success = ok, msg, data = d }, json);
}

// key_secret = Base64(AES-128-ECB/PKCS7(UTF-8 password)); anything undecodable gives null.
string? Decrypt(string? secret)
{
    try
    {
        using var aes = Aes.Create();
        aes.Key = aesKey;
        return Encoding.UTF8.GetString(aes.DecryptEcb(Convert.FromBase64String(secret ?? ""), PaddingMode.PKCS7));
    }
    catch (Exception e) when (e is FormatException or CryptographicException) { return null; }
}

static async Task<JsonElement?> Body(HttpContext ctx)
{
    try
    {
        using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
        return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
    }
    catch (JsonException) { return null; }
}

// A member as text: strings as they are, numbers and booleans as written.
static string? Text(JsonElement o, string name) =>
    o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) ? Scalar(v) : null;

static string? Scalar(JsonElement v) => v.ValueKind switch
{
    JsonValueKind.String => v.GetString(),
    JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.GetRawText(),
    _ => null,
};

// An array of texts or numbers (a single one also counts) as a list of texts.
static List<string> Texts(JsonElement v) => v.ValueKind == JsonValueKind.Array
    ? v.EnumerateArray().Select(Scalar).OfType<string>().ToList()
    : Scalar(v) is string s ? new List<string> { s } : new List<string>();

static void Log(string line) =>
    Console.WriteLine($"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} {line}");

class Data
{
    public string aes_key = "";
    public int token_expire = 7200;
    public List<User> users = new();
    public List<Project> projects = new();
    public List<Box> boxes = new();
    public List<Variable> variables = new();
}
class User { public string name = "", password = ""; public List<string> projects = new(); }
class Project { public string id = "", name = ""; }
class Box { public string vbox_id = "", name = "", project = ""; }
class Variable
{
    public long id = 0;
    public string vbox_id = "", name = "", date_type = "", value = "";
    public bool iswriteable = false, good = false;
}
