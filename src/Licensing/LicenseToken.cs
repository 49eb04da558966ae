using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrasaRia.Licensing;

/// <summary>
/// What a license token proves. The token is <c>base64url(JSON payload) + "." +
/// base64url(signature)</c>, signed with the server's ECDSA key, so the app can verify
/// it offline using nothing but <see cref="LicenseToken.LoadPublicKey"/>'s output.
/// </summary>
public sealed class LicensePayload
{
    /// <summary>Payload format version. Always 1 for now.</summary>
    [JsonPropertyName("v")]
    public int Version { get; set; } = 1;

    /// <summary>The license key this token is for (normalized, e.g. AAB-XXXXX-…).</summary>
    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    /// <summary>The machine id this token is bound to.</summary>
    [JsonPropertyName("machine")]
    public string MachineId { get; set; } = "";

    /// <summary>Customer name, for display only.</summary>
    [JsonPropertyName("customer")]
    public string Customer { get; set; } = "";

    /// <summary>When the license expires. Past this instant an offline start is refused.</summary>
    [JsonPropertyName("expires")]
    public DateTimeOffset Expires { get; set; }

    /// <summary>When the app must check in with the license server again. Past this instant,
    /// an offline start is refused until the server has been reached.</summary>
    [JsonPropertyName("recheckBy")]
    public DateTimeOffset RecheckBy { get; set; }

    /// <summary>When the server signed this token.</summary>
    [JsonPropertyName("issued")]
    public DateTimeOffset Issued { get; set; }
}

/// <summary>Create and verify license tokens.</summary>
public static class LicenseToken
{
    /// <summary>Sign a token with the server's private ECDSA key.</summary>
    public static string Create(LicensePayload payload, ECDsa privateKey)
    {
        // The signature covers these exact bytes, and Verify checks the bytes as received before
        // parsing, so the JSON never has to be re-serialized identically to verify.
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(payload);
        byte[] signature = privateKey.SignData(body, HashAlgorithmName.SHA256);
        return ToB64Url(body) + "." + ToB64Url(signature);
    }

    /// <summary>
    /// Verify a token against the public key and return its payload, or null if the signature
    /// doesn't check out (wrong product, or tampered with).
    /// </summary>
    public static LicensePayload? Verify(string token, ECDsa publicKey)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        // Trim tolerates a trailing newline or spaces from the saved file. Base64url never
        // contains '.', so a well-formed token always splits into exactly two parts.
        string[] parts = token.Trim().Split('.');
        if (parts.Length != 2) return null;
        try
        {
            byte[] body = FromB64Url(parts[0]);
            byte[] signature = FromB64Url(parts[1]);
            // The signature is checked before deserializing, so a body that doesn't verify is
            // never parsed.
            if (!publicKey.VerifyData(body, signature, HashAlgorithmName.SHA256)) return null;
            return JsonSerializer.Deserialize<LicensePayload>(body);
        }
        catch (Exception e) when (e is FormatException or JsonException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Load the public key from a PEM string (what the app embeds).</summary>
    public static ECDsa LoadPublicKey(string pem)
    {
        var key = ECDsa.Create();
        key.ImportFromPem(pem);
        return key;
    }

    private static string ToB64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restore the padding ToB64Url trimmed. For example, 5 bytes encode to 8 characters ending
        // in one '=', which is trimmed to 7, and 7 % 4 == 3 adds one '=' back. A remainder of 1
        // never comes from encoding and is left for FromBase64String to reject with
        // FormatException.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }
}

/// <summary>Make and check license keys: AAB-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX.</summary>
public static class LicenseKeys
{
    // Leaves out 0, O, 1 and I.
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const string Prefix = "AAB";
    private const int Groups = 5, GroupSize = 5;

    /// <summary>
    /// 25 symbols from a 32-character alphabet give 5 bits each, 125 bits in all. GetInt32 draws
    /// uniformly, so no symbol is favoured.
    /// </summary>
    public static string NewKey()
    {
        var sb = new StringBuilder(Prefix);
        for (int g = 0; g < Groups; g++)
        {
            sb.Append('-');
            for (int i = 0; i < GroupSize; i++)
                sb.Append(Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Normalize what the user typed: accepts it with or without prefix and dashes, any
    /// case, stray spaces. Returns null if it isn't a plausible key.
    /// </summary>
    public static string? Normalize(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        // Uppercasing first lets any case match the alphabet, and keeping only ASCII letters and
        // digits drops dashes and spaces.
        string raw = new string(input.ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        // Strip "AAB" only when the length is exactly 3 + 25 = 28, so a bare 25-character key that
        // happens to begin with A, A, B keeps those characters.
        if (raw.StartsWith(Prefix) && raw.Length == Prefix.Length + Groups * GroupSize)
            raw = raw[Prefix.Length..];
        // This rejects 0, O, 1 and I, and anything else outside the alphabet.
        if (raw.Length != Groups * GroupSize || raw.Any(c => !Alphabet.Contains(c)))
            return null;
        var sb = new StringBuilder(Prefix);
        for (int g = 0; g < Groups; g++)
        {
            sb.Append('-');
            sb.Append(raw, g * GroupSize, GroupSize);
        }
        return sb.ToString();
    }
}
