/*
 * Implements the Paillier public key with g = N + 1: encryption, homomorphic addition of
 * ciphertexts and checks of ciphertext form. Every operation reduces modulo N². Besides the
 * synchronous Encrypt, EncryptAsync sends the costly exponentiation of the randomizer through
 * IModArithmetic. LocalModArithmetic performs that work in-process.
 */
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace GallaBex.EVoting.Crypto;

/// <summary>
/// Each operation completes synchronously and returns an already finished task.
/// </summary>
public sealed class LocalModArithmetic : IModArithmetic
{
    public static readonly LocalModArithmetic Instance = new();
    public Task<BigInteger> PowAsync(BigInteger value, BigInteger exponent, BigInteger modulus) =>
        Task.FromResult(BigInteger.ModPow(value, exponent, modulus));
    public Task<BigInteger> InverseAsync(BigInteger value, BigInteger modulus) =>
        Task.FromResult(CryptoUtils.ModInverse(value, modulus));
}

public sealed record PaillierPublicKey(BigInteger N)
{
    public BigInteger N2 { get; } = N * N;
    public BigInteger G => N + 1;

    public static PaillierPublicKey Parse(string n) => new(CryptoUtils.Parse(n));

    public PaillierCiphertext Encrypt(BigInteger message) =>
        Encrypt(message, CryptoUtils.RandomCoprime(N));

    public PaillierCiphertext Encrypt(BigInteger message, BigInteger randomizer)
    {
        if (message < 0 || message >= N)
            throw new ArgumentOutOfRangeException(nameof(message));
        // Because (N+1)^m ≡ 1 + mN mod N², g^m needs no exponentiation. For N = 15 and m = 2, this
        // gives 1 + 30 = 31 mod 225.
        var gm = CryptoUtils.Mod(BigInteger.One + message * N, N2);
        var rn = BigInteger.ModPow(randomizer, N, N2);
        return new PaillierCiphertext(CryptoUtils.Mod(gm * rn, N2));
    }

    /// The same Enc, with the modexp of the randomizer asked of the seam.
    public async Task<PaillierCiphertext> EncryptAsync(
        IModArithmetic math, BigInteger message, BigInteger randomizer)
    {
        if (message < 0 || message >= N)
            throw new ArgumentOutOfRangeException(nameof(message));
        var gm = CryptoUtils.Mod(BigInteger.One + message * N, N2);
        var rn = await math.PowAsync(randomizer, N, N2);
        return new PaillierCiphertext(CryptoUtils.Mod(gm * rn, N2));
    }

    public PaillierCiphertext Add(PaillierCiphertext a, PaillierCiphertext b) =>
        new(CryptoUtils.Mod(a.Value * b.Value, N2));

    /// <summary>
    /// The seed Encrypt(0, 1) equals 1, the identity of multiplication, so an empty sequence yields
    /// ciphertext 1.
    /// </summary>
    public PaillierCiphertext Sum(IEnumerable<PaillierCiphertext> ciphertexts) =>
        ciphertexts.Aggregate(Encrypt(0, BigInteger.One), Add);

    public PaillierCiphertext ReEncrypt(PaillierCiphertext ciphertext) =>
        Add(ciphertext, Encrypt(0));

    /// <summary>
    /// Value 1 is Encrypt(0) with randomizer 1, the same seed that Sum starts from.
    /// </summary>
    public PaillierCiphertext Zero => new(BigInteger.One);

    /// <summary>
    /// A message outside 0..N−1, a randomizer outside 1..N−1 or a malformed ciphertext returns
    /// false rather than throwing.
    /// </summary>
    public bool IsEncryptionOf(PaillierCiphertext ciphertext, BigInteger message, BigInteger randomizer)
    {
        if (!(message >= 0 && message < N && randomizer > 0 && randomizer < N && IsValidCiphertext(ciphertext)))
            return false;
        return Encrypt(message, randomizer).Value == ciphertext.Value;
    }

    /// <summary>
    /// A valid ciphertext lies strictly between 0 and N² and shares no factor with N.
    /// </summary>
    public bool IsValidCiphertext(PaillierCiphertext ciphertext) =>
        ciphertext.Value > BigInteger.Zero &&
        ciphertext.Value < N2 &&
        CryptoUtils.IsCoprime(ciphertext.Value, N);
}

public readonly record struct PaillierCiphertext(BigInteger Value)
{
    public static PaillierCiphertext Parse(string text) => new(CryptoUtils.Parse(text));
    public override string ToString() => CryptoUtils.Text(Value);
    public byte[] ToBytes() => CryptoUtils.ToBytes(Value);
}
