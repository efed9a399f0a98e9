/*
 * Data shapes for the pack lock file, with its mod entries, and for the launcher settings stored
 * as JSON.
 */
using System.Text.Json.Serialization;

namespace TorveVia;

public sealed class ModFile
{
    [JsonPropertyName("file")] public string File { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    /// <summary>
    /// InstallAsync needs a sha512 entry of 128 hex characters per mod.
    /// </summary>
    [JsonPropertyName("hashes")] public Dictionary<string, string> Hashes { get; set; } = new();
    [JsonPropertyName("install_client")] public bool InstallClient { get; set; }
}

public sealed class PackInfo
{
    [JsonPropertyName("minecraft")] public string Minecraft { get; set; } = "";
    [JsonPropertyName("neoforge")] public string NeoForge { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("mods")] public List<ModFile> Mods { get; set; } = new();
}

public sealed class LauncherSettings
{
    /// <summary>
    /// The default lies inside the 3072–8192 range ValidateSettings enforces.
    /// </summary>
    public int MemoryMb { get; set; } = 4096;
    public string Server { get; set; } = "127.0.0.1:25565";
    public bool JoinServer { get; set; }
}
