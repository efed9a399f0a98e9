using System.Text.Json;

namespace TorveVia.Tests;

public class LoopTests
{
    [Fact]
    public async Task SettingsSavesTheMemoryWithinItsBounds()
    {
        using var helper = new Helper().Start();
        var reply = await helper.Send("""{"id":1,"action":"settings","memory":6144}""");
        Assert.Equal(6144, reply.GetProperty("result").GetProperty("memory").GetInt32());
        var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(helper.Data, "launcher-settings.json"))).RootElement;
        Assert.Equal(6144, saved.GetProperty("MemoryMb").GetInt32());
        Assert.Equal("torvevia.example:25565", saved.GetProperty("Server").GetString());
        Assert.Equal("Выберите от 3 до 8 ГБ памяти.", Helper.Error(await helper.Send("""{"id":2,"action":"settings","memory":1024}"""), 2));
    }

    [Fact]
    public async Task ProfileWithNobodySignedIn()
    {
        using var helper = new Helper().Start();
        var result = (await helper.Send("""{"id":1,"action":"profile"}""")).GetProperty("result");
        Assert.Equal(JsonValueKind.Null, result.GetProperty("nickname").ValueKind);
        Assert.Equal(4096, result.GetProperty("memory").GetInt32());
        Assert.False(result.GetProperty("installed").GetBoolean());
    }

    [Fact]
    public async Task BadLinesGetErrorRepliesAndTheLoopGoesOn()
    {
        using var helper = new Helper().Start();
        Assert.Equal("Неизвестное действие.", Helper.Error(await helper.Send("""{"id":1,"action":"fly"}"""), 1));
        Assert.True((await helper.Send("""{"id":2,"action":"profile"}""")).GetProperty("ok").GetBoolean());
        Helper.Error(await helper.Send("not json"), 0);
        Assert.True((await helper.Send("""{"id":3,"action":"profile"}""")).GetProperty("ok").GetBoolean());
    }
}
