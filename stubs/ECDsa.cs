// Stand-in for System.Security.Cryptography.ECDsa, which Mono does not implement (Create throws
// NotImplementedException). Only the members LauncherRelease.Signed calls; the verification itself
// is BouncyCastle's.
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography;

internal sealed class ECDsa : IDisposable
{
    private ECPublicKeyParameters? key;

    public static ECDsa Create() => new();

    public int KeySize => key?.Parameters.Curve.FieldSize ?? 0;

    public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
    {
        try { key = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(source.ToArray()); }
        catch (Exception e) when (e is ArgumentException or InvalidCastException or IOException or InvalidOperationException)
        {
            throw new CryptographicException("not an EC public key", e);
        }
        bytesRead = source.Length;
    }

    // The signature is r||s, each half as long as the key's field.
    public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm)
    {
        if (key is null || hashAlgorithm != HashAlgorithmName.SHA256) throw new CryptographicException("no key");
        var verifier = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        verifier.Init(false, key);
        verifier.BlockUpdate(data, 0, data.Length);
        return verifier.VerifySignature(signature);
    }

    public void Dispose() { }
}
