using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrasaRia.Licensing;

namespace BrasaRia.App;

/// <summary>Whether the app may run, and if not, why.</summary>
public enum LicenseState { Licensed, NeedsActivation, Expired }

/// <summary>What the license check concluded when the app started.</summary>
/// <param name="State">Whether the app may run.</param>
/// <param name="Message">What to show the user. Null when everything is fine and nothing needs saying.</param>
/// <param name="Offline">The license is good, but the check happened offline (could not reach the server).</param>
public sealed record LicenseCheck(LicenseState State, string? Message, bool Offline = false)
{
    /// <summary>True if the app may run.</summary>
    public bool IsLicensed => State == LicenseState.Licensed;
}

/// <summary>
/// Checks the user in with the license server, stores the signed token, and makes the
/// call at startup: run normally, ask for a key, or stop.
/// </summary>
/// <remarks>
/// Plain HTTPS, JSON posts:
///
///     POST {server}/api/validate | api/activate | api/deactivate
///          { key, machine, name, version }  →  { token, appConfig }
///                                             or { error, message }
///
/// Each request times out after eight seconds.
/// </remarks>
public sealed class LicenseClient : IDisposable
{
    /// <summary>
    /// A fixed culture keeps dates in messages in English month format whatever the system culture
    /// is.
    /// </summary>
    private static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-US");
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading, for both the server JSON and
    /// license.json.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly ECDsa _publicKey;
    private readonly string _stateFile;

    public string MachineId { get; }
    public string MachineName { get; }
    public string AppVersion { get; }
    public string ServerUrl { get; }

    /// <summary>Payload from the last token that verified, online or off.</summary>
    public LicensePayload? Current { get; private set; }

    /// <summary>True when <see cref="CheckAtStartupAsync"/> ran without reaching the server.</summary>
    public bool LastCheckWasOffline { get; private set; }

    public LicenseClient(Uri server, string publicKeyPem, string stateDir, string machineId,
                         string machineName, string appVersion)
    {
        ServerUrl = server.ToString();
        // The timeout covers the whole request. When it expires, a TaskCanceledException is
        // raised, and PostAsync reports that as unreachable.
        _http = new HttpClient { BaseAddress = server, Timeout = TimeSpan.FromSeconds(8) };
        _publicKey = LicenseToken.LoadPublicKey(publicKeyPem);

        Directory.CreateDirectory(stateDir);
        _stateFile = Path.Combine(stateDir, "license.json");

        MachineId = machineId;
        MachineName = machineName;
        AppVersion = appVersion;
    }

    /// <summary>The license key the user activated with.</summary>
    public string? SavedKey => LoadState().Key;

    /// <summary>
    /// The app configuration the server sent with the last accepted token. Stored in the same
    /// license.json as the token, under "appConfig", so it stays usable through an offline start.
    /// </summary>
    public JsonElement? AppConfig { get; private set; }

