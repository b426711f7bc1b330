/*
 * Checks P256Verifier against P-256 signatures made by .NET's ECDsa in DER form. It also checks
 * that UpdateManifest.Open refuses a manifest whose payload was signed by a freshly made key.
 */
using System.Security.Cryptography;
using System.Text;
using ValsaLor.UI;

namespace ValsaLor.Tests;

public class SignatureTests
{
    [Fact]
    public void P256Verifier_accepts_a_system_ECDSA_signature_and_rejects_a_changed_payload()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var spki = key.ExportSubjectPublicKeyInfo();
        var payload = Encoding.UTF8.GetBytes("{\"kind\":\"valsalor\"}");
        var signature = key.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);

        Assert.True(P256Verifier.Verify(spki, payload, signature));
        // Flipping one bit of the payload must make Verify return false. Dropping the last byte of
        // the signature must do the same.
        payload[2] ^= 1;
        Assert.False(P256Verifier.Verify(spki, payload, signature));
        Assert.False(P256Verifier.Verify(spki, payload, signature[..^1]));
    }

    [Fact]
    public void A_manifest_signed_with_another_key_is_refused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = Encoding.UTF8.GetBytes("{\"kind\":\"valsalor\",\"channel\":\"live\"}");
        var body = "{\"payload\":\"" + Convert.ToBase64String(payload) + "\",\"sig\":\"" +
            Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) + "\"}";

        // The key is created in this test, so the signature cannot match the key Open checks
        // against, and Open must throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => UpdateManifest.Open(body, "valsalor"));
    }
}
