/*
 * Splits a secret between 1 and Prime−1 into shares that are points on a random polynomial of
 * degree threshold−1, and rebuilds it from threshold distinct shares by Lagrange interpolation at
 * zero. Split uses the threshold and share count fixed by the constructor. Reconstruct is static
 * and takes the threshold as an argument, so callers must pass the value used when splitting.
 */
using System.Numerics;

namespace GallaBex.EVoting.Crypto;

/// <summary>
/// Пороговое распределение секрета по схеме Шамира (t из n) над простым полем.
/// </summary>
public sealed class ThresholdSecretSharing
{
    public static readonly BigInteger Prime = BigInteger.Parse(
        "115792089237316195423570985008687907853269984665640564039457584007913129639747");

    private readonly int _threshold;
    private readonly int _parts;

    public ThresholdSecretSharing(int threshold, int parts)
    {
        if (threshold < 2) throw new ArgumentOutOfRangeException(nameof(threshold), "Минимум две доли");
        if (parts < threshold) throw new ArgumentOutOfRangeException(nameof(parts), "Долей меньше порога");
        if (parts > 32) throw new ArgumentOutOfRangeException(nameof(parts), "Не больше 32 долей");
        _threshold = threshold;
        _parts = parts;
    }

    public List<SecretShare> Split(BigInteger secret)
    {
        if (secret <= 0 || secret >= Prime)
            throw new ArgumentOutOfRangeException(nameof(secret), "Секрет должен быть меньше модуля поля");
        // Coefficient 0 is the secret, so the polynomial evaluated at x = 0 yields it.
        var coefficients = new BigInteger[_threshold];
        coefficients[0] = secret;
        for (int i = 1; i < _threshold; i++)
            coefficients[i] = CryptoUtils.RandomBelow(Prime);
        var result = new List<SecretShare>(_parts);
        // X starts at 1, since a share at x = 0 would reveal the secret.
        for (int x = 1; x <= _parts; x++)
            result.Add(new SecretShare(x, Evaluate(coefficients, x)));
        return result;
    }

    public static BigInteger Reconstruct(IReadOnlyList<SecretShare> shares, int threshold)
    {
        // Shares with a repeated X are dropped, since they would make a Lagrange denominator zero;
        // only the first threshold distinct ones are used.
        var picked = shares.DistinctBy(s => s.X).ToList();
        if (picked.Count < threshold)
            throw new InvalidOperationException($"Нужно не меньше {threshold} различных долей, получено {picked.Count}");
        picked = picked.Take(threshold).ToList();
        BigInteger result = 0;
        for (int i = 0; i < picked.Count; i++)
        {
            BigInteger numerator = 1;
            BigInteger denominator = 1;
            for (int j = 0; j < picked.Count; j++)
            {
                if (i == j) continue;
                // Lagrange basis at zero is the product of (0 − xj)/(xi − xj): with X values 1 and
                // 2, share 1 gets 2 and share 2 gets −1 mod Prime.
                numerator = CryptoUtils.Mod(numerator * (-picked[j].X), Prime);
                denominator = CryptoUtils.Mod(denominator * (picked[i].X - picked[j].X), Prime);
            }
            var basis = CryptoUtils.Mod(numerator * CryptoUtils.ModInverse(denominator, Prime), Prime);
            result = CryptoUtils.Mod(result + picked[i].Y * basis, Prime);
        }
        return result;
    }

    private static BigInteger Evaluate(BigInteger[] coefficients, int x)
    {
        BigInteger acc = 0;
        // Horner's rule from the highest coefficient down, reducing mod Prime at each step.
        for (int i = coefficients.Length - 1; i >= 0; i--)
            acc = CryptoUtils.Mod(acc * x + coefficients[i], Prime);
        return acc;
    }
}

public sealed record SecretShare(int X, BigInteger Y);
