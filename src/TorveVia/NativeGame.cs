/*
 * Prepares and starts a modded Minecraft client through CmlLib. Launch runs the steps in a fixed
 * order: ensure Java, probe for a folder where Java can create Unix-domain sockets, build launch
 * options from the identity, install or verify the pack and NeoForge under a lock, then start Java
 * and wait for it to exit. The probed folder is kept in networkTemp and read by Options.
 * PerformanceDefaults writes one-time graphics defaults during Prepare and asks Windows to prefer
 * the high-performance GPU just before the process starts.
 */
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Installer.NeoForge;
using CmlLib.Core.Installer.NeoForge.Installers;
using CmlLib.Core.Installers;
using System.Text.Json;

namespace TorveVia;

/// <summary>
/// Session used to build launch options. Uuid must be 32 hex digits without dashes ("N" format). A
/// non-null AuthenticationRoot switches the user type to "mojang" and adds an authentication Java
/// agent.
/// </summary>
public sealed record MinecraftIdentity(
    string Name,
    string Uuid,
    string AccessToken,
    DateTimeOffset ExpiresAt,
    string ClientId,
    string? AuthenticationRoot = null);

/// <summary>
/// Thrown when the session is empty, expired or malformed, or expires while files are being
/// prepared, so the caller must sign in again.
/// </summary>
public sealed class MinecraftSignInRequiredException(string text) : Exception(text);

