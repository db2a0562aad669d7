/*
 * Decrypts ciphertexts with λ and μ, recovers the encryption randomizer from a ciphertext and its
 * known plaintext, and round-trips the key through JSON with both values stored as text.
 */
using System.Numerics;
using System.Text.Json;

namespace GallaBex.EVoting.Crypto;

/// <summary>
/// Ключ подсчёта <c>λ = lcm(p−1, q−1)</c>, <c>μ = λ⁻¹ mod n</c>.
/// </summary>
public sealed record PaillierPrivateKey(BigInteger Lambda, BigInteger Mu)
{
    public BigInteger Decrypt(PaillierPublicKey publicKey, PaillierCiphertext ciphertext)
    {
        var u = BigInteger.ModPow(ciphertext.Value, Lambda, publicKey.N2);
        // L(u) = (u − 1)/n. For a ciphertext coprime to n, u is 1 mod n, so the division is exact.
        var message = (u - BigInteger.One) / publicKey.N;
        return CryptoUtils.Mod(message * Mu, publicKey.N);
    }

    public BigInteger RecoverRandomness(
        PaillierPublicKey publicKey,
        PaillierCiphertext ciphertext,
        BigInteger message)
    {
        var n = publicKey.N;
        var inverse = CryptoUtils.Mod(BigInteger.One - message * n, publicKey.N2);
        var randomizerPower = CryptoUtils.Mod(ciphertext.Value * inverse, publicKey.N2);
        // c·(1 − m·n) leaves r^n. Raising r^n mod n to n⁻¹ mod λ returns r, since r^λ ≡ 1 mod n
        // for r coprime to n.
        var lambdaInverse = CryptoUtils.ModInverse(CryptoUtils.Mod(n, Lambda), Lambda);
        return BigInteger.ModPow(CryptoUtils.Mod(randomizerPower, n), lambdaInverse, n);
    }

    public string ToJson() => JsonSerializer.Serialize(
        new Material(CryptoUtils.Text(Lambda), CryptoUtils.Text(Mu)));

    public static PaillierPrivateKey FromJson(string json)
    {
        // A JSON literal null deserializes to null and is reported as a corrupted key.
        var material = JsonSerializer.Deserialize<Material>(json)
            ?? throw new KeyCustodyException("Ключ подсчёта повреждён");

        return new PaillierPrivateKey(
            CryptoUtils.Parse(material.Lambda),
            CryptoUtils.Parse(material.Mu));
    }

    private sealed record Material(string Lambda, string Mu);
}
