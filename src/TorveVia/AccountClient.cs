/*
 * Talks to the account web API named in account-service.json and keeps the signed-in session:
 * token, expiry, profile, skin and wallet figures. Sign-in and profile calls go through Send,
 * whose replies fill the public properties. Each successful session or profile update is saved to
 * an encrypted cache that the constructor restores. A 401 on an authenticated call, expiry or
 * logout ends in Clear, which wipes the properties and the cache. Wallet actions in local
 * development go through a bundled Python bridge process instead.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorveVia;

/// <summary>Client for the TorveVia account API.</summary>
public sealed class AccountClient
{
    private readonly string configPath;
    private readonly string cachePath;
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private string? token;
    private DateTimeOffset expires;
    public string? Nickname { get; private set; }
    public string? SkinPngBase64 { get; private set; }
    public DateTimeOffset? RegisteredAt { get; private set; }
    public long? PlayedSeconds { get; private set; }
    public string SkinModel { get; private set; } = "classic";
    public long? Balance { get; private set; }
    public long? MonthlyIncome { get; private set; }
    public long? MonthlyExpense { get; private set; }
    public string? WalletMonth { get; private set; }
    /// <summary>
    /// Decryption uses the current Windows user and the endpoint URL as entropy, matching
    /// SaveSession. A missing config file or blank baseUrl also makes this throw, so the cache is
    /// deleted. A session that decrypts but is past its expiry is cleared by Expire.
    /// </summary>
    public AccountClient(string data)
    {
        configPath = Path.Combine(data, "account-service.json");
        cachePath = Path.Combine(data, "account-session.bin");
        if (!File.Exists(cachePath))
            return;
        // The saved session is restored so a restarted helper still knows the player. A cache
        // that can't be read or decrypted (written for another baseUrl, or damaged) is dropped.
        try
        {
            using var doc = JsonDocument.Parse(ProtectedData.Unprotect(File.ReadAllBytes(cachePath),
                Encoding.UTF8.GetBytes(Endpoint()!.AbsoluteUri), DataProtectionScope.CurrentUser));
            ReadSession(doc.RootElement);
            Expire();
        }
        catch { Clear(); }
    }
    /// <summary>
    /// True only when the config file reads and names a valid endpoint; a missing file, bad JSON or
    /// rejected address gives false instead of throwing.
    /// </summary>
    public bool Configured
    {
        get
        {
            try { return Endpoint() != null; }
            catch { return false; }
        }
    }
    public static Uri? ValidateEndpoint(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "" || uri.AbsolutePath != "/")
            throw new ArgumentException("Неверный адрес сервиса аккаунтов.");
        var local = IPAddress.TryParse(uri.Host, out var address) && IPAddress.IsLoopback(address);
        if (uri.Scheme != "https" && !(uri.Scheme == "http" && local))
            throw new ArgumentException("Для сервиса аккаунтов требуется HTTPS.");
        return uri;
    }
    /// <summary>
    /// Read from disk on every call, so a config edit takes effect without a restart.
    /// </summary>
    private Uri? Endpoint()
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(configPath));
        return ValidateEndpoint(doc.RootElement.GetProperty("baseUrl").GetString());
    }
    public async Task Register(string nickname, string password, string repeat)
    { await Send("register", new { nickname, password, repeat }); }
    public async Task Login(string nickname, string password)
    {
        ReadSession(await Send("login", new { nickname, password }));
        SaveSession();
    }
    /// <summary>
    /// Nickname, token and expiresAt are required, or the lookup throws; the skin is kept only when
    /// it is a JSON string.
    /// </summary>
    private void ReadSession(JsonElement data)
    {
        // Profile and wallet figures from an earlier account must not carry over to the new session.
        PlayedSeconds = Balance = MonthlyIncome = MonthlyExpense = null;
        RegisteredAt = null;
        WalletMonth = null;
        SkinModel = "classic";
        Nickname = data.GetProperty("nickname").GetString();
        token = data.GetProperty("token").GetString();
        expires = data.GetProperty("expiresAt").GetDateTimeOffset();
        SkinPngBase64 = data.TryGetProperty("skinPngBase64", out var s) && s.ValueKind == JsonValueKind.String
            ? s.GetString() : null;
    }
    /// <summary>
    /// Used for both the profile and skin replies. A missing or null skinModel falls back to
    /// classic; a registeredAt that is not a date string throws.
    /// </summary>
    private void ReadProfile(JsonElement profile)
    {
        SkinPngBase64 = profile.TryGetProperty("skinPngBase64", out var s) && s.ValueKind == JsonValueKind.String
            ? s.GetString() : null;
        RegisteredAt = profile.TryGetProperty("registeredAt", out var r) ? r.GetDateTimeOffset() : null;
        PlayedSeconds = profile.TryGetProperty("playedSeconds", out var ps) && ps.ValueKind == JsonValueKind.Number ? ps.GetInt64() : null;
        SkinModel = profile.TryGetProperty("skinModel", out var sm) ? sm.GetString() ?? "classic" : "classic";
        ReadWallet(profile);
    }
    /// <summary>
    /// Writes to a uniquely named sibling and moves it over the cache, so the cache is either the
    /// old or the new whole ciphertext.
    /// </summary>
    private void SaveSession()
    {
        if (token == null)
            return;
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { nickname = Nickname, token, expiresAt = expires, skinPngBase64 = SkinPngBase64 });
        var encrypted = ProtectedData.Protect(payload, Encoding.UTF8.GetBytes(Endpoint()!.AbsoluteUri), DataProtectionScope.CurrentUser);
        var next = cachePath + "." + Guid.NewGuid().ToString("N");
        File.WriteAllBytes(next, encrypted);
        File.Move(next, cachePath, true);
    }
    /// <summary>
    /// A reply for a nickname other than the signed-in one is ignored. A 401 drops the local
    /// session and rethrows so the caller sees the expiry message.
    /// </summary>
    public async Task RefreshProfile()
    {
        try
        {
            var profile = await Send("profile", new { }, true);
            if (profile.GetProperty("nickname").GetString() == Nickname)
            { ReadProfile(profile); SaveSession(); }
        }
        catch (UnauthorizedAccessException)
        { Clear(); throw; }
    }
    /// <summary>
    /// The bridge returns the wallet on its own; wrapping it under a wallet key gives ReadWallet
    /// the shape it reads from a profile.
    /// </summary>
    public async Task RefreshLocalWallet(string projectRoot)
    {
        var data = await MediaAction(projectRoot, new { action = "wallet" });
        using var doc = JsonDocument.Parse(new JsonObject { ["wallet"] = JsonNode.Parse(data.GetProperty("wallet").GetRawText()) }.ToJsonString());
        ReadWallet(doc.RootElement);
    }
    /// <summary>
    /// All or nothing: unless status is ready and balance and income are non-negative whole
    /// numbers, every wallet field stays null. Status ready with balance 500 and income -1 leaves
    /// all four null; a missing or negative expense nulls only MonthlyExpense.
    /// </summary>
    private void ReadWallet(JsonElement profile)
    {
        Balance = MonthlyIncome = MonthlyExpense = null;
        WalletMonth = null;
        if (profile.TryGetProperty("wallet", out var w) && w.ValueKind == JsonValueKind.Object
            && w.TryGetProperty("status", out var status) && status.GetString() == "ready"
            && w.TryGetProperty("balance", out var b) && b.ValueKind == JsonValueKind.Number
            && b.TryGetInt64(out var balance) && balance >= 0
            && w.TryGetProperty("income", out var income) && income.ValueKind == JsonValueKind.Number
            && income.TryGetInt64(out var monthlyIncome) && monthlyIncome >= 0)
        {
            Balance = balance;
            MonthlyIncome = monthlyIncome;
            MonthlyExpense = w.TryGetProperty("expense", out var expense) && expense.ValueKind == JsonValueKind.Number
                && expense.TryGetInt64(out var monthlyExpense) && monthlyExpense >= 0
                ? monthlyExpense : null;
            WalletMonth = w.TryGetProperty("month", out var month) ? month.GetString() : null;
        }
    }
    /// <summary>
    /// Needs a live token, a loopback endpoint and local-development.json with enabled true. The
    /// request gets the token added and goes as one JSON document to the bridge script's standard
    /// input; standard output must hold one JSON reply with ok true, whose root is returned.
    /// </summary>
    public async Task<JsonElement> MediaAction(string projectRoot, object request)
    {
        Expire();
        if (token == null)
            throw new UnauthorizedAccessException("Войди в TorveVia.");
        var local = Path.Combine(projectRoot, "launcher", "data", "local-development.json");
        if (Endpoint()?.IsLoopback != true || !File.Exists(local) || !JsonDocument.Parse(File.ReadAllText(local)).RootElement.GetProperty("enabled").GetBoolean())
            throw new InvalidOperationException("Заработок в этой сборке доступен через локальный сервер TorveVia.");
        var body = JsonSerializer.SerializeToNode(request)!.AsObject();
        body["token"] = token;
        var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(projectRoot, "tools", "python", "python.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false, true),
            StandardOutputEncoding = new UTF8Encoding(false, true),
            StandardErrorEncoding = new UTF8Encoding(false, true)
        };
        start.ArgumentList.Add("-X");
        start.ArgumentList.Add("utf8");
        start.ArgumentList.Add(Path.Combine(projectRoot, "economy", "launcher_bridge.py"));
        using var child = System.Diagnostics.Process.Start(start) ?? throw new IOException("Не удалось открыть систему заработка.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        try
        {
            // Both output pipes are read before input is written, so the child never stalls on a
            // full pipe; closing input marks the end of the request.
            var output = child.StandardOutput.ReadToEndAsync(timeout.Token);
            var errors = child.StandardError.ReadToEndAsync(timeout.Token);
            await child.StandardInput.WriteAsync(body.ToJsonString());
            child.StandardInput.Close();
            await child.WaitForExitAsync(timeout.Token);
            var text = await output;
            await errors;
            // The limit is checked on the whole read text, counted in characters.
            if (text.Length > 262144)
                throw new IOException("Слишком большой ответ сервера.");

            using var doc = JsonDocument.Parse(text);
            if (!doc.RootElement.GetProperty("ok").GetBoolean())
                throw new InvalidOperationException(doc.RootElement.GetProperty("error").GetString());
            return doc.RootElement.Clone();
        }
        catch (OperationCanceledException)
        {
            // After the 60 second timeout the child is killed; the request may already have been
            // acted on, hence the hint to check requests before resending.
            if (!child.HasExited) child.Kill();
            throw new IOException("Сервер не ответил вовремя. Проверь «Мои заявки» перед повторной отправкой.");
        }
    }
    public async Task UploadSkin(byte[] png, string model)
    {
        try
        {
            ReadProfile(await Send("skin", new { png = Convert.ToBase64String(png), model }, true));
            SaveSession();
        }
        catch (UnauthorizedAccessException)
        { Clear(); throw; }
    }
    public async Task<MinecraftIdentity> GameSession()
    {
        Expire();
        if (token == null)
            throw new InvalidOperationException("Войди в TorveVia.");
        try
        {
            var result = await Send("game-session", new { }, true);
            return new MinecraftIdentity(
                result.GetProperty("nickname").GetString()!,
                result.GetProperty("uuid").GetString()!,
                result.GetProperty("accessToken").GetString()!,
                result.GetProperty("expiresAt").GetDateTimeOffset(),
                "TorveVia",
                new Uri(Endpoint()!, "yggdrasil/").AbsoluteUri);
        }
        catch (UnauthorizedAccessException)
        { Clear(); throw; }
    }
    /// <summary>
    /// The server is called only with a token, and the local session is cleared even when that call
    /// fails.
    /// </summary>
    public async Task Logout()
    {
        try { if (token != null) await Send("logout", new { }, true); }
        finally { Clear(); }
    }
    /// <summary>
    /// After Clear, expires is the default minimum, so on a signed-out client this is always true
    /// and just clears again.
    /// </summary>
    public void Expire()
    { if (DateTimeOffset.UtcNow >= expires) Clear(); }
    private void Clear()
    {
        Nickname = null;
        SkinPngBase64 = null;
        RegisteredAt = null;
        PlayedSeconds = MonthlyIncome = MonthlyExpense = Balance = null;
        WalletMonth = null;
        SkinModel = "classic";
        token = null;
        expires = default;
        if (File.Exists(cachePath))
            File.Delete(cachePath);
    }
    /// <summary>
    /// Posts JSON to v1/auth/&lt;action&gt; under the endpoint, adding the bearer token for
    /// authenticated calls. Transport errors and the 15 second timeout become user messages. A 401
    /// on an authenticated call becomes UnauthorizedAccessException, which callers use to clear the
    /// session; other failures take the body's error text when it is JSON, else a 429 or generic
    /// message. A 204 gives a default element; other bodies are cloned to outlive the document.
    /// </summary>
    private async Task<JsonElement> Send(string action, object body, bool authenticated = false)
    {
        var root = Endpoint() ?? throw new InvalidOperationException(
            "Сервер аккаунтов ещё не подключён. Вход и регистрация станут доступны после подключения.");
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(root, "v1/auth/" + action));
        request.Content = JsonContent.Create(body);
        if (authenticated) request.Headers.Authorization = new("Bearer", token);
        HttpResponseMessage response;
        try { response = await http.SendAsync(request); }
        catch (HttpRequestException)
        { throw new InvalidOperationException("Не удалось связаться с сервером аккаунтов. Попробуй позже."); }
        catch (TaskCanceledException)
        { throw new InvalidOperationException("Сервер аккаунтов не ответил вовремя."); }
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                if (authenticated && response.StatusCode == HttpStatusCode.Unauthorized)
                    throw new UnauthorizedAccessException("Сессия TorveVia истекла. Войди заново.");
                var message = response.StatusCode == HttpStatusCode.TooManyRequests ? "Слишком много попыток. Подожди минуту." : "Сервис аккаунтов временно недоступен.";
                try
                {
                    using var error = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                    if (error.RootElement.TryGetProperty("error", out var text))
                        message = text.GetString() ?? message;
                }
                catch (JsonException) { }
                throw new InvalidOperationException(message);
            }
            if (response.StatusCode == HttpStatusCode.NoContent)
                return default;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return doc.RootElement.Clone();
        }
    }
}
