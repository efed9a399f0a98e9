// Stand-in for the members of the package CmlLib.Core.Installer.NeoForge that NativeGame.cs calls;
// the package is not served here and NeoForge's download servers are out of reach. Install only
// writes the version file versions/neoforge-<v>/neoforge-<v>.json that inherits from Minecraft.
using System.Text.Json;
using CmlLib.Core.Installer.NeoForge.Installers;
using CmlLib.Core.Installers;

namespace CmlLib.Core.Installer.NeoForge
{
    public class NeoForgeInstaller(MinecraftLauncher launcher)
    {
        public async Task<string> Install(string minecraftVersion, string neoForgeVersion, NeoForgeInstallOptions options)
        {
            var id = "neoforge-" + neoForgeVersion;
            var file = Path.Combine(launcher.GameDirectory, "versions", id, id + ".json");
            if (options.SkipIfAlreadyInstalled && File.Exists(file)) return id;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllTextAsync(file, JsonSerializer.Serialize(new { id, inheritsFrom = minecraftVersion }), options.CancellationToken);
            return id;
        }
    }
}

namespace CmlLib.Core.Installer.NeoForge.Installers
{
    public class NeoForgeInstallOptions
    {
        public string? JavaPath { get; set; }
        public IProgress<InstallerProgressChangedEventArgs>? FileProgress { get; set; }
        public CancellationToken CancellationToken { get; set; }
        public bool SkipIfAlreadyInstalled { get; set; }
    }
}
