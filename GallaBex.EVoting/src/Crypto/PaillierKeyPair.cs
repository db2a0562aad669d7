/*
 * Generates a Paillier key pair from two random primes, each half the requested size. Create finds
 * them synchronously through CryptoUtils, and CreateAsync searches for both at once through an
 * IModArithmetic backend. The result pairs the public modulus n with λ and μ for decryption.
 */
using System;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace GallaBex.EVoting.Crypto;

public sealed class PaillierKeyPair
{
    private PaillierKeyPair(PaillierPublicKey publicKey, PaillierPrivateKey privateKey)
    {
        PublicKey = publicKey;
        PrivateKey = privateKey;
    }

    public PaillierPublicKey PublicKey { get; }
    public PaillierPrivateKey PrivateKey { get; }

    public static PaillierKeyPair Create(int keyBits = 2048)
    {
        if (keyBits < 1024) throw new ArgumentOutOfRangeException(nameof(keyBits), "Минимум 1024 бита");

        BigInteger p, q, n, lambda;
        // Retries until the primes differ and gcd(pq, (p−1)(q−1)) is 1. n is assigned only when p
        // differs from q, which is enough because the loop repeats otherwise.
        do
        {
            p = CryptoUtils.RandomPrime(keyBits / 2);
            q = CryptoUtils.RandomPrime(keyBits / 2);
        } while (p == q || !CryptoUtils.IsCoprime(n = p * q, (p - 1) * (q - 1)));

        lambda = CryptoUtils.Lcm(p - 1, q - 1);
        var publicKey = new PaillierPublicKey(n);
        // μ is λ⁻¹ mod n, the factor Decrypt multiplies by after computing L(c^λ).
        var mu = CryptoUtils.ModInverse(lambda, n);
        return new PaillierKeyPair(publicKey, new PaillierPrivateKey(lambda, mu));
    }

    public static async Task<PaillierKeyPair> CreateAsync(
        int keyBits, IModArithmetic math, CancellationToken cancellationToken = default)
    {
        if (keyBits < 1024) throw new ArgumentOutOfRangeException(nameof(keyBits), "Минимум 1024 бита");

        BigInteger p, q, n, lambda;
        do
        {
            // With keyBits 2048, each of the two tasks looks for a 1024-bit prime.
            var primes = await Task.WhenAll(
                PrimeSearch.RandomPrimeAsync(keyBits / 2, math, cancellationToken),
                PrimeSearch.RandomPrimeAsync(keyBits / 2, math, cancellationToken));
            p = primes[0];
            q = primes[1];
        } while (p == q || !CryptoUtils.IsCoprime(n = p * q, (p - 1) * (q - 1)));

        lambda = CryptoUtils.Lcm(p - 1, q - 1);
        var mu = await math.InverseAsync(lambda, n);
        return new PaillierKeyPair(new PaillierPublicKey(n), new PaillierPrivateKey(lambda, mu));
    }
}
