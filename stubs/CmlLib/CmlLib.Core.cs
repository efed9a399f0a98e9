// Stand-in for the members of the package CmlLib.Core that NativeGame.cs calls; the package is not
// served here and Minecraft's download servers are out of reach. It installs nothing: InstallAsync
// reports the version as one finished task, and BuildProcessAsync builds, without starting it, a
// Java process from the launch options.
using System.Diagnostics;
using CmlLib.Core.Auth;
using CmlLib.Core.Installers;
using CmlLib.Core.ProcessBuilder;

namespace CmlLib.Core
{
    public class MinecraftLauncher(string gameDirectory)
    {
        public string GameDirectory => gameDirectory;

        public Task InstallAsync(string version, IProgress<InstallerProgressChangedEventArgs>? fileProgress = null, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            fileProgress?.Report(new InstallerProgressChangedEventArgs { Name = version, TotalTasks = 1, ProgressedTasks = 1 });
            return Task.CompletedTask;
        }

        public Task<Process> BuildProcessAsync(string version, MLaunchOption option, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var start = new ProcessStartInfo(option.JavaPath ?? "java") { WorkingDirectory = gameDirectory };
            string?[] arguments =
            [
                "-Xms" + option.MinimumRamMb + "m", "-Xmx" + option.MaximumRamMb + "m", .. option.ExtraJvmArguments.Select(a => a.Value),
                "--username", option.Session?.Username, "--uuid", option.Session?.UUID, "--accessToken", option.Session?.AccessToken,
                "--userType", option.Session?.UserType, "--clientId", option.ClientId,
                "--launcherName", option.GameLauncherName, "--launcherVersion", option.GameLauncherVersion,
                "--width", option.ScreenWidth.ToString(), "--height", option.ScreenHeight.ToString(),
                "--server", option.ServerIp, "--port", option.ServerPort.ToString()
            ];
            foreach (var argument in arguments) start.ArgumentList.Add(argument ?? "");
            return Task.FromResult(new Process { StartInfo = start });
        }
    }
}

namespace CmlLib.Core.Auth
{
    public class MSession
    {
        public string? Username { get; set; }
        public string? UUID { get; set; }
        public string? AccessToken { get; set; }
        public string? UserType { get; set; }
    }
}

namespace CmlLib.Core.Installers
{
    public class InstallerProgressChangedEventArgs : EventArgs
    {
        public string? Name { get; init; }
        public int TotalTasks { get; init; }
        public int ProgressedTasks { get; init; }
    }
}

namespace CmlLib.Core.ProcessBuilder
{
    public record MArgument(string Value);

    public class MLaunchOption
    {
        public string? JavaPath { get; set; }
        public int MinimumRamMb { get; set; }
        public int MaximumRamMb { get; set; }
        public MSession? Session { get; set; }
        public string? ClientId { get; set; }
        public string? GameLauncherName { get; set; }
        public string? GameLauncherVersion { get; set; }
        public string? ServerIp { get; set; }
        public int ServerPort { get; set; }
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public IEnumerable<MArgument> ExtraJvmArguments { get; set; } = [];
    }
}
