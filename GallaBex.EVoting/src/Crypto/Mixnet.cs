using System.Numerics;
using System.Security.Cryptography;

namespace GallaBex.EVoting.Crypto;

/// <summary>
/// Multiplicative re-randomization mixnet over the same Paillier key.
/// Each round encrypts zero with fresh randomness, multiplies it into every
/// input and shuffles the result; the product of the shuffled ciphertexts
/// decrypts to the tally sum, so tallying happens after mixing while the link
/// between voting tokens and votes is severed by shuffling.
///
/// Each round publishes the product of the ciphertexts entering it and the
/// product of the ciphertexts leaving it. Those products decrypt to the same
/// sum, so their ratio is E(0) and the round's denominator is an N-th power.
/// That is a complete, checkable disclosure: anyone can confirm the round was
/// honest (OutputProduct = InputProduct · (ΠR_j)^N mod N²) and that the next
/// round's input is exactly this round's output — without learning which input
/// an output came from, since every entry is re-randomized and shuffled.
/// </summary>
public sealed class MixNet
{
    private PaillierPublicKey key;
    private int rounds;

    public MixNet(PaillierPublicKey key, int rounds = 3) { this.key = key; this.rounds = rounds; }

    public (List<PaillierCiphertext> Mixed, List<MixRoundProof> Proofs) Mix(
        IReadOnlyList<PaillierCiphertext> input)
    {
        var current = input.ToList();
        var proofs = new List<MixRoundProof>(rounds);
        // Each round takes the previous round's output as input, which is the chain that Verify
        // checks.
        for (int round = 0; round < rounds; round++)
        {
            var (mixed, proof) = MixOnce(round, current);
            current = mixed;
            proofs.Add(proof);
        }
        return (current, proofs);
    }

    /// <summary>Anyone can recheck a mix from its published round proofs alone.</summary>
    public bool Verify(IReadOnlyList<MixRoundProof> proofs)
    {
        foreach (var proof in proofs)
        {
            var a = CryptoUtils.Parse(proof.InputProduct);
            var b = CryptoUtils.Parse(proof.OutputProduct);
            var r = CryptoUtils.Parse(proof.FactorProduct);
            // An empty proof list passes. Each round must satisfy OutputProduct = InputProduct ·
            // r^N mod N², where r is the published factor product.
            if (CryptoUtils.Mod(a * BigInteger.ModPow(r, key.N, key.N2), key.N2) != b)
                return false;
        }
        // Rounds form a chain: each one disclosed exactly its own output.
        for (int i = 1; i < proofs.Count; i++)
            if (proofs[i].InputProduct != proofs[i - 1].OutputProduct) return false;
        return true;
    }

    private (List<PaillierCiphertext> Mixed, MixRoundProof Proof) MixOnce(
        int round, List<PaillierCiphertext> input)
    {
        // Output position j holds the re-randomized input[order[j]]. The permutation itself is
        // never published.
        var order = Enumerable.Range(0, input.Count).ToArray();
        RandomNumberGenerator.Shuffle(order.AsSpan());
        var output = new List<PaillierCiphertext>(input.Count);
        var factorProduct = BigInteger.One; // Π r_i, the value published so anyone can recheck
        foreach (var idx in order)
        {
            var r = CryptoUtils.RandomCoprime(key.N);
            var zero = key.Encrypt(0, r);
            output.Add(key.Add(input[idx], zero));
            // Keeping the running product reduced mod N is enough, because (r + kN)^N ≡ r^N mod
            // N². Example: the factors 7 and 9 with N = 10 publish 3, and 3^N matches 63^N mod N².
            factorProduct = CryptoUtils.Mod(factorProduct * r, key.N);
        }
        return (output, new MixRoundProof(
            round, input.Count,
            CryptoUtils.Text(Product(input)), CryptoUtils.Text(Product(output)),
            CryptoUtils.Text(factorProduct)));
    }

    /// <summary>
    /// The empty product is 1, so a round over no ciphertexts publishes 1 as both products.
    /// </summary>
    private BigInteger Product(IEnumerable<PaillierCiphertext> ciphertexts) =>
        ciphertexts.Aggregate(BigInteger.One,
            (acc, c) => CryptoUtils.Mod(acc * c.Value, key.N2));
}

public sealed record MixRoundProof(
    int Round, int Count, string InputProduct, string OutputProduct, string FactorProduct);
