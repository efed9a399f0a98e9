namespace TorveVia.Tests;

public class PlayTests(AccountService service) : IClassFixture<AccountService>
{
    [Fact]
    public async Task NetworkSelfTestPrintsThePreferredFolder()
    {
        using var helper = new Helper();
        var preferred = Path.Combine(helper.Root, "nio");
        using var run = Helper.Run("TorveVia.dll", "--network-self-test", helper.AddJava(), preferred, Path.Combine(helper.Root, "probe"));
        Assert.Equal(preferred, await run.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)));
        await run.WaitForExitAsync();
        Assert.Equal(0, run.ExitCode);
    }

    [Fact]
    public async Task PlayNeedsASignIn()
    {
        using var helper = new Helper().Start();
        Assert.Equal("Войди в TorveVia.", Helper.Error(await helper.Send("""{"id":1,"action":"play"}"""), 1));
    }

    [Fact]
    public async Task PlayStartsChecksJavaAndStopsAtTheAuthorisationModule()
    {
        using var helper = new Helper().UseAccounts(service.Url);
        helper.AddJava();
        helper.Start();
        Assert.True((await helper.Send(AccountService.Command(1, "register", AccountService.Nickname(), "secret"))).GetProperty("ok").GetBoolean());
        Assert.True((await helper.Send("""{"id":2,"action":"play"}""")).GetProperty("result").GetProperty("started").GetBoolean());
        Assert.Equal("Проверка сетевого механизма Java", (await helper.Read()).GetProperty("text").GetString());
        var error = await helper.Read();
        Assert.Equal("game-error", error.GetProperty("type").GetString());
        Assert.Equal("Повреждён модуль авторизации TorveVia.", error.GetProperty("text").GetString());
        Assert.Equal("game-exit", (await helper.Read()).GetProperty("type").GetString());
        Assert.True((await helper.Send("""{"id":3,"action":"profile"}""")).GetProperty("ok").GetBoolean());
    }
}
