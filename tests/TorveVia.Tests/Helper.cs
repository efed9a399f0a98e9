using System.Diagnostics;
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