    /// <summary>
    /// The startup check. Called once, before the main window opens.
    /// </summary>
    public async Task<LicenseCheck> CheckAtStartupAsync(CancellationToken ct = default)
    {
        var state = LoadState();
        var payload = LicenseToken.Verify(state.Token, _publicKey);

        // No usable token. First run, or it belongs to another product, or the file is corrupt.
        if (payload == null || payload.MachineId != MachineId)
        {
            // Drop a token that fails to verify or belongs to another machine so it isn't tried
            // again. The saved key stays for prefill.
            if (state.Token != null) { state.Token = null; SaveState(state); }
            return new LicenseCheck(LicenseState.NeedsActivation, null);
        }

        // Try to confirm with the server. This also refreshes the token (so a revoked license
        // stops being honoured on the next check) and is the only way a new purchase shows up.
        var reply = await PostAsync("api/validate", payload.Key, ct);
        // Any answer from the server is a verdict. A rejection clears the token through Reject, so
        // a revoked license also stops working offline. Only an unreachable server falls through
        // to the token's dates.
        if (reply.Reachable)
        {
            return reply.Token != null
                ? Accept(reply.Token, state, reply.AppConfig)
                : Reject(reply.Message, state);
        }

        // The server didn't answer: offline, a firewall in the way, or the server is down.
        // Fall back to the dates in the signed token, unless the clock has been turned back
        // more than two days since the app last looked, in which case those dates can't be trusted.
        var now = DateTimeOffset.UtcNow;
        // LastSeenUtc only ever moves forward. For example, if it was last seen at noon on day 10
        // and the clock now reads 11:00 on day 8, that is more than two days back, so the start is
        // refused. A smaller drift is tolerated.
        bool clockTurnedBack =
            state.LastSeenUtc is { } lastSeen &&
            now < lastSeen.AddDays(-2);

        string Expired() => "Your license expired on "
            + payload.Expires.ToLocalTime().ToString("MMMM d, yyyy", En)
            + ". Connect to the internet and click Activate. If you have renewed, the new date will be picked up automatically.";

        // Expiry is tested before the recheck rule so an expired license gets the message with its
        // date.
        if (now >= payload.Expires)
            return new LicenseCheck(LicenseState.Expired, Expired());

        if (now >= payload.RecheckBy || clockTurnedBack)
        {
            return new LicenseCheck(LicenseState.NeedsActivation,
                "The app needs to confirm your license, but it couldn't reach the license server. Connect to the internet, then click Activate.");
        }

        Current = payload;
        // This is null if no online check ever saved a configuration.
        AppConfig = state.AppConfig;   // configuration saved from the last online check still applies
        LastCheckWasOffline = true;
        // Max keeps the high-water mark even when the clock reads slightly behind, within the
        // two-day allowance.
        state.LastSeenUtc = Max(now, state.LastSeenUtc);
        SaveState(state);

        return new LicenseCheck(LicenseState.Licensed, null, Offline: true);
    }

    /// <summary>Activate a key typed into the activation prompt.</summary>
    public async Task<LicenseCheck> ActivateAsync(string code, CancellationToken ct = default)
    {
        string? key = LicenseKeys.Normalize(code);
        if (key == null)
            return new LicenseCheck(LicenseState.NeedsActivation,
                "That doesn't look like a license code. It should look like AAB-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX.");

        var state = LoadState();
        // The key is saved before the network call so it can prefill the prompt even if activation
        // fails.
        state.Key = key;                               // keep what they typed for next time
        SaveState(state);

        var reply = await PostAsync("api/activate", key, ct);
        if (!reply.Reachable)
            return new LicenseCheck(LicenseState.NeedsActivation,
                "Couldn't reach the license server. Check your internet connection and try again.");

        return reply.Token != null
            ? Accept(reply.Token, state, reply.AppConfig)
            : Reject(reply.Message, state);
    }

    /// <summary>
    /// Release this computer's seat on the license server, so the same key can be activated
    /// on another computer afterwards.
    /// </summary>
    public async Task<(bool Ok, string? Message)> DeactivateAsync(CancellationToken ct = default)
    {
        if (Current == null)
            return (false, "This computer isn't activated.");

        var reply = await PostAsync("api/deactivate", Current.Key, ct);
        if (!reply.Reachable)
            return (false, "Couldn't reach the license server. Connect to the internet and try again.");
        if (reply.Error != null)
            return (false, reply.Message ?? "The license server refused the request.");

        // Forget the token but keep the typed key, in case they activate again.
        var state = LoadState();
        // Only the token is cleared. Key, LastSeenUtc and AppConfig stay on disk.
        state.Token = null;
        SaveState(state);
        Current = null;
        return (true, "This computer has been deactivated.");
    }

