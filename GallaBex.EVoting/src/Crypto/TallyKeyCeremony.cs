/*
 * Generates a Paillier key pair and serializes its private key to UTF-8 JSON. That secret goes to
 * KeyCustody for threshold protection, and the method returns only the public modulus as text and
 * the protected result.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GallaBex.EVoting.Crypto;

/// <summary>Ключевая церемония: ключ подсчёта создаётся и сразу разделяется на доли</summary>
public static class TallyKeyCeremony
{
    public static async Task<TallyKeySetup> CreateAsync(
        int keyBits,
        int threshold,
        int parts,
        string label,
        IModArithmetic math,
        IAeadCipher aead,
        CancellationToken cancellationToken = default)
    {
        // 3 of 5 is accepted; 1 of 3 or 4 of 3 is rejected.
        if (threshold < 2 || parts < threshold)
            throw new ArgumentOutOfRangeException(nameof(threshold), "Нужно не меньше двух долей и не больше, чем их всего");

        var pair = await PaillierKeyPair.CreateAsync(keyBits, math, cancellationToken);
        var secret = Encoding.UTF8.GetBytes(pair.PrivateKey.ToJson());
        try
        {
            var protectedSecret = await KeyCustody.ProtectAsync(secret, threshold, parts, label, aead);
            return new TallyKeySetup(CryptoUtils.Text(pair.PublicKey.N), protectedSecret);
        }
        finally
        {
            // The byte copy of the key is wiped whether protection succeeds or throws.
            CryptographicOperations.ZeroMemory(secret);
        }
    }
}