public sealed class NativeGame
{
    private readonly LauncherService launcherService;
    /// <summary>
    /// Lets only one Prepare run at a time, so two installs never write the same game directory
    /// together.
    /// </summary>
    private readonly SemaphoreSlim installLock = new(1, 1);
    /// <summary>
    /// Folder returned by NetworkCompatibility.Ensure in Launch. While it is null, Options falls
    /// back to work\java-tmp under the launcher root.
    /// </summary>
    private string? networkTemp;
    public NativeGame(LauncherService service) => launcherService = service;
    public string GameDirectory => Path.Combine(launcherService.Instance, ".minecraft");
    /// <summary>
    /// Set by Launch and checked at its start to refuse a second launch.
    /// </summary>
    public bool Running { get; private set; }
    public int? ProcessId { get; private set; }
    public event Action? Started;
    /// <summary>
    /// Installs the pack when it is missing or fails verification, then verifies again and throws
    /// if it still fails. It then applies performance defaults, installs NeoForge and the vanilla
    /// files, and writes a marker. It returns the resolved version id that BuildProcessAsync needs.
    /// </summary>
    public async Task<string> Prepare(IProgress<(int Percent, string Status)> progress, CancellationToken token)
    {
        await installLock.WaitAsync(token);
        try
        {
            // A nonzero VerifyAsync result means failure. Because of the short-circuit, this
            // verify runs only when Installed is true.
            if (!launcherService.Installed || await launcherService.VerifyAsync(progress, token) != 0) await launcherService.InstallAsync(progress, token);
            if (await launcherService.VerifyAsync(progress, token) != 0) throw new InvalidDataException("Не удалось проверить моды сборки.");
            PerformanceDefaults.Apply(GameDirectory);
            var launcher = new MinecraftLauncher(GameDirectory);
            // Maps installer tasks to a percentage: 37 of 50 tasks gives 74. The cap of 99 keeps
            // 100 for the final report. Zero TotalTasks reports 0 and avoids dividing by zero.
            var files = new Progress<InstallerProgressChangedEventArgs>(e =>
                progress.Report((e.TotalTasks > 0 ? (int)Math.Min(99, e.ProgressedTasks * 100.0 / e.TotalTasks) : 0,
                    "Подготовка Minecraft: " + e.Name)));
            progress.Report((0, "Подготовка Minecraft " + launcherService.Pack.Minecraft + " и NeoForge " + launcherService.Pack.NeoForge));
            // SkipIfAlreadyInstalled lets later launches reuse an existing install. The returned
            // name is the version id used for the rest of the launch.
            var version = await new NeoForgeInstaller(launcher).Install(launcherService.Pack.Minecraft, launcherService.Pack.NeoForge, new NeoForgeInstallOptions
            {
                JavaPath = launcherService.JavaPath, FileProgress = files, CancellationToken = token, SkipIfAlreadyInstalled = true
            });
            token.ThrowIfCancellationRequested();
            await launcher.InstallAsync(version, files, cancellationToken: token);
            // Records the version id and pack versions that were prepared.
            LauncherService.AtomicWrite(Path.Combine(GameDirectory, "torvevia-native.json"),
                JsonSerializer.Serialize(new { Version = version, launcherService.Pack.Minecraft, launcherService.Pack.NeoForge }));
            progress.Report((100, "Minecraft, NeoForge и 30 модов подготовлены."));
            return version;
        }
        finally { installLock.Release(); }
    }
    /// <summary>
    /// Rejects an empty token, an expired session or a malformed UUID before anything else. The
    /// server setting is parsed as a tcp URI to split host and port: "host:25565" gives Host "host"
    /// and Port 25565.
    /// </summary>
    public CmlLib.Core.ProcessBuilder.MLaunchOption Options(MinecraftIdentity identity)
    {
        if (string.IsNullOrEmpty(identity.AccessToken) || identity.ExpiresAt <= DateTimeOffset.UtcNow ||
            !Guid.TryParseExact(identity.Uuid, "N", out _)) throw new MinecraftSignInRequiredException("Для запуска нужна действующая сессия Minecraft.");
        LauncherService.ValidateSettings(launcherService.Settings);
        var server = new Uri("tcp://" + launcherService.Settings.Server);
        var temp = networkTemp ?? Path.Combine(launcherService.Root, "work", "java-tmp");
        Directory.CreateDirectory(temp);
        var option = new CmlLib.Core.ProcessBuilder.MLaunchOption
        {
            JavaPath = launcherService.JavaPath, MinimumRamMb = 512, MaximumRamMb = launcherService.Settings.MemoryMb,
            Session = new MSession { Username = identity.Name, UUID = identity.Uuid, AccessToken = identity.AccessToken,
                UserType = identity.AuthenticationRoot is null ? "msa" : "mojang" }, ClientId = identity.ClientId,
            GameLauncherName = "TorveVia", GameLauncherVersion = "0.2", ServerIp = server.Host, ServerPort = server.Port,
            ScreenWidth = 1280, ScreenHeight = 720
        };
        // Passes the folder through jdk.net.unixdomain.tmpdir, the same property the probe tested,
        // so the game uses a folder that has already worked.
        option.ExtraJvmArguments = option.ExtraJvmArguments.Concat([
            new CmlLib.Core.ProcessBuilder.MArgument("-Djdk.net.unixdomain.tmpdir=" + temp)]);
        if (identity.AuthenticationRoot is not null)
        {
            var root = new Uri(identity.AuthenticationRoot);
            // Only scheme, host and port of the authentication root are passed to the endpoint
            // check.
            AccountClient.ValidateEndpoint(root.GetLeftPart(UriPartial.Authority) + "/");
            var agent = Path.Combine(launcherService.ProjectRoot, "tools", "authlib-injector", "authlib-injector-1.2.8.jar");
            // The agent jar is loaded only if it exists and its SHA-256, as uppercase hex from
            // Convert.ToHexString, equals the fixed value. A missing or changed file stops the
            // launch.
            if (!File.Exists(agent) || Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(agent))) != "9C7F4343E6C82034958FFB48C14A2CB0C85928BE7283103CE17DA00C6D5A7B10")
                throw new InvalidDataException("Повреждён модуль авторизации TorveVia.");
            // The agent receives the full authentication root URI after "=".
            option.ExtraJvmArguments = option.ExtraJvmArguments.Concat([
                new CmlLib.Core.ProcessBuilder.MArgument("-javaagent:" + agent + "=" + root.AbsoluteUri)
            ]);
        }
        return option;
    }
    /// <summary>
    /// Options is built before the long Prepare so a bad session fails early. Expiry is checked
    /// again afterwards because installing can take minutes.
    /// </summary>
    public async Task Launch(MinecraftIdentity identity, IProgress<(int Percent, string Status)> progress, CancellationToken token)
    {
        if (Running) throw new InvalidOperationException("Minecraft уже запущен.");
        await JavaRuntime.Ensure(launcherService, progress, token);
        progress.Report((0, "Проверка сетевого механизма Java"));
        networkTemp = await NetworkCompatibility.Ensure(launcherService.JavaPath,
            Path.Combine(launcherService.Root, "work", "java-tmp"), Path.Combine(launcherService.Root, "work", "network-probe"), launcherService.Log, token);
        var options = Options(identity);
        var version = await Prepare(progress, token);
        // Keeps a one-minute margin so the token does not expire just as the game starts.
        if (identity.ExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(1))
            throw new MinecraftSignInRequiredException("Сессия истекла во время загрузки. Нажми «Играть» ещё раз.");
        using var process = await new MinecraftLauncher(GameDirectory).BuildProcessAsync(version, options, token);
        token.ThrowIfCancellationRequested();
        // Without the shell, the exact executable in FileName is started, and CreateNoWindow hides
        // its console.
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        PerformanceDefaults.PreferHighPerformanceGpu(launcherService.JavaPath, launcherService.Log);
        // Refuses to start unless the process CmlLib built runs the launcher's own Java, comparing
        // full paths without regard to case.
        if (!string.Equals(Path.GetFullPath(process.StartInfo.FileName), Path.GetFullPath(launcherService.JavaPath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Неожиданный путь Java.");
        // Set before Start and cleared in finally, so any failure after this point resets Running
        // and ProcessId.
        Running = true;
        try
        {
            if (!process.Start()) throw new IOException("Не удалось запустить Java.");
            ProcessId = process.Id;
            Started?.Invoke();
            progress.Report((100, "Minecraft запускается с модами и подключением к серверу."));
            launcherService.Log("Запущен игровой процесс Java. Сборка " + launcherService.Pack.Version + ".");
            // The token is not passed here, so cancelling after the game has started does not stop
            // the wait.
            await process.WaitForExitAsync();
            if (process.ExitCode != 0) throw new InvalidOperationException("Minecraft завершился с ошибкой " + process.ExitCode + ". Подробности сохранены в папке игры logs.");
            progress.Report((100, "Игра закрыта."));
        }
        finally { Running = false; ProcessId = null; }
    }
}

/// <summary>
/// Finds a folder where the given Java can create Unix-domain socket files. It tries the preferred
/// folder first, then a per-user folder with restricted access, and returns the first one that
/// passes the probe.
/// </summary>
public static class NetworkCompatibility
{
    /// <summary>
    /// The embedded probe class is written to probeRoot again on every call. The fallback folder in
    /// ProgramData is named from the first 16 hex characters (8 bytes) of the SHA-256 of the user's
    /// SID. Its ACL grants full control only to that user, SYSTEM and Administrators. If neither
    /// folder passes, it throws.
    /// </summary>
    public static async Task<string> Ensure(string javaPath, string preferred, string probeRoot,
        Action<string> log, CancellationToken token)
    {
        Directory.CreateDirectory(probeRoot);
        using (var classStream = typeof(NetworkCompatibility).Assembly.GetManifestResourceStream("TorveVia.NetworkProbe")
            ?? throw new IOException("Нет сетевой диагностики Java."))
        using (var classFile = File.Create(Path.Combine(probeRoot, "TorveViaNetworkProbe.class")))
            await classStream.CopyToAsync(classFile, token);
        Directory.CreateDirectory(preferred);
        if (await Probe(javaPath, preferred, probeRoot, token)) { log("Сетевая проверка Java пройдена: стандартная папка."); return preferred; }
        log("Стандартная папка сетевых сокетов Java недоступна. Проверяем совместимый режим.");
        var identity = System.Security.Principal.WindowsIdentity.GetCurrent().User ??
            throw new IOException("Не удалось определить пользователя Windows.");
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(identity.Value));
        var candidate = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorveViaNio-" + Convert.ToHexString(hash)[..16]);
        var acl = new System.Security.AccessControl.DirectorySecurity();
        // Blocks inherited rules and does not copy them, so only the three explicit rules apply.
        acl.SetAccessRuleProtection(true, false);
        acl.SetOwner(identity);
        foreach (var sid in new[] { identity, new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null), new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null) })
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid, System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
        var info = new DirectoryInfo(candidate);
        if (info.Exists)
        {
            // An existing folder is reused only if it is not a reparse point and the current user
            // owns it. Its ACL is then written again.
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.GetAccessControl().GetOwner(typeof(System.Security.Principal.SecurityIdentifier))?.Equals(identity) != true)
                throw new IOException("Папка сетевой совместимости принадлежит другому пользователю.");
            info.SetAccessControl(acl);
        }
        else info.Create(acl);
        if (await Probe(javaPath, candidate, probeRoot, token)) { log("Сетевая проверка Java пройдена: совместимый режим Windows."); return candidate; }
        throw new IOException("Java не смогла открыть сетевой механизм Windows. Диагностика сохранена в журнале лаунчера. Перезапусти Windows; если ошибка останется, передай журнал поддержке TorveVia.");
    }

    /// <summary>
    /// Runs java.exe from javaPath's folder with the folder under test. Success needs exit code 0
    /// and the marker in stdout. After 8 seconds the process tree is killed and the result is
    /// false.
    /// </summary>
    private static async Task<bool> Probe(string javaPath, string temporary, string probeRoot, CancellationToken token)
    {
        var java = Path.Combine(Path.GetDirectoryName(javaPath)!, "java.exe");
        using var process = new System.Diagnostics.Process { StartInfo = new(java) { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true } };
        foreach (var argument in new[] { "-Djdk.net.unixdomain.tmpdir=" + temporary, "-cp", probeRoot, "TorveViaNetworkProbe" })
            process.StartInfo.ArgumentList.Add(argument);
        if (!process.Start()) return false;
        // Both streams are read while the process runs, so a full output buffer cannot stall it.
        var read = process.StandardOutput.ReadToEndAsync(token);
        var error = process.StandardError.ReadToEndAsync(token);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        try
        {
            await process.WaitForExitAsync(timeout.Token);
            var success = process.ExitCode == 0 && (await read).Contains("TORVEVIA_NIO_OK", StringComparison.Ordinal);
            // stderr is drained and its content or errors are ignored.
            try { await error; } catch { }
            return success;
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(true); } catch { }
            // Rethrows only if the caller cancelled. A timeout alone just returns false.
            token.ThrowIfCancellationRequested();
            return false;
        }
    }
}

