/*
 * Runs a line-based JSON helper: each line on standard input is one request with an id and an
 * action, and every reply or event goes out as one JSON line on standard output. Account actions
 * go to AccountClient, settings to LauncherService, and launching to NativeGame. After most
 * actions the reply carries a snapshot of account and launcher state. A start with four arguments
 * runs only a network self-test.
 */
using System.Text;
using System.Text.Json;
using TorveVia;

static async Task Run(string[] args)
{
    // UTF-8 without a byte order mark both ways, so no BOM bytes precede the first JSON line and
    // non-ASCII messages cross the pipe intact.
    var utf8 = new UTF8Encoding(false);
    Console.OutputEncoding = utf8;
    Console.InputEncoding = utf8;
    // With exactly four arguments, the first being the flag, the other three go to the check; its
    // trace lines go to standard error so standard output holds only the result.
    if (args.Length == 4 && args[0] == "--network-self-test")
    {
        Console.WriteLine(await NetworkCompatibility.Ensure(
            args[1], args[2], args[3],
            t => Console.Error.WriteLine(t),
            CancellationToken.None));
        return;
    }
    // Any other start takes args[0] as the project root. With no arguments the root is found
    // from the app folder, as the launcher front end installs it.
    var service = new LauncherService(args.Length > 0 ? args[0] : LauncherService.LocateProject());
    var account = new AccountClient(service.Data);
    var game = new NativeGame(service);
    var gate = new object();
    // The lock keeps each message on its own whole line when the Started event or progress
    // callbacks write from other threads while the loop is replying.
    void Send(object value)
    { lock (gate) Console.WriteLine(JsonSerializer.Serialize(value)); }
    game.Started += () => Send(new { type = "game-started" });
    while (true)
    {
        var line = await Console.In.ReadLineAsync();
        if (line == null)
            break;
        // Starts at 0 so a line that fails to parse, or has no id, still gets an error reply, sent
        // with id 0.
        var id = 0;
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            id = root.GetProperty("id").GetInt32();
            string Str(string key) => root.GetProperty(key).GetString() ?? "";
            switch (root.GetProperty("action").GetString())
            {
                case "profile":
                    if (account.Nickname != null)
                        await account.RefreshProfile();
                    break;
                case "login":
                    await account.Login(Str("nickname"), Str("password"));
                    await account.RefreshProfile();
                    break;
                // Registration is followed by a sign-in with the same credentials, so the reply
                // already carries the new profile.
                case "register":
                    await account.Register(Str("nickname"), Str("password"), Str("repeat"));
                    await account.Login(Str("nickname"), Str("password"));
                    await account.RefreshProfile();
                    break;
                case "logout":
                    await account.Logout();
                    break;
                case "skin":
                    await account.UploadSkin(Convert.FromBase64String(Str("png")), "classic");
                    break;
                case "settings":
                    service.SaveSettings(new LauncherSettings
                    {
                        MemoryMb = root.GetProperty("memory").GetInt32(),
                        Server = "torvevia.example:25565",
                        JoinServer = true
                    });
                    break;
                case "play":
                    if (game.Running)
                        throw new InvalidOperationException("Игра уже запущена.");
                    var session = await account.GameSession();
                    // The request is answered before launching. The outcome then comes as progress
                    // events, an optional game-error and a final game-exit, and continue skips the
                    // shared state reply below.
                    Send(new { id, ok = true, result = new { started = true } });
                    try
                    {
                        await game.Launch(session, new Progress<(int, string)>(p =>
                            Send(new { type = "progress", value = p.Item1, text = p.Item2 })),
                            CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        Send(new { type = "game-error", text = ex.Message });
                    }
                    Send(new { type = "game-exit" });
                    continue;
                default:
                    throw new InvalidOperationException("Неизвестное действие.");
            }
            Send(new
            {
                id,
                ok = true,
                result = new
                {
                    nickname = account.Nickname,
                    skinPng = account.SkinPngBase64,
                    skinModel = account.SkinModel,
                    balance = account.Balance,
                    monthlyIncome = account.MonthlyIncome,
                    monthlyExpense = account.MonthlyExpense,
                    registeredAt = account.RegisteredAt,
                    playedSeconds = account.PlayedSeconds,
                    memory = service.Settings.MemoryMb,
                    installed = service.Installed
                }
            });
        }
        catch (Exception ex)
        {
            Send(new { id, ok = false, error = ex.Message });
        }
    }
}

await Run(args);
