/*
 * Covers the key format and the signed token without any network: key generation and
 * normalization, and token verification against tampering, the wrong key and malformed input.
 */
using System.Text.RegularExpressions;

namespace BrasaRia.App.Tests;

public class LicensingTests
{
    [Fact]
    public void NewKey_gives_distinct_keys_that_are_already_normal()
    {
        var key = LicenseKeys.NewKey();
        // Keys are AAB followed by five dash-separated groups of five, drawn from A–Z and 2–9
        // without I, O, 0 and 1.
        Assert.Matches(new Regex("^AAB(-[A-HJ-NP-Z2-9]{5}){5}$"), key);
        Assert.Equal(key, LicenseKeys.Normalize(key));
        Assert.NotEqual(key, LicenseKeys.NewKey());
    }

    /// <summary>
    /// Case, spaces and dashes are ignored. Row 2 has 25 characters with no prefix, so AAB is added
    /// in front and the input's own leading AAB becomes the first group. Row 3 ends in O, which is
    /// outside the alphabet. Rows 4 and 5 are too short or blank.
    /// </summary>
    [Theory]
    [InlineData(" aab abcde-fghjk mnpqr stuvw-xyz23 ", Fixtures.Code)]
    [InlineData("AABCDEFGHJKMNPQRSTUVWXYZ2", "AAB-AABCD-EFGHJ-KMNPQ-RSTUV-WXYZ2")]
    [InlineData("AAB-ABCDE-FGHJK-MNPQR-STUVW-XYZ2O", null)]
    [InlineData("AAB-ABCDE-FGHJK", null)]
    [InlineData("  ", null)]
    public void Normalize_takes_any_case_and_spacing_and_refuses_what_isnt_a_key(string input, string? expected) =>
        Assert.Equal(expected, LicenseKeys.Normalize(input));

    [Fact]
    public void Token_verifies_only_as_signed_and_with_the_signing_key()
    {
        var token = Fixtures.Token();
        var publicKey = LicenseToken.LoadPublicKey(Fixtures.Key.ExportSubjectPublicKeyInfoPem());

        // A trailing newline, as from a pasted or saved token, still verifies.
        var payload = LicenseToken.Verify(token + "\n", publicKey);
        Assert.Equal(Fixtures.Code, payload!.Key);
        Assert.Equal("Test Customer", payload.Customer);

        // The token's first part is the payload in unpadded base64url. Changing the customer name
        // and re-encoding it leaves the old signature, which no longer matches.
        var parts = token.Split('.');
        var forged = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
            System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(PadB64(parts[0]))).Replace("Test Customer", "Free Customer")));
        Assert.Null(LicenseToken.Verify(forged.TrimEnd('=') + "." + parts[1], publicKey));
        // A freshly generated key did not sign this token, so verification fails.
        Assert.Null(LicenseToken.Verify(token, ECDsa.Create()));
        Assert.Null(LicenseToken.Verify("not-a-token", publicKey));
        // Three dot-separated parts are rejected, not just a string with no dot.
        Assert.Null(LicenseToken.Verify("a.b.c", publicKey));
    }

    /// <summary>
    /// Turns base64url into standard base64 and pads to a multiple of four. For example, a
    /// 10-character input gets (4 - 2) % 4 = 2 '=' signs; a 12-character input gets none.
    /// </summary>
    private static string PadB64(string s) =>
        s.Replace('-', '+').Replace('_', '/') + new string('=', (4 - s.Length % 4) % 4);
}
