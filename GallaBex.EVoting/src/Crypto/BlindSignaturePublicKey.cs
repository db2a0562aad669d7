/*
 * Performs the client side of an RSA blind signature. Blind hashes the message onto the range
 * below N and hides it as h·r^E mod N with a random r. Unblind multiplies the returned value by
 * r⁻¹, and Verify compares s^E mod N with the same hash, so callers must keep r from Blind for
 * Unblind.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace GallaBex.EVoting.Crypto;

public sealed record BlindSignaturePublicKey(BigInteger N, BigInteger E)
{
    public static BlindSignaturePublicKey Parse(string n, string e) => new(CryptoUtils.Parse(n), CryptoUtils.Parse(e));

    public (BigInteger BlindedMessage, BigInteger Blinding) Blind(byte[] message)
    {
        var h = FullDomainHash(message);
        // r is drawn coprime to N, so ModInverse in Unblind can always invert it.
        var r = CryptoUtils.RandomCoprime(N);
        return (CryptoUtils.Mod(h * BigInteger.ModPow(r, E, N), N), r);
    }

    public BigInteger Unblind(BigInteger blindedSignature, BigInteger blinding) => CryptoUtils.Mod(blindedSignature * CryptoUtils.ModInverse(blinding, N), N);

    public bool Verify(byte[] message, BigInteger signature)
    {
        // Values outside 1..N-1 are rejected before any modular arithmetic.
        if (signature <= BigInteger.Zero || signature >= N) return false;
        return BigInteger.ModPow(signature, E, N) == FullDomainHash(message);
    }

    public BigInteger FullDomainHash(byte[] message)
    {
        var bytes = N.GetByteCount(isUnsigned: true);
        // Output is as many bytes as N; e.g. a 256-byte N takes eight 32-byte SHA-256 chunks.
        var output = Mgf1(message, bytes);
        // Clearing the top bit lowers the value; anything still at or above N is reduced mod N
        // below.
        output[0] &= 0x7F;
        var value = CryptoUtils.ToBigInt(output);
        return value >= N ? value % N : value;
    }

    private static byte[] Mgf1(byte[] seed, int length)
    {
        var result = new byte[length];
        var offset = 0;
        uint counter = 0;
        while (offset < length)
        {
            var counterBytes = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(counterBytes, counter);
            // Each chunk is SHA-256 of the seed followed by the 4-byte big-endian counter.
            var chunk = CryptoUtils.Hash(seed, counterBytes);
            var count = Math.Min(chunk.Length, length - offset);
            Array.Copy(chunk, 0, result, offset, count);
            offset += count;
            counter++;
        }
        return result;
    }
}
