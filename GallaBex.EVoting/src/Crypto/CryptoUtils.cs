/*
 * Shared big-integer and hashing helpers for the crypto code. Numbers cross to bytes as unsigned
 * big-endian and to text as invariant decimal digits. Randomness comes from the system
 * RandomNumberGenerator, either as raw bytes or by rejection sampling in RandomBelow, which
 * RandomCoprime, RandomPrime and the Miller-Rabin test build on. The modular helpers keep results
 * in 0..modulus-1, and hashing is SHA-256 throughout.
 */
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;

namespace GallaBex.EVoting.Crypto;

public static class CryptoUtils
{
    public static BigInteger ToBigInt(byte[] bytes) => new(bytes, isUnsigned: true, isBigEndian: true);

    public static byte[] ToBytes(BigInteger value, int? fixedLength = null)
    {
        var raw = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        // Shorter results are left-padded with zeros, e.g. 0x01FF with length 4 becomes 00 00 01
        // FF.
        if (fixedLength is null || raw.Length == fixedLength) return raw;
        if (raw.Length > fixedLength) throw new InvalidOperationException("Число не помещается в заданную длину");
        var result = new byte[fixedLength.Value];
        raw.CopyTo(result, fixedLength.Value - raw.Length);
        return result;
    }

    public static string Text(BigInteger value) => value.ToString(CultureInfo.InvariantCulture);

    public static BigInteger Parse(string text)
    {
        // NumberStyles.None accepts digits only: no sign, whitespace or separators.
        if (!BigInteger.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            throw new FormatException("Ожидалось целое число без знака");
        return value;
    }

    public static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    public static BigInteger RandomBelow(BigInteger max)
    {
        // Returns a value in 1..max-1, drawn with as many bytes as max has and redrawn until it
        // lands in range. E.g. max = 300 draws 2 bytes (0..65535) and keeps only 1..299.
        if (max <= 2) throw new ArgumentOutOfRangeException(nameof(max));
        var bytes = new byte[max.GetByteCount(isUnsigned: true)];
        BigInteger value;
        do
        {
            RandomNumberGenerator.Fill(bytes);
            value = new BigInteger(bytes, isUnsigned: true, isBigEndian: true);
        }
        while (value < 1 || value >= max);
        return value;
    }

    public static BigInteger RandomCoprime(BigInteger modulus)
    {
        BigInteger value;
        // Redraws until gcd is 1, so the result has an inverse modulo the modulus.
        do value = RandomBelow(modulus);
        while (!IsCoprime(value, modulus));
        return value;
    }

    public static byte[] RandomBytes(int count)
    {
        var data = new byte[count];
        RandomNumberGenerator.Fill(data);
        return data;
    }

    public static BigInteger ModInverse(BigInteger value, BigInteger modulus)
    {
        var a = Mod(value, modulus);
        var m0 = modulus;
        var (x0, x1) = (BigInteger.One, BigInteger.Zero);
        // Extended Euclid tracking only the coefficient of value. E.g. 3 mod 7: the loop ends with
        // a = 1 and x0 = -2, returned as 5, and 3·5 = 15 ≡ 1.
        while (m0 != 0)
        {
            var q = a / m0;
            (a, m0) = (m0, a - q * m0);
            (x0, x1) = (x1, x0 - q * x1);
        }
        if (a != BigInteger.One) throw new ArithmeticException("Обратный элемент не существует: числа не взаимно просты");
        return Mod(x0, modulus);
    }

    public static BigInteger Mod(BigInteger value, BigInteger modulus)
    {
        // C# % keeps the dividend's sign, so -3 mod 7 gives -3 here and 4 after adding the
        // modulus.
        var r = value % modulus;
        return r < 0 ? r + modulus : r;
    }

    public static bool IsCoprime(BigInteger a, BigInteger b) => BigInteger.GreatestCommonDivisor(a, b) == BigInteger.One;

    /// <summary>
    /// Dividing before multiplying keeps the intermediate no larger than the result.
    /// </summary>
    public static BigInteger Lcm(BigInteger a, BigInteger b) => a / BigInteger.GreatestCommonDivisor(a, b) * b;

    public static BigInteger RandomPrime(int bits)
    {
        if (bits < 64) throw new ArgumentOutOfRangeException(nameof(bits));
        var byteCount = (bits + 7) / 8;
        var bytes = new byte[byteCount];
        BigInteger candidate;
        do
        {
            RandomNumberGenerator.Fill(bytes);
            // Setting the top bit fixes the length at byteCount·8 bits; setting the low bit makes
            // every candidate odd.
            bytes[0] |= 0x80;
            bytes[^1] |= 1;
            candidate = new BigInteger(bytes, isUnsigned: true, isBigEndian: true);
        }
        while (!IsProbablePrime(candidate, 32));
        return candidate;
    }

    public static bool IsProbablePrime(BigInteger n, int rounds)
    {
        if (n < 2) return false;
        if (n == 2 || n == 3) return true;
        if (n.IsEven) return false;
        // 2 is handled by the even check above, so the table starts at 3.
        foreach (var small in SmallPrimes)
        {
            if (n == small) return true;
            if (n % small == 0) return false;
        }

        var d = n - 1;
        var s = 0;
        // Writes n-1 as d·2^s with d odd.
        while (d.IsEven) { d /= 2; s++; }
        for (var round = 0; round < rounds; round++)
        {
            BigInteger a;
            // RandomBelow(n-2) yields 1..n-3, and rejecting 1 leaves bases 2..n-3.
            do a = RandomBelow(n - 2);
            while (a < 2);
            var x = BigInteger.ModPow(a, d, n);
            if (x == 1 || x == n - 1) continue;
            var composite = true;
            // Squares up to s-1 more times; reaching n-1 means this base does not prove n
            // composite.
            for (var i = 0; i < s - 1; i++)
            {
                x = BigInteger.ModPow(x, 2, n);
                if (x == n - 1) { composite = false; break; }
            }
            if (composite) return false;
        }
        return true;
    }

    public static byte[] Hash(params byte[][] parts)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Parts are concatenated with no separators or lengths, so ["ab","c"] and ["a","bc"] hash
        // the same.
        foreach (var part in parts) hash.AppendData(part);
        return hash.GetHashAndReset();
    }

    public static byte[] Hash(string text) => SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text));

    public static string HashHex(params byte[][] parts) => Hex(Hash(parts));

    /// <summary>
    /// For equal-length arrays, the time taken does not depend on where the bytes first differ.
    /// </summary>
    public static bool FixedTimeEquals(byte[] a, byte[] b) => CryptographicOperations.FixedTimeEquals(a, b);

    private static readonly int[] SmallPrimes = [3, 5, 7, 11, 13, 17, 19, 23, 29, 31, 37, 41, 43, 47, 53, 59, 61, 67, 71, 73, 79, 83, 89, 97];
}
