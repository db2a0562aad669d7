/*
 * Finds random probable primes of an exact bit length. Odd candidates are drawn four at a time and
 * filtered by trial division with odd primes up to 2000. Survivors get one Miller–Rabin round,
 * whose first exponentiation runs through IModArithmetic. A candidate that passes gets 31 more
 * concurrent rounds; the first to pass all 32 is returned, otherwise a new batch is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace GallaBex.EVoting.Crypto;

/// <summary>
/// Асинхронный поиск простых чисел: отсеивание малыми простыми и раунды Миллера–Рабина.
/// </summary>
public static class PrimeSearch
{
    private const int Rounds = 32;

    private const int Batch = 4;

    /// <summary>Асинхронный путь ключевой церемонии: отсеивание и раунды через IModArithmetic</summary>
    public static async Task<BigInteger> RandomPrimeAsync(
        int bits, IModArithmetic math, CancellationToken cancellationToken = default)
    {
        if (bits < 64) throw new ArgumentOutOfRangeException(nameof(bits));

        while (true)
        {
            // Cancellation is checked once per batch, so a batch already under test finishes its
            // rounds first.
            cancellationToken.ThrowIfCancellationRequested();

            var candidates = new List<BigInteger>(Batch);
            while (candidates.Count < Batch)
            {
                var candidate = RandomOdd(bits);
                if (PassesSieve(candidate)) candidates.Add(candidate);
            }

            var firstRound = await Task.WhenAll(candidates.Select(n => RoundAsync(n, math)));
            for (var index = 0; index < candidates.Count; index++)
            {
                if (!firstRound[index]) continue;
                var rest = await Task.WhenAll(Enumerable.Range(0, Rounds - 1)
                    .Select(_ => RoundAsync(candidates[index], math)));
                if (rest.All(passed => passed)) return candidates[index];
            }
        }
    }

    private static BigInteger RandomOdd(int bits)
    {
        var buffer = new byte[(bits + 7) / 8];
        System.Security.Cryptography.RandomNumberGenerator.Fill(buffer);
        var spare = buffer.Length * 8 - bits;
        // For bits 100 the buffer has 13 bytes and spare is 4. The mask 0x0F clears the extra high
        // bits and 0x08 sets bit 99, so the result has exactly 100 bits; setting the last byte's
        // low bit makes it odd.
        buffer[0] &= (byte)(0xFF >> spare);
        buffer[0] |= (byte)(0x80 >> spare);
        buffer[^1] |= 1;
        return new BigInteger(buffer, isUnsigned: true, isBigEndian: true);
    }

    private static bool PassesSieve(BigInteger candidate)
    {
        foreach (var prime in SmallPrimes)
        {
            // Candidates of 64 bits or more never equal a small prime, so divisibility by any of
            // them rejects the candidate.
            if (candidate % prime == 0) return candidate == prime;
        }
        return true;
    }

    private static async Task<bool> RoundAsync(BigInteger n, IModArithmetic math)
    {
        // For example, n = 13 gives d = 3 and r = 2, since 12 = 2²·3.
        var d = n - 1;
        var r = 0;
        while (d.IsEven)
        {
            d >>= 1;
            r++;
        }

        BigInteger a;
        do
        {
            // Bases below 2 are redrawn.
            a = CryptoUtils.RandomBelow(n - 2);
        } while (a < 2);

        var x = await math.PowAsync(a, d, n);
        if (x.IsOne || x == n - 1) return true;

        for (var i = 0; i < r - 1; i++)
        {
            x = BigInteger.ModPow(x, 2, n);
            if (x == n - 1) return true;
        }
        return false;
    }

    private static readonly int[] SmallPrimes = Sieve(2_000);

    private static int[] Sieve(int limit)
    {
        var composite = new bool[limit + 1];
        var primes = new List<int>();
        for (var i = 3; i <= limit; i += 2)
        {
            if (composite[i]) continue;
            primes.Add(i);
            for (var j = i * (long)i; j <= limit; j += 2L * i)
            {
                composite[(int)j] = true;
            }
        }
        return primes.ToArray();
    }
}
