/*
 * Drives Liepas2ApiClient end to end against the stub server. Each test starts its own server
 * through StartServer, signs in through SignIn and stops the server by `await using` when the test
 * ends. Because every test gets a fresh server, sessions and call ids start from scratch, so the
 * first call of a test always gets id 1.
 */
using Liepas2ApiStub;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Liepas2ApiService.Tests;

/// <summary>
/// The library's jobs through Liepas2ApiClient, as the window uses it, against the stand-in
/// server started in-process on a port that the system picks.
/// </summary>
public class Liepas2ApiClientTests
{
    private static async Task<(WebApplication server, string url)> StartServer(params string[] settings)
    {
        // Port 0 lets the system choose a free port. The extra settings are appended after the
        // defaults, and a later command-line value for the same key replaces an earlier one, which
        // is how a test overrides Password or TokenMinutes.
        var server = StubServer.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", "--User", "demo", "--Password", "demo", .. settings]);
        await server.StartAsync();
        // The Urls collection reports the bound port only after StartAsync has run. The slash is
        // appended so the client gets a base address ending with `/`, as the example program's
        // arguments also do.
        return (server, server.Urls.First() + "/");
    }

    private static async Task<Liepas2ApiClient> SignIn(string url, string password = "demo")
    {
        var client = new Liepas2ApiClient(url, "demo", password);
        await client.LoginAsync();
        return client;
    }

    // One second of 16 kHz, 16-bit mono silence, the format the window records.
    private static string WriteWave()
    {
        string path = Path.GetTempFileName();
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        // The RIFF size counts every byte after this field: 4 for WAVE, 24 for the fmt chunk and 8
        // for the data header make 36, plus the 32000 sample bytes.
        writer.Write(36 + 32000);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        // The sample rate is 16000 and the byte rate is 16000 × 1 channel × 2 bytes = 32000. The
        // stub divides the data size by the byte rate, 32000 / 32000, and gets exactly 1 second.
        writer.Write(16000);
        writer.Write(32000);
        // Block align is 2 bytes per sample frame, one 16-bit channel.
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(32000);
        writer.Write(new byte[32000]);
        return path;
    }

    [Fact]
    public async Task SignsInAndPings()
    {
        var (server, url) = await StartServer();
        await using var _ = server;
        using var client = await SignIn(url);

        Assert.Contains("demo", await client.PingAsync());
    }

    [Fact]
    public async Task OrdersTaxiAndFollowsTheCallByItsId()
    {
        var (server, url) = await StartServer();
        await using var _ = server;
        using var client = await SignIn(url);
        string wave = WriteWave();

        var call = await client.OrderTaxiAsync(new TaxiCallRequest { PhoneNumber = "+37060000000" }, wave, "call.wav");
        Assert.Equal(TaxiCallStatusEnum.Registered, call.Status);
        // The stub formats seconds with `0.#`, so the 1.0 seconds of WriteWave appear as "1 s".
        Assert.Contains("1 s", call.TextToSpeak);
        Assert.Contains("+37060000000", call.TextToSpeak);

        // Sending the known id back without IsCarFound or IsNewCallForExistingOrder leads the stub
        // to its last branch, which forms the order.
        var order = await client.OrderTaxiAsync(new TaxiCallRequest { Id = call.Id }, wave, "call.wav");
        Assert.Equal(call.Id, order.Id);
        Assert.Equal(TaxiCallStatusEnum.Formed, order.Status);
        // 5 is the stub's default PickupAfterMinutes, since StartServer is given no override here.
        Assert.Equal(5, order.OrderData.PickupAfterMinutes);
    }

    [Fact]
    public async Task SynthesizesIntoTheStreamRewound()
    {
        var (server, url) = await StartServer();
        await using var _ = server;
        using var client = await SignIn(url);
        var audio = new MemoryStream();

        await client.SynthesizeAsync("code", new SynthesizeRequest { Text = "Kur važiuosite?", Speed = 100 }, audio);

        // The client must leave the stream rewound after writing into it, so the caller can read
        // it from the start.
        Assert.Equal(0, audio.Position);
        Assert.True(audio.Length > 0);
        // 0xFF is the first sync byte of each frame the stub writes.
        Assert.Equal(0xFF, audio.ReadByte());
    }

    [Fact]
    public async Task ChangesCallStatus()
    {
        var (server, url) = await StartServer();
        await using var _ = server;
        using var client = await SignIn(url);
        var call = await client.OrderTaxiAsync(new TaxiCallRequest(), WriteWave(), "call.wav");

        string reply = await client.ChangeStatus(new StatusChangeRequest { CallId = call.Id.Value, Status = TaxiCallStatusEnum.Cancelled });

        Assert.Contains(call.Id.ToString(), reply);
        Assert.Contains("Cancelled", reply);
    }

    [Fact]
    public async Task DisposeReleasesTheClientOnce()
    {
        var (server, url) = await StartServer();
        await using var _ = server;
        var client = await SignIn(url);

        client.Dispose();
        // A second Dispose must not throw.
        client.Dispose();

        await Assert.ThrowsAsync<ObjectDisposedException>(() => client.PingAsync());
    }

    [Fact]
    public async Task WrongPasswordThrowsWithTheServersReply()
    {
        var (server, url) = await StartServer();
        await using var _ = server;

        // xUnit's ThrowsAsync matches the exact type, so the client must throw a plain Exception
        // here, not a subclass.
        var error = await Assert.ThrowsAsync<Exception>(() => SignIn(url, "wrong"));

        Assert.StartsWith("Nepavyko prisijungti.", error.Message);
        Assert.Contains("invalid_grant", error.Message);
    }

    [Fact]
    public async Task PasswordWithFormCharactersSignsIn()
    {
        // `&`, `=` and `+` are special in a form body, and the stub parses the body as a query
        // string, so sign-in succeeds only if the client encodes them.
        var (server, url) = await StartServer("--Password", "a&b=c+d");
        await using var _ = server;

        using var client = await SignIn(url, "a&b=c+d");

        Assert.Contains("demo", await client.PingAsync());
    }

    [Fact]
    public async Task EveryCallRenewsTokensDueWithinFifteenMinutes()
    {
        // Tokens live 1.2 s: the first ping passes only if the expired token is renewed, the
        // second only if the renewed pair was kept.
        var (server, url) = await StartServer("--TokenMinutes", "0.02");
        await using var _ = server;
        using var client = await SignIn(url);
        await Task.Delay(1500);

        await client.PingAsync();
        await client.PingAsync();
    }

    [Fact]
    public async Task MissingAudioFileThrowsBeforeAnyRequest()
    {
        var (server, url) = await StartServer();
        await using var _ = server;
        using var client = await SignIn(url);

        await Assert.ThrowsAsync<FileNotFoundException>(() => client.OrderTaxiAsync(new TaxiCallRequest(), Path.Combine(Path.GetTempPath(), "no-such-call.wav"), "no-such-call.wav"));

        var call = await client.OrderTaxiAsync(new TaxiCallRequest(), WriteWave(), "call.wav");
        // On this fresh server, id 1 shows that the failed attempt registered no call before the
        // successful one.
        Assert.Equal(1, call.Id);
    }
}
