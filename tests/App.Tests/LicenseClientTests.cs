/*
 * Exercises LicenseClient against TestServer instances and a port with no listener. Each test
 * works in its own temporary folder, and one client writes that folder for a later client to read,
 * which stands in for the next start of the app. The tests cover activation, the startup check
 * (online, refused, offline) and deactivation. Server.Paths records which endpoints were called,
 * in what order and how many times. Several assertions compare the client's messages word for word
 * with the server's, to show the client passes refusal text through unchanged.
 */
using System.Text.Json.Nodes;

namespace BrasaRia.App.Tests;

public class LicenseClientTests
{
    /// <summary>
    /// The reply echoes the key that was sent, so a test can see both that the server's message
    /// reached the caller and which key the client sent.
    /// </summary>
    private static (int, object) Refuse(string path, JsonElement request) =>
        (403, new { error = "unknown_key", message = "The server doesn't know " + request.GetProperty("key").GetString() });

    /// <summary>Activates against an accepting server, so the folder holds a token with these dates.</summary>
    private static async Task<string> ActivatedDir(double expiresDays = 30, double recheckDays = 7)
    {
        // The TestServer is disposed when this method returns, but the folder keeps the token and
        // config. Each caller then pairs the folder with a server or port of its own.
        var dir = Fixtures.TempDir();
        using var server = new TestServer((_, request) => (200, new
        {
            token = Fixtures.Token(expiresDays: expiresDays, recheckDays: recheckDays),
            appConfig = new { theme = "navy" },
        }));
        using var client = Fixtures.Client(server.Url, dir);
        Assert.True((await client.ActivateAsync(Fixtures.Code)).IsLicensed);
        return dir;
    }

    [Fact]
    public async Task Activate_keeps_token_and_config_and_the_next_start_validates_online()
    {
        var dir = Fixtures.TempDir();
        using var server = new TestServer(Fixtures.Accept);
        using (var client = Fixtures.Client(server.Url, dir))
        {
            // A lower-case code with spaces is passed, but Current.Key comes back as the dashed
            // upper-case Fixtures.Code, so the key is normalized before it is sent and stored.
            Assert.True((await client.ActivateAsync("aab abcde fghjk mnpqr stuvw xyz23")).IsLicensed);
            Assert.Equal(Fixtures.Code, client.Current!.Key);
        }

        // This second client reads only what the first one left in dir. Its check goes online
        // (Offline false), and it restores the appConfig theme saved at activation.
        using var next = Fixtures.Client(server.Url, dir);
        var check = await next.CheckAtStartupAsync();
        Assert.Equal(LicenseState.Licensed, check.State);
        Assert.False(check.Offline);
        Assert.Equal("navy", next.AppConfig!.Value.GetProperty("theme").GetString());
        // Exactly two calls in this order: one activate, then one validate from the second
        // client's startup check.
        Assert.Equal(["api/activate", "api/validate"], server.Paths);
    }

    [Fact]
    public async Task A_refusal_at_start_clears_the_token_but_keeps_the_key()
    {
        var dir = await ActivatedDir();
        using var server = new TestServer(Refuse);
        using var client = Fixtures.Client(server.Url, dir);

        var check = await client.CheckAtStartupAsync();
        Assert.Equal(LicenseState.NeedsActivation, check.State);
        Assert.Equal("The server doesn't know " + Fixtures.Code, check.Message);
        Assert.Equal(Fixtures.Code, client.SavedKey);

        // No token is left, so the next start asks for a key without asking the server.
        Assert.Null((await client.CheckAtStartupAsync()).Message);
        Assert.Single(server.Paths);
    }

