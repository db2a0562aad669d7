/*
 * Checks the tally-key ceremony end to end. A threshold of its shares is written as share files
 * and read back, rebuilt into a 32-byte AES key, and used to open the AES-GCM envelope. The
 * envelope must hold a Paillier private key that decrypts a value encrypted under the published
 * tally key. A second test expects malformed share texts and impossible threshold/part counts to
 * be refused.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using GallaBex.EVoting.Crypto;

namespace GallaBex.Tests;

public class KeyCustodyTests
{
    /// <summary>
    /// Supplies the ceremony's AEAD with AesGcm. The ciphertext is the same length as the
    /// plaintext, and the tag is a separate 16-byte array.
    /// </summary>
    private sealed class AesGcmCipher : IAeadCipher
    {
        public Task<(byte[] Ciphertext, byte[] Tag)> EncryptAsync(byte[] key, byte[] nonce, byte[] plain)
        {
            var (ciphertext, tag) = (new byte[plain.Length], new byte[16]);
            // Passing 16 as the tag size makes Encrypt demand a tag buffer of exactly that length,
            // which the tuple above allocates.
            using var aes = new AesGcm(key, 16);
            aes.Encrypt(nonce, plain, ciphertext, tag);
            return Task.FromResult((ciphertext, tag));
        }
    }

    [Fact]
    public async Task CeremonySharesOpenTheEnvelopeToTheTallyKey()
    {
        // A 1024-bit Paillier key with threshold 2 of 3 parts. The title should come back as the
        // envelope's first field.
        var setup = await TallyKeyCeremony.CreateAsync(1024, 2, 3, "Голосование №7", LocalModArithmetic.Instance, new AesGcmCipher());
        Assert.Equal(3, setup.Custody.Shares.Count);

        // Only the second and third shares are used, so rebuilding does not depend on share one.
        var read = setup.Custody.Shares.Skip(1).Select(share =>
        {
            var info = KeyCustody.DescribeShare(share);
            Assert.Equal((3, 2, setup.Custody.Info.Fingerprint), (info.Parts, info.Threshold, info.Fingerprint));
            // Each share is round-tripped through the plain file form, with 7 and a poll title as
            // extra fields, before its value is used.
            return KeyShareFile.Read(KeyShareFile.Plain(7, "Бюджет", info, share));
        }).ToList();
        // The share value is the last dot-separated field of the read-back text, parsed as a
        // decimal BigInteger.
        var key = ThresholdSecretSharing.Reconstruct(
            read.Select(r => new SecretShare(r.Number, BigInteger.Parse(r.Share!.Split('.')[^1]))).ToList(), 2);

        // The first dot-separated field of the envelope is skipped. The rest decode as base64 in
        // the order title, nonce, ciphertext, tag, matching the Decrypt arguments below.
        var parts = setup.Custody.Envelope.Split('.').Skip(1).Select(Convert.FromBase64String).ToArray();
        Assert.Equal("Голосование №7", Encoding.UTF8.GetString(parts[0]));
        var plain = new byte[parts[2].Length];
        using (var aes = new AesGcm(CryptoUtils.ToBytes(key, 32), 16))
            aes.Decrypt(parts[1], parts[2], parts[3], plain);
        var privateKey = PaillierPrivateKey.FromJson(Encoding.UTF8.GetString(plain));
        var publicKey = PaillierPublicKey.Parse(setup.TallyKeyN);
        // Decrypting Encrypt(42) back to 42 shows that the envelope held the private key matching
        // TallyKeyN.
        Assert.Equal(42, privateKey.Decrypt(publicKey, publicKey.Encrypt(42)));
    }

    [Fact]
    public async Task UnreadableSharesAndBadThresholdsAreRefused()
    {
        // Two plain VOTEKEY1 texts, a sealed-prefix text and a free-text heading must each raise
        // KeyCustodyException rather than yield a share.
        Assert.Throws<KeyCustodyException>(() => KeyShareFile.Read("VOTEKEY1.1.3.2.abcd"));
        Assert.Throws<KeyCustodyException>(() => KeyShareFile.Read("VOTEKEY1.4.3.2.abcd.12"));
        Assert.Throws<KeyCustodyException>(() => KeyShareFile.Read(KeyShareFile.SealedPrefix + "1.abcd.ef"));
        Assert.Throws<KeyCustodyException>(() => KeyShareFile.Read("ДОЛЯ КЛЮЧА\nничего больше"));
        // Both a threshold of 1 of 3 and a threshold of 3 out of only 2 parts are refused with
        // ArgumentOutOfRangeException.
        foreach (var (threshold, parts) in new[] { (1, 3), (3, 2) })
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() =>
                TallyKeyCeremony.CreateAsync(1024, threshold, parts, "", LocalModArithmetic.Instance, new AesGcmCipher()));
    }
}
