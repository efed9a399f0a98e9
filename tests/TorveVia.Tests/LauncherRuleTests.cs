using System.Security.Cryptography;
using System.Text.Json;

namespace TorveVia.Tests;

public class LauncherRuleTests
{
    private static void WritePack(Helper helper, string minecraft, string neoforge, params object[] mods) =>
        File.WriteAllText(Path.Combine(helper.Root, Helper.PackLock), JsonSerializer.Serialize(new { minecraft, neoforge, version = "1", mods }));

    private static MinecraftIdentity Identity(string token = "token", int hours = 1, string format = "N") =>
        new("Steve", Guid.NewGuid().ToString(format), token, DateTimeOffset.UtcNow.AddHours(hours), "TorveVia");

    [Fact]
    public void OptionsNeedALiveSessionAndCarryTheMemoryAndSocketFolder()
    {
        using var helper = new Helper();
        helper.AddJava();
        var service = new LauncherService(helper.Root);
        service.SaveSettings(new LauncherSettings { MemoryMb = 6144 });
        var game = new NativeGame(service);
        Assert.Throws<MinecraftSignInRequiredException>(() => game.Options(Identity(token: "")));
        Assert.Throws<MinecraftSignInRequiredException>(() => game.Options(Identity(hours: -1)));
        Assert.Throws<MinecraftSignInRequiredException>(() => game.Options(Identity(format: "D")));
        var options = game.Options(Identity());
        Assert.Equal(6144, options.MaximumRamMb);
        Assert.Equal(["-Djdk.net.unixdomain.tmpdir=" + Path.Combine(service.Root, "work", "java-tmp")], options.ExtraJvmArguments.Select(a => a.Value));
    }

    [Fact]
    public async Task VerifyCountsMissingAndChangedFilesAndRefusesExtraJars()
    {
        using var helper = new Helper();
        byte[] jar = [1, 2, 3];
        WritePack(helper, "1.21.1", "21.1.262", new { file = "a.jar", name = "A", install_client = true, hashes = new { sha512 = Convert.ToHexString(SHA512.HashData(jar)) } });
        var service = new LauncherService(helper.Root);
        var mods = Directory.CreateDirectory(Path.Combine(service.Instance, ".minecraft", "mods")).FullName;
        var patch = Path.Combine(Directory.CreateDirectory(Path.Combine(service.Instance, "patches")).FullName, "net.neoforged.json");
        using (var resource = typeof(LauncherService).Assembly.GetManifestResourceStream("TorveVia.NeoForge262.json")!)
        using (var file = File.Create(patch))
            resource.CopyTo(file);
        File.WriteAllText(Path.Combine(service.Instance, "torvevia-owned.json"), "{}");
        File.WriteAllBytes(Path.Combine(mods, "a.jar"), jar);
        var progress = new Progress<(int, string)>();
        Assert.Equal(0, await service.VerifyAsync(progress, default));
        File.WriteAllBytes(Path.Combine(mods, "a.jar"), [1, 2]);
        Assert.Equal(1, await service.VerifyAsync(progress, default));
        File.Delete(Path.Combine(mods, "a.jar"));
        File.AppendAllText(patch, " ");
        Assert.Equal(2, await service.VerifyAsync(progress, default));
        File.WriteAllBytes(Path.Combine(mods, "extra.jar"), jar);
        await Assert.ThrowsAsync<InvalidDataException>(() => service.VerifyAsync(progress, default));
    }

    [Fact]
    public void PerformanceDefaultsReplaceTheManagedKeysOnceAndKeepTheRest()
    {
        using var helper = new Helper();
        var options = Path.Combine(helper.Root, "options.txt");
        const string mine = "lang:de_de\nrenderDistance:32\nfov:0.5\nrenderDistance:24";
        File.WriteAllText(options, mine);
        PerformanceDefaults.Apply(helper.Root);
        var lines = File.ReadAllLines(options);
        Assert.Contains("lang:de_de", lines);
        Assert.Contains("fov:0.5", lines);
        Assert.Equal(["renderDistance:8"], lines.Where(l => l.StartsWith("renderDistance:")));
        Assert.Equal(mine, File.ReadAllText(Path.Combine(helper.Root, "options.before-performance-v1.txt")));
        File.WriteAllText(options, "renderDistance:16");
        PerformanceDefaults.Apply(helper.Root);
        Assert.Equal("renderDistance:16", File.ReadAllText(options));
    }

    [Theory]
    [InlineData("play.torvevia.example")]
    [InlineData("play.torvevia.example:25565/lobby")]
    [InlineData("player:secret@play.torvevia.example:25565")]
    public void ValidateSettingsRefusesAServerThatIsNotHostAndPort(string server)
    {
        LauncherService.ValidateSettings(new LauncherSettings { Server = "play.torvevia.example:25565" });
        Assert.Throws<ArgumentException>(() => LauncherService.ValidateSettings(new LauncherSettings { Server = server }));
    }

    [Fact]
    public void SafeModPathTakesOnlyABareJarName()
    {
        Assert.Equal(Path.Combine("mods", "a.jar"), LauncherService.SafeModPath("mods", "a.jar"));
        Assert.Throws<InvalidDataException>(() => LauncherService.SafeModPath("mods", "../a.jar"));
        Assert.Throws<InvalidDataException>(() => LauncherService.SafeModPath("mods", "a.zip"));
    }

    [Theory]
    [InlineData("1.20.1", "21.1.262")]
    [InlineData("1.21.1", "21.1.100")]
    public void APackLockForAnotherVersionIsRefused(string minecraft, string neoforge)
    {
        using var helper = new Helper();
        WritePack(helper, minecraft, neoforge);
        Assert.Throws<InvalidDataException>(() => new LauncherService(helper.Root));
    }
}
