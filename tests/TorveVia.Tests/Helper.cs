using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace TorveVia.Tests;

/// <summary>
/// A temporary project root holding a copy of the pack lock, and the built helper started on it as
/// the launcher front end starts it, answering one JSON line per command.
/// </summary>
public sealed class Helper : IDisposable
{
    public static readonly string Repository = LauncherService.LocateProject();
    public static readonly string PackLock = Path.Combine("packs", "TechnoMagic-Optimized-1.21.1", "pack.lock.json");
    public string Root { get; } = Directory.CreateTempSubdirectory("torvevia-").FullName;
    public string Data => Path.Combine(Root, "launcher", "data");
    private Process? process;

    public Helper()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, PackLock))!);
        File.Copy(Path.Combine(Repository, PackLock), Path.Combine(Root, PackLock));
    }

    /// <summary>Points the helper at an account service, as launcher/data/account-service.json does.</summary>
    public Helper UseAccounts(string baseUrl)
    {
        Directory.CreateDirectory(Data);
        File.WriteAllText(Path.Combine(Data, "account-service.json"), JsonSerializer.Serialize(new { baseUrl }));
        return this;
    }

    /// <summary>Copies the Java stand-in to tools/java under the root; returns its javaw.exe.</summary>
    public string AddJava()
    {
        var bin = Directory.CreateDirectory(Path.Combine(Root, "tools", "java", "jdk-21", "bin")).FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(Repository, "stubs", "java", "bin")))
            File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
        return Path.Combine(bin, "javaw.exe");
    }

    /// <summary>Runs an assembly built beside the tests with dotnet, its stdin and stdout piped.</summary>
    public static Process Run(string assembly, params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return Process.Start(start)!;
    }

    /// <summary>Starts the helper on this root, ending the one started before as a restart would.</summary>
    public Helper Start()
    {
        Stop();
        process = Run("TorveVia.dll", Root);
        return this;
    }

    public async Task<JsonElement> Send(string line)
    {
        await process!.StandardInput.WriteLineAsync(line);
        return await Read();
    }

    public async Task<JsonElement> Read()
    {
        var line = await process!.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
        return JsonDocument.Parse(line ?? throw new EndOfStreamException("The helper ended.")).RootElement.Clone();
    }

    /// <summary>The error of a failed reply, after checking that it answers the given id.</summary>
    public static string Error(JsonElement reply, int id)
    {
        Assert.Equal(id, reply.GetProperty("id").GetInt32());
        Assert.False(reply.GetProperty("ok").GetBoolean());
        return reply.GetProperty("error").GetString()!;
    }

    private void Stop()
    {
        if (process == null) return;
        // Closing stdin is how the front end ends the helper.
        process.StandardInput.Close();
        if (!process.WaitForExit(10000)) process.Kill(true);
        process.Dispose();
    }

    public void Dispose()
    {
        Stop();
        Directory.Delete(Root, true);
    }
}

/// <summary>The account service stand-in, stubs/AccountServer, on a free loopback port.</summary>
public sealed class AccountService : IDisposable
{
    private readonly Process process;
    public string Url { get; }

    public AccountService()
    {
        Url = FreeUrl();
        process = Helper.Run("AccountServer.dll", Url);
        // Its first line says that it listens.
        process.StandardOutput.ReadLine();
    }

    /// <summary>An http address on a loopback port that is free now.</summary>
    public static string FreeUrl()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        return url;
    }

    public static string Nickname() => "p" + Guid.NewGuid().ToString("N")[..12];

    public static string Command(int id, string action, string nickname, string password) =>
        JsonSerializer.Serialize(new { id, action, nickname, password, repeat = password });

    public void Dispose()
    {
        process.Kill();
        process.Dispose();
    }
}