    private LicenseCheck Accept(string token, SavedState state, JsonElement? appConfig)
    {
        var payload = LicenseToken.Verify(token, _publicKey);
        // Server replies get the same signature and machine checks as the startup path, so a token
        // for another machine is never stored.
        if (payload == null || payload.MachineId != MachineId)
        {
            return new LicenseCheck(LicenseState.NeedsActivation,
                "The license server's reply couldn't be verified. Make sure the app is pointed at the right server.");
        }

        Current = payload;
        LastCheckWasOffline = false;
        state.Token = token;
        state.Key = payload.Key;
        // Only a JSON object replaces the saved configuration. A missing or non-object value keeps
        // the previous one.
        if (appConfig is { ValueKind: JsonValueKind.Object } obj)
            state.AppConfig = obj;
        AppConfig = state.AppConfig;
        state.LastSeenUtc = Max(DateTimeOffset.UtcNow, state.LastSeenUtc);
        SaveState(state);
        return new LicenseCheck(LicenseState.Licensed, null);
    }

    private LicenseCheck Reject(string? message, SavedState state)
    {
        Current = null;
        state.Token = null;
        SaveState(state);
        return new LicenseCheck(LicenseState.NeedsActivation,
            message ?? "The license server didn't accept this license.");
    }

    /// <summary>
    /// Talk to the server. HTTP errors with an error body (wrong key, expired, revoked) are
    /// returned as a reply, not thrown, so callers can show the server's own words.
    /// </summary>
    private async Task<Reply> PostAsync(string path, string key, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.PostAsJsonAsync(path, new
            {
                key,
                machine = MachineId,
                name = MachineName,
                version = AppVersion,
            }, Json, ct);

            int status = (int)resp.StatusCode;

            // 429 means rate limiting. A 5xx means the server itself is in trouble:
            // that's "could not reach", not a verdict on the license.
            if (status == 429)
                return new Reply(Reachable: true, Token: null, Error: "rate_limited",
                    Message: "Too many attempts. Wait a minute and try again.");
            // A 5xx counts as unreachable, so at startup the stored token's dates decide instead
            // of the token being cleared.
            if (status >= 500)
                return new Reply(Reachable: false, null, null, null);

            var body = await resp.Content.ReadFromJsonAsync<ServerReply>(Json, ct);
            // A body of JSON null is also treated as unreachable rather than as a verdict.
            if (body == null) return new Reply(Reachable: false, null, null, null);

            // A success reply without a token yields a reachable reply with a null Token, which
            // callers pass to Reject.
            return resp.IsSuccessStatusCode
                ? new Reply(Reachable: true, Token: body.Token, Error: null, Message: null, body.AppConfig)
                : new Reply(Reachable: true, Token: null, Error: body.Error ?? "error", Message: body.Message);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                     or JsonException or NotSupportedException)
        {
            // No internet, DNS failure, timeout, certificate trouble: treat as unreachable.
            return new Reply(Reachable: false, null, null, null);
        }
    }

    private SavedState LoadState()
    {
        try
        {
            // A missing, unreadable or corrupt file gives an empty state, which leads to
            // NeedsActivation at startup.
            if (!File.Exists(_stateFile)) return new SavedState();
            return JsonSerializer.Deserialize<SavedState>(File.ReadAllText(_stateFile), Json)
                   ?? new SavedState();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return new SavedState();
        }
    }

    private void SaveState(SavedState s)
    {
        try
        {
            // The whole file is rewritten each time, so the token, key, last-seen time and
            // configuration are always saved together.
            File.WriteAllText(_stateFile, JsonSerializer.Serialize(s, Json));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Failing to save the state isn't fatal. Don't crash over it.
        }
    }

    /// <summary>
    /// A null b returns a, and ties return a.
    /// </summary>
    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset? b)
        => b is { } x && x > a ? x : a;

    public void Dispose()
    {
        _http.Dispose();
        _publicKey.Dispose();
    }

    private sealed class SavedState
    {
        public string? Token { get; set; }
        public string? Key { get; set; }
        public DateTimeOffset? LastSeenUtc { get; set; }
        public JsonElement? AppConfig { get; set; }
    }

    private sealed class ServerReply
    {
        [JsonPropertyName("token")] public string? Token { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("appConfig")] public JsonElement? AppConfig { get; set; }
    }

    private readonly record struct Reply(bool Reachable, string? Token, string? Error, string? Message,
                                         JsonElement? AppConfig = null);
}