/// <summary>
/// One-time graphics defaults and a per-user GPU preference for the game's Java.
/// </summary>
public static class PerformanceDefaults
{
    /// <summary>
    /// Used as the starting text when options.txt does not exist yet, which is how the language
    /// line gets set.
    /// </summary>
    public const string Options = "lang:ru_ru\nrenderDistance:8\nsimulationDistance:4\nmaxFps:60\nenableVsync:true\ngraphicsMode:0\nrenderClouds:false\nparticles:1\nentityDistanceScaling:0.75\n";
    public static void Apply(string gameDirectory)
    {
        Directory.CreateDirectory(gameDirectory);
        var profile = Path.Combine(gameDirectory, "torvevia-performance-v1.json");
        // The profile file is written last, so Apply runs once per directory and runs again if it
        // failed earlier.
        if (File.Exists(profile)) return;
        var optionsPath = Path.Combine(gameDirectory, "options.txt");
        var values = new Dictionary<string, string>
        {
            ["renderDistance"] = "8", ["simulationDistance"] = "4", ["maxFps"] = "60", ["enableVsync"] = "true",
            ["graphicsMode"] = "0", ["renderClouds"] = "false", ["particles"] = "1", ["entityDistanceScaling"] = "0.75"
        };
        var existing = File.Exists(optionsPath) ? File.ReadAllText(optionsPath) : Options;
        var optionsBackup = Path.Combine(gameDirectory, "options.before-performance-v1.txt");
        // The backup is taken only the first time, so it keeps the user's own settings.
        if (File.Exists(optionsPath) && !File.Exists(optionsBackup)) File.Copy(optionsPath, optionsBackup, false);
        // Drops lines whose key (text before the first colon, trailing \r removed) is managed here
        // and keeps all other lines. "maxFps:120" is dropped and "maxFps:60" is appended.
        var lines = existing.Split('\n').Where(l => !values.ContainsKey(l.TrimEnd('\r').Split(':', 2)[0])).ToList();
        lines.AddRange(values.Select(v => v.Key + ":" + v.Value));
        LauncherService.AtomicWrite(optionsPath, string.Join('\n', lines));
        var config = Path.Combine(gameDirectory, "config");
        Directory.CreateDirectory(config);
        var irisPath = Path.Combine(config, "iris.properties");
        var existingIris = File.Exists(irisPath) ? File.ReadAllText(irisPath) : "";
        var irisBackup = Path.Combine(config, "iris.before-performance-v1.properties");
        if (File.Exists(irisPath) && !File.Exists(irisBackup)) File.Copy(irisPath, irisBackup, false);
        // Same approach for Iris: remove both keys, then append the chosen values.
        var irisLines = existingIris.Split('\n')
            .Where(l => !l.TrimStart().StartsWith("enableShaders=") && !l.TrimStart().StartsWith("maxShadowRenderDistance=")).ToList();
        irisLines.Add("enableShaders=false");
        irisLines.Add("maxShadowRenderDistance=8");
        LauncherService.AtomicWrite(irisPath, string.Join('\n', irisLines));
        LauncherService.AtomicWrite(profile, "{\"version\":1,\"renderChunks\":8,\"simulationChunks\":4,\"fpsLimit\":60,\"shadersDefault\":false}");
    }

    /// <summary>
    /// Writes the DirectX GPU preference for javaPath only when no value exists, so an earlier user
    /// choice is kept. Registry failures are logged and the launch continues.
    /// </summary>
    public static void PreferHighPerformanceGpu(string javaPath, Action<string> log)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\DirectX\UserGpuPreferences");
            if (key.GetValue(javaPath) is null)
            {
                key.SetValue(javaPath, "GpuPreference=2;", Microsoft.Win32.RegistryValueKind.String);
                log("Для Java TorveVia запрошена производительная видеокарта.");
            }
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            log("Настройку видеокарты Windows применить не удалось; запуск продолжится.");
        }
    }
}
