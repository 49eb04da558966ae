// Stand-in, net48 build only: Mono's ECDsa.Create() throws NotImplementedException, so this ECDsa
// hands P-256 keys, signing and verifying to BouncyCastle. The alias makes every ECDsa the app
// names mean this class; signatures are IEEE P1363 r||s, as .NET's SignData gives.
global using ECDsa = BrasaRia.Stubs.Mono.BouncyEcdsa;

using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace BrasaRia.Stubs.Mono;

public sealed class BouncyEcdsa : System.Security.Cryptography.ECDsa
{
    private const int FieldBytes = 32;
    private static readonly ECDomainParameters P256 = new(NistNamedCurves.GetByName("P-256"));

    private ECPrivateKeyParameters? _private;
    private ECPublicKeyParameters? _public;

    private BouncyEcdsa()
    {
        KeySizeValue = 256;
        // Only P-256 is offered here, with a fixed 256-bit key size. .NET's ECDsa also supports
        // the P-384 and P-521 curves.
        LegalKeySizesValue = [new KeySizes(256, 256, 0)];
    }

    /// <summary>A fresh P-256 key pair.</summary>
    public static new BouncyEcdsa Create()
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(P256, new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        return new BouncyEcdsa { _private = (ECPrivateKeyParameters)pair.Private, _public = (ECPublicKeyParameters)pair.Public };
    }

    /// <summary>Takes a PUBLIC KEY PEM; the key can then only verify.</summary>
    public void ImportFromPem(string input)
    {
        // Only a PUBLIC KEY block is read, and any private key is dropped. .NET's
        // ECDsa.ImportFromPem also takes PRIVATE KEY and EC PRIVATE KEY blocks.
        if (new PemReader(new StringReader(input)).ReadObject() is not ECPublicKeyParameters key)
            throw new ArgumentException("No EC public key found in the PEM text.", nameof(input));
        _public = key;
        _private = null;
    }

    public string ExportSubjectPublicKeyInfoPem()
    {
        using var text = new StringWriter();
        new PemWriter(text).WriteObject(_public);
        return text.ToString();
    }

    public override byte[] SignHash(byte[] hash)
    {
        var signer = new ECDsaSigner();
        signer.Init(true, new ParametersWithRandom(_private ?? throw new CryptographicException("This key can't sign."), new SecureRandom()));
        var rs = signer.GenerateSignature(hash);
        return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(FieldBytes, rs[0]),
                                  BigIntegers.AsUnsignedByteArray(FieldBytes, rs[1]));
    }

    public override bool VerifyHash(byte[] hash, byte[] signature)
    {
        if (_public is null || signature.Length != 2 * FieldBytes) return false;
        var signer = new ECDsaSigner();
        signer.Init(false, _public);
        return signer.VerifySignature(hash, new BigInteger(1, signature, 0, FieldBytes),
                                      new BigInteger(1, signature, FieldBytes, FieldBytes));
    }

    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
    {
        using var hash = Hash(hashAlgorithm);
        return hash.ComputeHash(data, offset, count);
    }

    protected override byte[] HashData(Stream data, HashAlgorithmName hashAlgorithm)
    {
        using var hash = Hash(hashAlgorithm);
        return hash.ComputeHash(data);
    }

    private static HashAlgorithm Hash(HashAlgorithmName name) =>
        HashAlgorithm.Create(name.Name!) ?? throw new CryptographicException("Unknown hash " + name.Name);
}
