using System.Net;
using System.Text.Json;

namespace TorveVia.Tests;

public class AccountTests(AccountService service) : IClassFixture<AccountService>
{
    private static readonly string Png = Convert.ToBase64String([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13]);

    private Helper Start() => new Helper().UseAccounts(service.Url).Start();

    /// <summary>A helper in which a new player has registered, and so signed in, with the reply's result.</summary>
    private async Task<(Helper, string, JsonElement)> Registered()
    {
        var helper = Start();
        var nickname = AccountService.Nickname();
        var reply = await helper.Send(AccountService.Command(1, "register", nickname, "secret"));
        Assert.True(reply.GetProperty("ok").GetBoolean());
        return (helper, nickname, reply.GetProperty("result"));
    }

    [Fact]
    public async Task RegisterSignsInWithTheProfileAndWallet()
    {
        var (helper, nickname, result) = await Registered();
        using (helper)
        {
            Assert.Equal(nickname, result.GetProperty("nickname").GetString());
            Assert.Equal(0, result.GetProperty("balance").GetInt64());
            Assert.Equal(0, result.GetProperty("monthlyIncome").GetInt64());
            Assert.Equal(0, result.GetProperty("playedSeconds").GetInt64());
            Assert.Equal(JsonValueKind.String, result.GetProperty("registeredAt").ValueKind);
            Assert.Equal("Этот ник уже занят.", Helper.Error(await helper.Send(AccountService.Command(2, "register", nickname, "secret")), 2));
        }
    }

    [Fact]
    public async Task LoginRefusesAWrongPasswordAndSignsInWithTheRightOne()
    {
        var (registered, nickname, _) = await Registered();
        registered.Dispose();
        using var helper = Start();
        Assert.Equal("Неверный ник или пароль.", Helper.Error(await helper.Send(AccountService.Command(1, "login", nickname, "wrong")), 1));
        var result = (await helper.Send(AccountService.Command(2, "login", nickname, "secret"))).GetProperty("result");
        Assert.Equal(nickname, result.GetProperty("nickname").GetString());
    }

    [Fact]
    public async Task LoginKeepsTheWalletWhenTheServiceGivesNoExpense()
    {
        // A service of its own that answers the login and then a profile whose wallet has no expense.
        var url = AccountService.FreeUrl();
        using var listener = new HttpListener { Prefixes = { url } };
        listener.Start();
        var answers = new object[]
        {
            new { nickname = "Steve", token = "token", expiresAt = DateTimeOffset.UtcNow.AddHours(1) },
            new { nickname = "Steve", wallet = new { status = "ready", balance = 5, income = 2, expense = (long?)null, month = "2026-12" } }
        };
        var served = Task.Run(async () =>
        {
            foreach (var answer in answers)
            {
                var context = await listener.GetContextAsync();
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, answer);
                context.Response.Close();
            }
        });
        using var helper = new Helper().UseAccounts(url).Start();
        var result = (await helper.Send(AccountService.Command(1, "login", "Steve", "secret"))).GetProperty("result");
        Assert.Equal(5, result.GetProperty("balance").GetInt64());
        Assert.Equal(JsonValueKind.Null, result.GetProperty("monthlyExpense").ValueKind);
        await served;
    }

    [Fact]
    public async Task ProfileIsRestoredAfterARestart()
    {
        var (helper, nickname, _) = await Registered();
        using (helper)
        {
            helper.Start();
            var result = (await helper.Send("""{"id":5,"action":"profile"}""")).GetProperty("result");
            Assert.Equal(nickname, result.GetProperty("nickname").GetString());
            Assert.Equal(0, result.GetProperty("balance").GetInt64());
        }
    }

    [Fact]
    public async Task SkinIsUploadedAndABrokenOneRefused()
    {
        var (helper, _, _) = await Registered();
        using (helper)
        {
            var result = (await helper.Send(JsonSerializer.Serialize(new { id = 2, action = "skin", png = Png }))).GetProperty("result");
            Assert.Equal(Png, result.GetProperty("skinPng").GetString());
            Helper.Error(await helper.Send("""{"id":3,"action":"skin","png":"not base64!"}"""), 3);
            Assert.True((await helper.Send("""{"id":4,"action":"profile"}""")).GetProperty("ok").GetBoolean());
        }
    }

    [Fact]
    public async Task LogoutForgetsTheSession()
    {
        var (helper, _, _) = await Registered();
        using (helper)
        {
            var result = (await helper.Send("""{"id":2,"action":"logout"}""")).GetProperty("result");
            Assert.Equal(JsonValueKind.Null, result.GetProperty("nickname").ValueKind);
            Assert.False(File.Exists(Path.Combine(helper.Data, "account-session.bin")));
        }
    }

    [Fact]
    public async Task ASessionCacheIsNotRestoredOnceBaseUrlChanges()
    {
        using var helper = new Helper().UseAccounts(service.Url);
        var nickname = AccountService.Nickname();
        var client = new AccountClient(helper.Data);
        await client.Register(nickname, "secret", "secret");
        await client.Login(nickname, "secret");
        helper.UseAccounts("https://accounts.torvevia.example/");
        Assert.Null(new AccountClient(helper.Data).Nickname);
        Assert.False(File.Exists(Path.Combine(helper.Data, "account-session.bin")));
    }

    [Theory]
    [InlineData("https://accounts.torvevia.example/", true)]
    [InlineData("http://127.0.0.1:8765/", true)]
    [InlineData("http://localhost:8765/", false)]
    [InlineData("https://accounts.torvevia.example/v1/", false)]
    [InlineData("https://accounts.torvevia.example/?next=1", false)]
    [InlineData("https://user:secret@accounts.torvevia.example/", false)]
    public void ValidateEndpointAllowsOnlyABareSecureOrLoopbackOrigin(string url, bool allowed)
    {
        Assert.Null(AccountClient.ValidateEndpoint(" "));
        if (allowed) Assert.Equal(new Uri(url), AccountClient.ValidateEndpoint(url));
        else Assert.Throws<ArgumentException>(() => AccountClient.ValidateEndpoint(url));
    }
}
