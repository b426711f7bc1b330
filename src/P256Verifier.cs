using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;

namespace ValsaLor.UI;

/// <summary>
/// The launcher's own ECDSA P-256/SHA-256 check, for hosts whose system ECDSA is
/// unavailable (some Wine/Proton builds). Verification only: no secrets pass through
/// here, so plain affine arithmetic is enough.
/// </summary>
internal static class P256Verifier
{
    private static readonly BigInteger P = Hex("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF");
    private static readonly BigInteger A = P - 3;
    private static readonly BigInteger B = Hex("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B");
    private static readonly BigInteger N = Hex("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551");
    private static readonly (BigInteger X, BigInteger Y) G = (
        Hex("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296"),
        Hex("4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5"));

    /// <summary>
    /// spki is the SubjectPublicKeyInfo DER of an uncompressed P-256 key; derSignature is the
    /// SEQUENCE { r INTEGER, s INTEGER } over SHA-256 of payload. Anything malformed is false.
    /// </summary>
    internal static bool Verify(byte[] spki, byte[] payload, byte[] derSignature)
    {
        try
        {
            var key = new AsnReader(spki, AsnEncodingRules.DER).ReadSequence();
            key.ReadSequence();
            var point = key.ReadBitString(out _);
            // 0x04 marks the uncompressed form: X and Y, 32 bytes each.
            if (point.Length != 65 || point[0] != 4) return false;
            var q = (Unsigned(point.AsSpan(1, 32)), Unsigned(point.AsSpan(33, 32)));
            if (q.Item1 >= P || q.Item2 >= P || Mod(q.Item2 * q.Item2 - (q.Item1 * q.Item1 * q.Item1 + A * q.Item1 + B)) != 0) return false;

            var sig = new AsnReader(derSignature, AsnEncodingRules.DER);
            var seq = sig.ReadSequence();
            var r = seq.ReadInteger();
            var s = seq.ReadInteger();
            if (seq.HasData || sig.HasData || r <= 0 || r >= N || s <= 0 || s >= N) return false;

            var e = Unsigned(SHA256.HashData(payload));
            var w = BigInteger.ModPow(s, N - 2, N);
            var sum = Add(Multiply(G, e * w % N), Multiply(q, r * w % N));
            return sum is { } x && x.X % N == r;
        }
        catch (AsnContentException) { return false; }
    }

    private static BigInteger Hex(string hex) => BigInteger.Parse("0" + hex, System.Globalization.NumberStyles.HexNumber);
    private static BigInteger Unsigned(ReadOnlySpan<byte> bytes) => new(bytes, isUnsigned: true, isBigEndian: true);
    private static BigInteger Mod(BigInteger v) => (v % P + P) % P;
    private static BigInteger Inverse(BigInteger v) => BigInteger.ModPow(Mod(v), P - 2, P);

    // Null stands for the point at infinity.
    private static (BigInteger X, BigInteger Y)? Add((BigInteger X, BigInteger Y)? a, (BigInteger X, BigInteger Y)? b)
    {
        if (a is not { } p1) return b;
        if (b is not { } p2) return a;
        BigInteger slope;
        if (p1.X == p2.X)
        {
            if (Mod(p1.Y + p2.Y) == 0) return null;
            slope = Mod(3 * p1.X * p1.X + A) * Inverse(2 * p1.Y);
        }
        else slope = Mod(p2.Y - p1.Y) * Inverse(p2.X - p1.X);
        var x = Mod(slope * slope - p1.X - p2.X);
        return (x, Mod(slope * (p1.X - x) - p1.Y));
    }

    private static (BigInteger X, BigInteger Y)? Multiply((BigInteger X, BigInteger Y) point, BigInteger k)
    {
        (BigInteger X, BigInteger Y)? result = null, addend = point;
        for (; k > 0; k >>= 1)
        {
            if (!k.IsEven) result = Add(result, addend);
            addend = Add(addend, addend);
        }
        return result;
    }
}