    /// <summary>
    /// Traced rows, all with the server unreachable. Row 1 (expiry +30 days, recheck +7): licensed
    /// offline. Row 2 (both dates past): Expired, with the date. Row 3 (recheck date one day past):
    /// needs activation. Row 4 (valid dates, but lastSeenUtc three days in the future): the clock
    /// looks turned back, so it needs activation.
    /// </summary>
    [Theory]
    [InlineData(30, 7, 0, LicenseState.Licensed, null)]
    [InlineData(-1, -8, 0, LicenseState.Expired, "Your license expired on ")]
    [InlineData(30, -1, 0, LicenseState.NeedsActivation, "couldn't reach the license server")]
    [InlineData(30, 7, 3, LicenseState.NeedsActivation, "couldn't reach the license server")]
    public async Task Offline_the_token_dates_decide_unless_the_clock_was_turned_back(
        double expiresDays, double recheckDays, double lastSeenAheadDays, LicenseState state, string? message)
    {
        var dir = await ActivatedDir(expiresDays, recheckDays);
        var file = Path.Combine(dir, "license.json");
        var saved = JsonNode.Parse(File.ReadAllText(file))!;
        // Rewrites the client's own license.json field, so the next check sees a last-seen time
        // that many days from now.
        saved["lastSeenUtc"] = DateTimeOffset.UtcNow.AddDays(lastSeenAheadDays);
        File.WriteAllText(file, saved.ToJsonString());

        // Nothing listens on this port, so every request fails to connect and only the saved token
        // can decide.
        using var client = Fixtures.Client(Fixtures.ClosedPort(), dir);
        var check = await client.CheckAtStartupAsync();

        Assert.Equal(state, check.State);
        if (message == null)
        {
            Assert.True(check.Offline && client.LastCheckWasOffline);
            Assert.Equal("navy", client.AppConfig!.Value.GetProperty("theme").GetString());
        }
        else Assert.Contains(message, check.Message);
        if (state == LicenseState.Expired)
            Assert.Contains(DateTimeOffset.UtcNow.AddDays(-1).ToLocalTime().ToString("MMMM d, yyyy", System.Globalization.CultureInfo.GetCultureInfo("en-US")), check.Message);
    }

    [Fact]
    public async Task A_5xx_counts_as_unreachable_and_a_429_asks_to_wait()
    {
        var dir = await ActivatedDir();
        // validate gets a 500, which is handled like no connection: the token's dates decide, so
        // the check passes offline. activate gets a 429, which has its own message.
        using var server = new TestServer((path, _) => path == "api/validate" ? (500, new { }) : (429, new { }));
        using var client = Fixtures.Client(server.Url, dir);

        var check = await client.CheckAtStartupAsync();
        Assert.True(check.IsLicensed && check.Offline);

        Assert.Equal("Too many attempts. Wait a minute and try again.", (await client.ActivateAsync(Fixtures.Code)).Message);
    }

    [Fact]
    public async Task A_reply_that_fails_verification_or_no_reply_activates_nothing()
    {
        var dir = Fixtures.TempDir();
        // The token is properly signed with the test key but names another machine, so the client
        // rejects it even though the server answered 200.
        using var server = new TestServer((_, _) => (200, new { token = Fixtures.Token(machine: "ANOTHER") }));
        using var client = Fixtures.Client(server.Url, dir);

        var check = await client.ActivateAsync(Fixtures.Code);
        Assert.StartsWith("The license server's reply couldn't be verified.", check.Message);
        Assert.Null(client.Current);
        using (var next = Fixtures.Client(server.Url, dir))
            Assert.Equal(LicenseState.NeedsActivation, (await next.CheckAtStartupAsync()).State);

        using var offline = Fixtures.Client(Fixtures.ClosedPort(), dir);
        Assert.StartsWith("Couldn't reach the license server.", (await offline.ActivateAsync(Fixtures.Code)).Message);
    }

    [Fact]
    public async Task Deactivate_releases_the_seat_only_when_the_server_agrees()
    {
        int deactivations = 0;
        // The counter moves only when a deactivate request reaches the server. The call before
        // activation sends none (the Paths-free error below), so the first real request counts 1
        // and is refused, and the second counts 2 and succeeds.
        using var server = new TestServer((path, request) => path != "api/deactivate" ? Fixtures.Accept(path, request)
            : ++deactivations == 1 ? Refuse(path, request) : (200, new { }));
        var dir = Fixtures.TempDir();
        using var client = Fixtures.Client(server.Url, dir);

        Assert.Equal((false, "This computer isn't activated."), await client.DeactivateAsync());
        await client.ActivateAsync(Fixtures.Code);
        Assert.Equal((false, "The server doesn't know " + Fixtures.Code), await client.DeactivateAsync());
        // A refused deactivation keeps the token, so the computer stays activated.
        Assert.NotNull(client.Current);

        Assert.Equal((true, "This computer has been deactivated."), await client.DeactivateAsync());
        Assert.Null(client.Current);
        // A successful deactivation drops the token but keeps the key, so the activation screen
        // can offer it again.
        Assert.Equal(Fixtures.Code, client.SavedKey);
        using var next = Fixtures.Client(server.Url, dir);
        Assert.Equal(LicenseState.NeedsActivation, (await next.CheckAtStartupAsync()).State);
    }
}
