// Stand-in for the TorveVia account service, which can't be had here: a plain sign-in service on
// HttpListener that answers AccountClient's POSTs to <prefix>v1/auth/<action>, holding accounts
// and tokens in memory only. Start it with its prefix:
//   dotnet run --project stubs/AccountServer -- http://127.0.0.1:8765/
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

// Sessions and game sessions stay valid for a fixed time.
var lifetime = TimeSpan.FromHours(12);
var accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
var sessions = new Dictionary<string, (Account Account, DateTimeOffset Expires)>();
using var listener = new HttpListener();
listener.Prefixes.Add(args[0]);
listener.Start();
Console.WriteLine("Сервис аккаунтов слушает " + args[0]);
while (true)
{
    var context = await listener.GetContextAsync();
    (int Status, object? Body) answer;
    // Request bodies arrive chunked: JsonContent sends no length.
    try { answer = Answer(context.Request.Url!.AbsolutePath, context.Request.Headers["Authorization"], JsonNode.Parse(context.Request.InputStream)); }
    catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException)
    { answer = Refuse(400, "Неверный запрос."); }
    context.Response.StatusCode = answer.Status;
    if (answer.Body != null)
    {
        context.Response.ContentType = "application/json";
        await JsonSerializer.SerializeAsync(context.Response.OutputStream, answer.Body);
    }
    context.Response.Close();
}

(int, object?) Answer(string path, string? authorization, JsonNode? body)
{
    string Text(string key) => body?[key]?.GetValue<string>() ?? "";
    switch (path)
    {
        case "/v1/auth/register":
            var (nickname, password) = (Text("nickname"), Text("password"));
            if (nickname.Trim() == "" || password == "") return Refuse(400, "Укажи ник и пароль.");
            if (Text("repeat") != password) return Refuse(400, "Пароли не совпадают.");
            if (accounts.ContainsKey(nickname)) return Refuse(409, "Этот ник уже занят.");
            accounts[nickname] = new Account(nickname, password);
            return (200, new { nickname });
        case "/v1/auth/login":
            if (!accounts.TryGetValue(Text("nickname"), out var found) || found.Password != Text("password"))
                return Refuse(400, "Неверный ник или пароль.");
            var token = NewToken();
            var expiresAt = DateTimeOffset.UtcNow + lifetime;
            sessions[token] = (found, expiresAt);
            return (200, new { nickname = found.Nickname, token, expiresAt, skinPngBase64 = found.Skin });
    }
    // The remaining actions need a live session token.
    var bearer = authorization?.StartsWith("Bearer ") == true ? authorization["Bearer ".Length..] : "";
    if (!sessions.TryGetValue(bearer, out var session) || session.Expires <= DateTimeOffset.UtcNow)
        return Refuse(401, "Сессия истекла.");
    var account = session.Account;
    switch (path)
    {
        case "/v1/auth/profile":
            return (200, Profile(account));
        case "/v1/auth/skin":
            var png = Convert.FromBase64String(Text("png"));
            if (!png.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
                return Refuse(400, "Скин должен быть PNG-файлом.");
            account.Skin = Text("png");
            account.SkinModel = Text("model") == "slim" ? "slim" : "classic";
            return (200, Profile(account));
        case "/v1/auth/game-session":
            return (200, new { nickname = account.Nickname, uuid = account.Uuid, accessToken = NewToken(), expiresAt = DateTimeOffset.UtcNow + lifetime });
        case "/v1/auth/logout":
            sessions.Remove(bearer);
            return (204, null);
    }
    return Refuse(404, "Неизвестное действие.");
}

static (int, object?) Refuse(int status, string error) => (status, new { error });

static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

static object Profile(Account account) => new
{
    nickname = account.Nickname, skinPngBase64 = account.Skin, skinModel = account.SkinModel,
    registeredAt = account.RegisteredAt, playedSeconds = account.PlayedSeconds,
    wallet = new { status = "ready", balance = account.Balance, income = account.Income, expense = account.Expense, month = DateTimeOffset.UtcNow.ToString("yyyy-MM") }
};

sealed class Account(string nickname, string password)
{
    public string Nickname { get; } = nickname;
    public string Password { get; } = password;
    // The fixed id that game sessions carry as the player's UUID, 32 hex digits.
    public string Uuid { get; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset RegisteredAt { get; } = DateTimeOffset.UtcNow;
    public string? Skin { get; set; }
    public string SkinModel { get; set; } = "classic";
    // Play time and wallet figures; a new account starts at 0 and nothing here changes them.
    public long PlayedSeconds { get; }
    public long Balance { get; }
    public long Income { get; }
    public long Expense { get; }
}
