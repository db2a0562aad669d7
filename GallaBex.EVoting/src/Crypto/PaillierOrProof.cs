/*
 * Builds and checks a non-interactive proof that a Paillier ciphertext encrypts one value from an
 * allowed list. CreateAsync simulates every other branch with a random challenge and response and
 * commits honestly on the true branch. It then hashes the key, ciphertext, context, allowed values
 * and all commitments, and sets the true challenge so that all challenges sum to that hash mod
 * 2^256. Verify repeats the per-branch check response^n = commitment·target^challenge mod n² and
 * recomputes the same hash.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace GallaBex.EVoting.Crypto;

/// <summary>
/// Доказательство того, что шифр — шифрование одного из допустимых значений,
/// без раскрытия, какого именно. Вызов получается по Фиату–Шамиру: фиктивные
/// ветви получают случайные вызовы и ответы, а вызов настоящей ветви — это
/// хеш минус сумма фиктивных вызовов.
/// </summary>
public sealed record PaillierOrProof(IReadOnlyList<PaillierOrProofBranch> Branches)
{
    private const int ChallengeBytes = 32;

    public static PaillierOrProof Create(
        PaillierPublicKey key,
        PaillierCiphertext ciphertext,
        BigInteger message,
        BigInteger randomizer,
        IReadOnlyList<BigInteger> allowed,
        byte[] context)
        => CreateAsync(LocalModArithmetic.Instance, key, ciphertext, message, randomizer, allowed, context)
            .GetAwaiter().GetResult();

    /// <inheritdoc cref="Create"/>
    public static async Task<PaillierOrProof> CreateAsync(
        IModArithmetic math,
        PaillierPublicKey key,
        PaillierCiphertext ciphertext,
        BigInteger message,
        BigInteger randomizer,
        IReadOnlyList<BigInteger> allowed,
        byte[] context)
    {
        // If allowed contains duplicates, the first match becomes the true branch.
        var trueIndex = IndexOf(allowed, message);
        if (trueIndex < 0)
            throw new ArgumentException("Шифруемое значение не входит в список допустимых", nameof(message));

        BigInteger[] commitments = new BigInteger[allowed.Count];
        BigInteger[] challenges = new BigInteger[allowed.Count];
        BigInteger[] responses = new BigInteger[allowed.Count];

        // secret blinds the true branch: its n-th power mod n² is that branch's commitment, and it
        // is a factor of the response.
        var secret = CryptoUtils.RandomCoprime(key.N);
        var trueCommitment = math.PowAsync(secret, key.N, key.N2);

        var fakes = new List<Task>(allowed.Count);
        if (allowed.Count > 1)
        {
            // c⁻¹·(1 + m·n) mod n² is the inverse of the branch target c·(1 − m·n), so each
            // simulated commitment z^n·target^−e passes the verifier's check without the
            // randomizer.
            var inverse = await math.InverseAsync(ciphertext.Value, key.N2);
            for (var index = 0; index < allowed.Count; index++)
            {
                if (index == trueIndex) continue;
                // The challenge and response must be stored before Fake starts, because the task
                // reads them from the shared arrays. Each task writes only its own commitment
                // slot.
                challenges[index] = CryptoUtils.RandomBelow(ChallengeModulus);
                responses[index] = CryptoUtils.RandomCoprime(key.N);
                fakes.Add(Fake(index, CryptoUtils.Mod(
                    inverse * GPower(key, allowed[index]), key.N2)));
            }
        }
        await Task.WhenAll(fakes);
        // The true commitment is stored only after the fakes finish, so the hash covers every
        // commitment.
        commitments[trueIndex] = await trueCommitment;

        var challenge = Challenge(key, ciphertext, allowed, commitments, context);
        var fake = BigInteger.Zero;
        for (var index = 0; index < allowed.Count; index++)
        {
            if (index != trueIndex) fake += challenges[index];
        }
        // With two branches, a hash H and a fake challenge e1, the true challenge is (H − e1) mod
        // 2^256, so the sum matches the hash.
        challenges[trueIndex] = CryptoUtils.Mod(challenge - fake, ChallengeModulus);
        // z = s·r^e mod n. When c = (1+n)^m·r^n, the target is r^n and z^n ≡ s^n·(r^n)^e mod n².
        // This still holds after z is reduced mod n, because values equal mod n have equal n-th
        // powers mod n².
        responses[trueIndex] = CryptoUtils.Mod(
            secret * await math.PowAsync(randomizer, challenges[trueIndex], key.N), key.N);

        var branches = new PaillierOrProofBranch[allowed.Count];
        for (var index = 0; index < allowed.Count; index++)
        {
            branches[index] = new PaillierOrProofBranch(
                CryptoUtils.Text(commitments[index]),
                CryptoUtils.Text(challenges[index]),
                CryptoUtils.Text(responses[index]));
        }
        return new PaillierOrProof(branches);

        async Task Fake(int index, BigInteger inverseTarget)
        {
            var commitment = math.PowAsync(responses[index], key.N, key.N2);
            var targetPower = math.PowAsync(inverseTarget, challenges[index], key.N2);
            commitments[index] = CryptoUtils.Mod(await commitment * await targetPower, key.N2);
        }
    }

    private static readonly BigInteger ChallengeModulus = BigInteger.One << 256;

    public bool Verify(
        PaillierPublicKey key,
        PaillierCiphertext ciphertext,
        IReadOnlyList<BigInteger> allowed,
        byte[] context)
    {
        // An empty proof, or one whose branch count differs from allowed, is rejected before any
        // arithmetic.
        if (Branches.Count != allowed.Count || Branches.Count == 0) return false;
        if (!key.IsValidCiphertext(ciphertext)) return false;

        try
        {
            var targets = Targets(key, ciphertext, allowed);
            var commitments = new BigInteger[allowed.Count];
            BigInteger challengeSum = BigInteger.Zero;

            for (var index = 0; index < allowed.Count; index++)
            {
                var commitment = CryptoUtils.Parse(Branches[index].Commitment);
                var challenge = CryptoUtils.Parse(Branches[index].Challenge);
                var response = CryptoUtils.Parse(Branches[index].Response);

                // Each value must lie in its range: commitment in (0, n²), challenge in [0,
                // 2^256), and response a unit of n below n.
                if (commitment <= 0 || commitment >= key.N2) return false;
                if (challenge < 0 || challenge >= ChallengeModulus) return false;
                if (response <= 0 || response >= key.N) return false;
                if (!CryptoUtils.IsCoprime(response, key.N)) return false;

                var left = BigInteger.ModPow(response, key.N, key.N2);
                var right = CryptoUtils.Mod(
                    commitment * BigInteger.ModPow(targets[index], challenge, key.N2), key.N2);
                if (left != right) return false;

                commitments[index] = commitment;
                challengeSum += challenge;
            }

            var expected = Challenge(key, ciphertext, allowed, commitments, context);
            // Challenges are summed as plain integers and reduced only at the end, matching how
            // CreateAsync derives the true challenge.
            return CryptoUtils.Mod(challengeSum, ChallengeModulus) == expected;
        }
        catch (Exception exception) when (exception is FormatException or ArithmeticException)
        {
            // Malformed text or an arithmetic failure makes the proof invalid instead of throwing.
            return false;
        }
    }

    private static BigInteger[] Targets(
        PaillierPublicKey key, PaillierCiphertext ciphertext, IReadOnlyList<BigInteger> allowed)
    {
        var targets = new BigInteger[allowed.Count];
        for (var index = 0; index < allowed.Count; index++)
        {
            // target = c·(1 − m·n) mod n², which is c divided by (1+n)^m, since (1+n)^m ≡ 1 + m·n
            // mod n².
            targets[index] = CryptoUtils.Mod(
                ciphertext.Value * CryptoUtils.Mod(BigInteger.One - allowed[index] * key.N, key.N2), key.N2);
        }
        return targets;
    }

    // (1 + value·n) mod n²
    private static BigInteger GPower(PaillierPublicKey key, BigInteger value)
        => CryptoUtils.Mod(BigInteger.One + value * key.N, key.N2);

    private static BigInteger Challenge(
        PaillierPublicKey key,
        PaillierCiphertext ciphertext,
        IReadOnlyList<BigInteger> allowed,
        IReadOnlyList<BigInteger> commitments,
        byte[] context)
    {
        var parts = new List<byte[]>
        {
            CryptoUtils.ToBytes(key.N),
            CryptoUtils.ToBytes(ciphertext.Value),
            context,
        };
        // Allowed values are hashed as value + 1. CreateAsync and Verify share this method, so
        // both see the same order and encoding.
        foreach (var value in allowed) parts.Add(CryptoUtils.ToBytes(value + 1));
        foreach (var commitment in commitments) parts.Add(CryptoUtils.ToBytes(commitment));

        // The digest is reduced into the same range as the branch challenges.
        return CryptoUtils.ToBigInt(CryptoUtils.Hash(parts.ToArray())) % ChallengeModulus;
    }

    private static int IndexOf(IReadOnlyList<BigInteger> allowed, BigInteger value)
    {
        for (var index = 0; index < allowed.Count; index++)
        {
            if (allowed[index] == value) return index;
        }
        return -1;
    }
}

public sealed record PaillierOrProofBranch(string Commitment, string Challenge, string Response);
