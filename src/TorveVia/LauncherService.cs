/*
 * Manages the modpack's client instance on disk and hands launching to the Prism executable under
 * launcher/backend. The constructor reads and checks pack.lock.json and the saved settings.
 * InstallAsync builds or repairs the instance from the lock file, VerifyAsync checks it, and
 * OpenPrism writes the instance and Prism config files before starting Prism against the launcher
 * data folder. Settings is shared state that SaveSettings and installs write into instance.cfg.
 * SaveSettings, InstallAsync and PrepareBackendSettings refuse to run while this Prism executable
 * is running.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace TorveVia;

public sealed class LauncherService
{
    /// <summary>
    /// Names the instance folder under data/instances and is what Prism is told to launch.
    /// </summary>
    public const string InstanceId = "TorveVia-TechnoMagic";
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    public string ProjectRoot { get; }
    public string Root => Path.Combine(ProjectRoot, "launcher");
    public string Data => Path.Combine(Root, "data");
    public string Instance => Path.Combine(Data, "instances", InstanceId);
    public string PackRoot => Path.Combine(ProjectRoot, "packs", "TechnoMagic-Optimized-1.21.1");
    public string Prism => Path.Combine(Root, "backend", "prism", "prismlauncher.exe");
    public string LogFile => Path.Combine(Root, "logs", "launcher.log");
    public PackInfo Pack { get; }
    public LauncherSettings Settings { get; private set; }

    /// <summary>
    /// The folders are created before LoadSettings because a bad settings file is logged into the
    /// logs folder.
    /// </summary>
    public LauncherService(string projectRoot)
    {
        ProjectRoot = Path.GetFullPath(projectRoot);
        Pack = JsonSerializer.Deserialize<PackInfo>(File.ReadAllText(Path.Combine(PackRoot, "pack.lock.json")))
            ?? throw new InvalidDataException("Не найден состав сборки.");
        if (Pack.Minecraft != "1.21.1" || Pack.NeoForge != "21.1.262")
            throw new InvalidDataException("Неподдерживаемая версия сборки.");
        Directory.CreateDirectory(Data);
        Directory.CreateDirectory(Path.Combine(Root, "logs"));
        Settings = LoadSettings();
    }

    /// <summary>
    /// Walks up from the app folder to the first ancestor holding the pack lock file, then tries
    /// one fixed fallback folder before failing.
    /// </summary>
    public static string LocateProject()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "packs", "TechnoMagic-Optimized-1.21.1", "pack.lock.json"))) return d.FullName;
        if (Directory.Exists(@"D:\TorveVia\packs\TechnoMagic-Optimized-1.21.1")) return @"D:\TorveVia";
        throw new DirectoryNotFoundException("Не найдена сборка TorveVia. Разместите лаунчер в папке D:\\TorveVia\\launcher\\app.");
    }

    /// <summary>
    /// A missing, unreadable or invalid file yields defaults and a log line instead of an
    /// exception.
    /// </summary>
    private LauncherSettings LoadSettings()
    {
        var path = Path.Combine(Data, "launcher-settings.json");
        if (!File.Exists(path)) return new();
        try
        {
            var loaded = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path)) ?? new();
            ValidateSettings(loaded); return loaded;
        }
        catch { Log("Сохранённые настройки не прочитаны. Используются стандартные значения."); return new(); }
    }

    /// <summary>
    /// Memory must be 3072–8192 MB inclusive. The server is parsed as a tcp URI, which has no
    /// default port, so it needs host:port: host:25565 passes, host alone gets port -1 and fails,
    /// and host:25565/x fails on its path.
    /// </summary>
    public static void ValidateSettings(LauncherSettings settings)
    {
        if (settings.MemoryMb is < 3072 or > 8192) throw new ArgumentException("Выберите от 3 до 8 ГБ памяти.");
        if (settings.Server.Any(char.IsWhiteSpace) || settings.Server.Length > 253 ||
            !Uri.TryCreate("tcp://" + settings.Server, UriKind.Absolute, out var endpoint) ||
            endpoint.HostNameType == UriHostNameType.Unknown || endpoint.Port is < 1 or > 65535 ||
            endpoint.AbsolutePath != "/" || endpoint.UserInfo != "" || endpoint.Query != "" || endpoint.Fragment != "")
            throw new ArgumentException("Укажите адрес сервера в формате адрес:порт.");
    }

    /// <summary>
    /// Validation precedes the write, and Settings is replaced before instance.cfg is rewritten so
    /// the new memory value lands in it.
    /// </summary>
    public void SaveSettings(LauncherSettings settings)
    {
        if (IsPrismRunning()) throw new InvalidOperationException("Закройте Prism и Minecraft перед изменением настроек запуска.");
        ValidateSettings(settings);
        AtomicWrite(Path.Combine(Data, "launcher-settings.json"), JsonSerializer.Serialize(settings, Json));
        Settings = settings;
        if (Installed) WriteInstanceSettings(Instance);
        Log($"Настройки сохранены: память {settings.MemoryMb} МБ.");
    }

    /// <summary>
    /// The marker is written after the rest of the instance, so its presence means the instance was
    /// completed by this launcher.
    /// </summary>
    public bool Installed => File.Exists(Path.Combine(Instance, "torvevia-owned.json"));
    /// <summary>
    /// A non-blank descriptionUrl in website.json wins but must be https without user info, or this
    /// throws; otherwise the built local site page is returned as a file URI.
    /// </summary>
    public Uri DescriptionUri()
    {
        var configured = Path.Combine(Data, "website.json");
        if (File.Exists(configured))
            using (var raw = JsonDocument.Parse(File.ReadAllText(configured)))
                if (raw.RootElement.TryGetProperty("descriptionUrl", out var value) &&
                    value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()))
                {
                    if (!Uri.TryCreate(value.GetString(), UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.UserInfo != "")
                        throw new InvalidDataException("Для страницы сборки укажите HTTPS-адрес сайта.");
                    return uri;
                }
        var local = Path.Combine(ProjectRoot, "site", "dist", "index.html");
        if (!File.Exists(local)) throw new FileNotFoundException("Не найдена страница описания сборки.", local);
        return new(local);
    }

    /// <summary>
    /// Replaces the data folder's access list with one that ignores inherited rules and grants full
    /// control only to the current user, SYSTEM and Administrators, passed down to every subfolder
    /// and file.
    /// </summary>
    public void SecureAccountFolder()
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        var sids = new[]
        {
            WindowsIdentity.GetCurrent().User ?? throw new InvalidOperationException("Не определён пользователь Windows."),
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
        };
        foreach (var sid in sids)
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(Data).SetAccessControl(security);
    }

    /// <summary>
    /// Accepts only a bare .jar name: ../x.jar fails because Path.GetFileName returns x.jar, which
    /// differs from the input, and C:x.jar fails on the colon.
    /// </summary>
    public static string SafeModPath(string directory, string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name != Path.GetFileName(name) || name.Contains(':') ||
            name.Contains('/') || name.Contains('\\') || !name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Недопустимое имя файла мода.");
        return Path.Combine(directory, name);
    }

    /// <summary>
    /// A missing file counts as a mismatch; otherwise the SHA-512 hex is compared
    /// case-insensitively.
    /// </summary>
    public static async Task<bool> Matches(string path, string expected, CancellationToken token = default)
    {
        if (!File.Exists(path)) return false;
        await using var file = File.OpenRead(path);
        var actual = Convert.ToHexString(await SHA512.HashDataAsync(file, token));
        return actual.Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A fresh install is built in a uniquely named staging folder and moved into place only at the
    /// end, so Instance never holds a half-built profile; a repair works in the existing folder. A
    /// folder at Instance without the marker is refused rather than touched.
    /// </summary>
    public async Task InstallAsync(IProgress<(int percent, string status)> progress, CancellationToken token)
    {
        if (IsPrismRunning()) throw new InvalidOperationException("Закройте Prism и Minecraft перед установкой или восстановлением.");
        SecureAccountFolder();
        Directory.CreateDirectory(Path.Combine(Data, "instances"));
        if (Directory.Exists(Instance) && !Installed) throw new IOException("Папка профиля уже существует и не принадлежит TorveVia. Её файлы сохранены.");
        var target = Installed ? Instance : Path.Combine(Data, "instances", ".torvevia-install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(target, ".minecraft", "mods"));
        var mods = Pack.Mods.Where(m => m.InstallClient).ToList();
        try
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.UserAgent.ParseAdd("TorveViaLauncher/0.1");
            for (var i = 0; i < mods.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                var mod = mods[i];
                // Percent comes from the index: mod 3 of 40 reports 3*100/40 = 7. With no mods the
                // loop body never runs, so there is no division by zero.
                progress.Report((i * 100 / mods.Count, "Проверка: " + mod.Name));
                if (!mod.Hashes.TryGetValue("sha512", out var expected) || expected.Length != 128)
                    throw new InvalidDataException("Не задана контрольная сумма: " + mod.Name);
                var dest = SafeModPath(Path.Combine(target, ".minecraft", "mods"), mod.File);
                // A matching file is kept. Otherwise the pack's local copy is used when it
                // matches, else the mod is downloaded; either way it lands in a temp file that
                // must match before replacing the target.
                if (await Matches(dest, expected, token)) continue;
                var temp = dest + ".partial-" + Guid.NewGuid().ToString("N");
                var source = SafeModPath(Path.Combine(PackRoot, "client", "mods"), mod.File);
                if (await Matches(source, expected, token))
                {
                    await using var input = File.OpenRead(source);
                    await using var output = new FileStream(temp, FileMode.CreateNew);
                    await input.CopyToAsync(output, token);
                }
                else
                {
                    // Downloads are limited to https from one fixed host.
                    if (!Uri.TryCreate(mod.Url, UriKind.Absolute, out var download) ||
                        download.Scheme != "https" || download.Host != "cdn.modrinth.com")
                        throw new InvalidDataException("Недопустимый источник загрузки мода.");
                    progress.Report((i * 100 / mods.Count, "Загрузка: " + mod.Name));
                    await using var input = await http.GetStreamAsync(download, token);
                    await using var output = new FileStream(temp, FileMode.CreateNew);
                    await input.CopyToAsync(output, token);
                }
                if (!await Matches(temp, expected, token)) throw new InvalidDataException("Контрольная сумма не совпала: " + mod.Name);
                File.Move(temp, dest, true);
            }
            var config = Path.Combine(target, ".minecraft", "config");
            Directory.CreateDirectory(config);
            // These configs and options.txt are written only when absent, so a repair keeps the
            // player's own edits.
            foreach (var name in new[] { "lithium.properties", "modernfix-mixins.properties" })
            {
                var src = Path.Combine(PackRoot, "client", "config", name);
                var dst = Path.Combine(config, name);
                if (File.Exists(src) && !File.Exists(dst)) File.Copy(src, dst);
            }
            var options = Path.Combine(target, ".minecraft", "options.txt");
            if (!File.Exists(options)) await File.WriteAllTextAsync(options,
                PerformanceDefaults.Options, token);
            AtomicWrite(Path.Combine(target, "mmc-pack.json"), JsonSerializer.Serialize(new
            {
                formatVersion = 1,
                components = new object[]
                {
                    new { uid = "net.minecraft", version = Pack.Minecraft, important = true },
                    new { uid = "net.neoforged", version = Pack.NeoForge, important = true }
                }
            }, Json));
            WriteLoaderPatch(target);
            WriteInstanceSettings(target);
            AtomicWrite(Path.Combine(target, "torvevia-owned.json"), JsonSerializer.Serialize(new
            {
                version = Pack.Version, installedAt = DateTimeOffset.Now
            }, Json));
            token.ThrowIfCancellationRequested();
            // Cancellation is checked once more before the move, the one step that makes a fresh
            // install visible.
            if (target != Instance) Directory.Move(target, Instance);
        }
        // A failed or cancelled fresh install deletes its staging folder, so retries don't leave
        // partial profiles behind.
        catch { if (target != Instance) Directory.Delete(target, true); throw; }
        Log("Клиентская сборка установлена и проверена: " + mods.Count + " файлов.");
        progress.Report((100, "Сборка готова. Войдите в Microsoft и нажмите «Играть»."));
    }

    /// <summary>
    /// Returns the number of bad items: each mod file that is missing or mismatched, plus one if
    /// the loader patch differs from the embedded text. Extra jars in mods throw instead of
    /// counting.
    /// </summary>
    public async Task<int> VerifyAsync(IProgress<(int percent, string status)> progress, CancellationToken token)
    {
        if (!Installed) throw new InvalidOperationException("Сначала установите сборку.");
        var mods = Pack.Mods.Where(m => m.InstallClient).ToList();
        int failures = 0;
        for (var i = 0; i < mods.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            progress.Report((i * 100 / mods.Count, "Проверка: " + mods[i].Name));
            if (!await Matches(SafeModPath(Path.Combine(Instance, ".minecraft", "mods"), mods[i].File), mods[i].Hashes["sha512"], token)) failures++;
        }
        var expected = mods.Select(m => m.File).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (Directory.GetFiles(Path.Combine(Instance, ".minecraft", "mods"), "*.jar").Any(p => !expected.Contains(Path.GetFileName(p))))
            throw new InvalidDataException("В профиле есть дополнительные моды. Они сохранены; перенесите их из папки mods перед запуском этой сборки.");
        var patch = Path.Combine(Instance, "patches", "net.neoforged.json");
        if (!File.Exists(patch) || File.ReadAllText(patch) != LoaderPatch()) failures++;
        progress.Report((100, failures == 0 ? "Все файлы сборки исправны." : "Повреждено или отсутствует файлов: " + failures));
        return failures;
    }

    /// <summary>
    /// The first javaw.exe found anywhere under tools/java; throws if none is there.
    /// </summary>
    public string JavaPath => Directory.GetFiles(Path.Combine(ProjectRoot, "tools", "java"), "javaw.exe", SearchOption.AllDirectories).FirstOrDefault()
        ?? throw new FileNotFoundException("Не найдена Java 21 в папке TorveVia.");
    /// <summary>
    /// The JVM's Unix domain socket temp folder is pointed at data/java-tmp, created first, and max
    /// memory comes from the current Settings.
    /// </summary>
    private void WriteInstanceSettings(string instance)
    {
        var javaTemporary = Path.Combine(Data, "java-tmp");
        Directory.CreateDirectory(javaTemporary);
        AtomicWrite(Path.Combine(instance, "instance.cfg"),
            "[General]\nConfigVersion=1.2\nInstanceType=OneSix\nname=TorveVia TechnoMagic Optimized\n" +
            "iconKey=default\nOverrideJavaLocation=true\nJavaPath=" + IniValue(JavaPath.Replace('\\', '/')) + "\n" +
            "OverrideMemory=true\nMinMemAlloc=512\nMaxMemAlloc=" + Settings.MemoryMb + "\n" +
            "OverrideJavaArgs=true\nJvmArgs=" + IniValue("-Djdk.net.unixdomain.tmpdir=\"" + javaTemporary.Replace('\\', '/') + "\" -XX:+UseG1GC") + "\n");
    }
    /// <summary>
    /// Wraps the value in quotes and puts a backslash before each backslash and quote inside it;
    /// callers turn paths to forward slashes first.
    /// </summary>
    public static string IniValue(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    /// <summary>
    /// The same embedded text is written by WriteLoaderPatch and compared in VerifyAsync, so the
    /// check is exact.
    /// </summary>
    private static string LoaderPatch()
    {
        using var source = typeof(LauncherService).Assembly.GetManifestResourceStream("TorveVia.NeoForge262.json")
            ?? throw new InvalidDataException("Нет встроенного описания NeoForge.");
        using var reader = new StreamReader(source);
        return reader.ReadToEnd();
    }
    private static void WriteLoaderPatch(string target)
    {
        var patches = Path.Combine(target, "patches");
        Directory.CreateDirectory(patches);
        AtomicWrite(Path.Combine(patches, "net.neoforged.json"), LoaderPatch());
    }
    /// <summary>
    /// Counts only processes whose executable path equals this launcher's Prism; processes that
    /// can't be inspected count as not matching, and each Process object is disposed.
    /// </summary>
    public bool IsPrismRunning() => Process.GetProcessesByName("prismlauncher").Any(p => {
        try { return string.Equals(p.MainModule?.FileName, Prism, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
        finally { p.Dispose(); }
    });

    /// <summary>
    /// True when accounts.json lists any MSA account with both entitlement flags true and a
    /// non-blank profile id; a missing file, bad JSON or wrong value types read as false.
    /// </summary>
    public bool HasMinecraftAccount
    {
        get
        {
            try
            {
                var path = Path.Combine(Data, "accounts.json");
                if (!File.Exists(path)) return false;
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                if (!document.RootElement.TryGetProperty("accounts", out var accounts) ||
                    accounts.ValueKind != JsonValueKind.Array) return false;
                return accounts.EnumerateArray().Any(account =>
                    account.TryGetProperty("type", out var type) && type.GetString() == "MSA" &&
                    account.TryGetProperty("entitlement", out var entitlement) &&
                    entitlement.TryGetProperty("ownsMinecraft", out var owned) && owned.ValueKind == JsonValueKind.True &&
                    entitlement.TryGetProperty("canPlayMinecraft", out var can) && can.ValueKind == JsonValueKind.True &&
                    account.TryGetProperty("profile", out var profile) &&
                    profile.TryGetProperty("id", out var id) && !string.IsNullOrWhiteSpace(id.GetString()));
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException) { return false; }
        }
    }

    /// <summary>
    /// Edits only the [General] section and keeps every other line: each key's existing line is
    /// replaced, or the key is added at the end of that section.
    /// </summary>
    public void PrepareBackendSettings()
    {
        if (IsPrismRunning()) throw new InvalidOperationException("Закройте Prism перед настройкой запуска.");
        var path = Path.Combine(Data, "prismlauncher.cfg");
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string> { "[General]" };
        var start = lines.FindIndex(x => x.Trim() == "[General]");
        if (start < 0) { lines.Insert(0, "[General]"); start = 0; }
        foreach (var (key, value) in new Dictionary<string, string>
        {
            ["Language"] = "ru",
            ["JavaPath"] = IniValue(JavaPath.Replace('\\', '/')),
            ["IgnoreJavaWizard"] = "true",
            ["UserAskedAboutAutomaticJavaDownload"] = "true",
            ["AutomaticJavaSwitch"] = "false",
            ["ShowConsole"] = "false",
            ["ShowConsoleOnError"] = "true"
        })
        {
            // The section end is found again for each key because inserts shift it. For [General],
            // Language=en, [X]: Language is replaced in place and the missing keys go in before
            // [X].
            var end = lines.FindIndex(start + 1, x => x.TrimStart().StartsWith('['));
            if (end < 0) end = lines.Count;
            var at = lines.FindIndex(start + 1, end - start - 1, x => x.TrimStart().StartsWith(key + "=", StringComparison.Ordinal));
            if (at >= 0) lines[at] = key + "=" + value;
            else lines.Insert(end, key + "=" + value);
        }
        AtomicWrite(path, string.Join("\n", lines) + "\n");
    }

    /// <summary>
    /// --dir points Prism at the launcher data folder; a launch also starts the instance and joins
    /// Settings.Server.
    /// </summary>
    public ProcessStartInfo PrismCommand(bool launch)
    {
        if (!File.Exists(Prism)) throw new FileNotFoundException("Не найден официальный Prism Launcher.");
        var start = new ProcessStartInfo(Prism) { WorkingDirectory = Path.GetDirectoryName(Prism)!, UseShellExecute = false };
        start.ArgumentList.Add("--dir"); start.ArgumentList.Add(Data);
        if (launch) {
            start.ArgumentList.Add("--launch");
            start.ArgumentList.Add(InstanceId);
            start.ArgumentList.Add("--server");
            start.ArgumentList.Add(Settings.Server);
        }
        return start;
    }
    /// <summary>
    /// A launch rewrites instance.cfg so current memory and Java settings apply. Prism is started
    /// and its handle released at once, without waiting for it.
    /// </summary>
    public void OpenPrism(bool launch)
    {
        SecureAccountFolder();
        if (launch)
        {
            if (!Installed) throw new InvalidOperationException("Сборка ещё не установлена.");
            if (!HasMinecraftAccount) throw new InvalidOperationException("Сначала подключите аккаунт Microsoft с Minecraft Java Edition.");
            WriteInstanceSettings(Instance);
        }
        PrepareBackendSettings();
        Process.Start(PrismCommand(launch))?.Dispose();
        Log(launch ? "Запуск Minecraft передан Prism." : "Открыто окно подключения Microsoft.");
    }

    /// <summary>
    /// A TCP connect within 1.5 seconds means online; any connect failure or timeout gives false,
    /// while invalid settings still throw.
    /// </summary>
    public async Task<bool> ServerOnlineAsync()
    {
        ValidateSettings(Settings);
        var endpoint = new Uri("tcp://" + Settings.Server);
        using var client = new TcpClient();
        using var timeout = new CancellationTokenSource(1500);
        try { await client.ConnectAsync(endpoint.Host, endpoint.Port, timeout.Token); return true; }
        catch { return false; }
    }

    public void Log(string message) => File.AppendAllText(LogFile, DateTime.Now.ToString("HH:mm:ss") + "  " + message + Environment.NewLine);
    /// <summary>
    /// Writes UTF-8 without BOM to a unique temp file and moves it over the target, so readers see
    /// the old or the new whole file.
    /// </summary>
    public static void AtomicWrite(string path, string text)
    { var temp = path + ".tmp-" + Guid.NewGuid().ToString("N"); File.WriteAllText(temp, text, new System.Text.UTF8Encoding(false)); File.Move(temp, path, true); }
}
