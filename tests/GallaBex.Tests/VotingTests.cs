/*
 * Covers the voting protocol and its primitives. A voter gets the registrar's RSA blind signature
 * on a token, builds a Paillier-encrypted ballot, and BallotRules validates it or names what
 * broke. Further tests check Paillier addition and OR proofs, the mix net and its proofs,
 * threshold secret sharing, and route and storage-name helpers. The keys and Session are static
 * and shared by every test, tying the option ids, the choice limit, the registrar's modulus and
 * exponent, and the tally modulus together.
 */
using System.Numerics;
using System.Security.Cryptography;
using GallaBex.EVoting.Crypto;
using GallaBex.EVoting.Protocol;

namespace GallaBex.Tests;

public class VotingTests
{
    /// <summary>
    /// Generated once for the class. RSA's ExportParameters(true) includes the private exponent D,
    /// which Sign uses.
    /// </summary>
    private static readonly PaillierKeyPair TallyKey = PaillierKeyPair.Create(1024);
    private static readonly RSAParameters Registrar = RSA.Create(2048).ExportParameters(true);

    /// <summary>
    /// Options 11–13 are the ids that ballots select, and at most two may be chosen.
    /// </summary>
    private static readonly VotingSessionInfo Session = new()
    {
        SessionId = Guid.NewGuid(), PollId = 5, MaxChoices = 2,
        Options = [new(11, 1, "А"), new(12, 2, "Б"), new(13, 3, "В")],
        RegistrationKeyN = CryptoUtils.Text(CryptoUtils.ToBigInt(Registrar.Modulus!)),
        RegistrationKeyE = CryptoUtils.Text(CryptoUtils.ToBigInt(Registrar.Exponent!)),
        TallyKeyN = CryptoUtils.Text(TallyKey.PublicKey.N),
    };

    /// <summary>The registrar's blind signature: the blinded token to its private exponent.</summary>
    private static string Sign(VoterSecrets secrets) => CryptoUtils.Text(BigInteger.ModPow(
        CryptoUtils.Parse(secrets.Blinded), CryptoUtils.ToBigInt(Registrar.D!), CryptoUtils.ToBigInt(Registrar.Modulus!)));

    /// <summary>
    /// Blinds a fresh token, has it signed, then completes it with that signature.
    /// </summary>
    private static VoterSecrets Token()
    {
        var secrets = VoterClient.PrepareToken(Session);
        return VoterClient.CompleteToken(Session, secrets, Sign(secrets));
    }

    [Fact]
    public void SignedBallotIsAcceptedWithItsReceipt()
    {
        // Two of the three options, within MaxChoices.
        var ballot = VoterClient.CreateBallot(Session, Token(), [11, 13]);

        var check = BallotRules.Validate(Session, ballot);

        Assert.True(check.Valid, check.Message);
        Assert.True(BallotRules.HasValidSignature(Session, ballot));
        // The receipt the voter computes must equal the one validation returns.
        Assert.Equal(VoterClient.ReceiptOf(ballot), check.Receipt);
    }

    [Fact]
    public void ValidateRefusesBrokenBallots()
    {
        var ballot = VoterClient.CreateBallot(Session, Token(), [12]);
        var entries = ballot.Entries;
        string Refused(AnonymousBallot changed)
        {
            var check = BallotRules.Validate(Session, changed);
            Assert.False(check.Valid);
            return check.Message;
        }

        // A genuine signature on a different token is refused for this ballot.
        Assert.Equal("Подпись регистратора недействительна", Refused(ballot with { SignedToken = Token().Signature! }));
        Assert.False(BallotRules.HasValidSignature(Session, ballot with { SignedToken = "12" }));
        // Dropping an entry and duplicating one both fail the option-set check.
        Assert.Equal("Состав вариантов не совпадает с голосованием", Refused(ballot with { Entries = entries.Skip(1).ToList() }));
        Assert.Equal("Состав вариантов не совпадает с голосованием", Refused(ballot with { Entries = [.. entries, entries[0]] }));
        // A ciphertext equal to N² is refused as outside the ring.
        Assert.Equal("Шифротекст вне допустимого кольца", Refused(ballot with
            { Entries = [entries[0] with { Ciphertext = CryptoUtils.Text(TallyKey.PublicKey.N2) }, .. entries.Skip(1)] }));
        // A proof taken from another entry does not verify for entry 0.
        Assert.Equal("Доказательство варианта не сошлось", Refused(ballot with
            { Entries = [entries[0] with { Proof = entries[1].Proof }, .. entries.Skip(1)] }));

        // The ballot is built with a limit of 3 but validated against Session's limit of 2, so the
        // count proof fails.
        var three = Session with { MaxChoices = 3 };
        var secrets = Token();
        Assert.Equal("Доказательство числа отметок не сошлось", Refused(VoterClient.CreateBallot(three, secrets, [11, 12, 13])));
    }

    [Fact]
    public void VoterClientRefusesWhatCannotBeCast()
    {
        var secrets = Token();
        // Empty, over-limit and unknown-option selections throw ArgumentException. A missing
        // signature throws InvalidOperationException.
        Assert.Throws<ArgumentException>(() => VoterClient.CreateBallot(Session, secrets, []));
        Assert.Throws<ArgumentException>(() => VoterClient.CreateBallot(Session, secrets, [11, 12, 13]));
        Assert.Throws<ArgumentException>(() => VoterClient.CreateBallot(Session, secrets, [14]));
        Assert.Throws<InvalidOperationException>(() => VoterClient.CreateBallot(Session, secrets with { Signature = null }, [11]));
        var other = VoterClient.PrepareToken(Session);
        // A signature over a different blinded token cannot complete this one.
        Assert.Throws<InvalidOperationException>(() => VoterClient.CompleteToken(Session, VoterClient.PrepareToken(Session), Sign(other)));
    }

    [Fact]
    public void PaillierAddsDecryptsAndProvesWithoutTheKey()
    {
        var key = TallyKey.PublicKey;
        // Adding ciphertexts of 5 and 7 decrypts to 12.
        var sum = key.Add(key.Encrypt(5), key.Encrypt(7));
        Assert.Equal(12, TallyKey.PrivateKey.Decrypt(key, sum));
        // The recovered randomness lets the sum be checked as an encryption of 12 without the
        // private key.
        Assert.True(key.IsEncryptionOf(sum, 12, TallyKey.PrivateKey.RecoverRandomness(key, sum, 12)));

        // Paillier randomness must be coprime to N.
        var r = CryptoUtils.RandomCoprime(key.N);
        var one = key.Encrypt(1, r);
        byte[] context = [1, 2, 3];
        // The proof is bound to its ciphertext and context. Changing either fails verification,
        // and a claimed value of 2 is refused at creation.
        var proof = PaillierOrProof.Create(key, one, 1, r, BallotRules.BitValues, context);
        Assert.True(proof.Verify(key, one, BallotRules.BitValues, context));
        Assert.False(proof.Verify(key, one, BallotRules.BitValues, [1, 2, 4]));
        Assert.False(proof.Verify(key, key.Encrypt(2, r), BallotRules.BitValues, context));
        Assert.Throws<ArgumentException>(() => PaillierOrProof.Create(key, key.Encrypt(2, r), 2, r, BallotRules.BitValues, context));
    }

    [Fact]
    public void MixKeepsTheSumAndItsProofsAreChecked()
    {
        var key = TallyKey.PublicKey;
        var mix = new MixNet(key);
        // Ciphertexts of 1, 0, 1, 1 are mixed, and their decrypted sum must still be 3.
        var (mixed, proofs) = mix.Mix([key.Encrypt(1), key.Encrypt(0), key.Encrypt(1), key.Encrypt(1)]);

        Assert.Equal(3, TallyKey.PrivateKey.Decrypt(key, key.Sum(mixed)));
        Assert.True(mix.Verify(proofs));
        // A tampered FactorProduct or a dropped proof fails verification.
        Assert.False(mix.Verify([proofs[0], proofs[1] with { FactorProduct = proofs[0].FactorProduct }, proofs[2]]));
        Assert.False(mix.Verify([proofs[0], proofs[2]]));
    }

    [Fact]
    public void AnyThresholdOfSharesGivesTheSecret()
    {
        var secret = CryptoUtils.RandomBelow(ThresholdSecretSharing.Prime);
        // A 3-of-5 split of a secret below the field prime.
        var shares = new ThresholdSecretSharing(3, 5).Split(secret);

        // Three shares in any order, or four shares, return the secret. Repeating a share to reach
        // the threshold is refused.
        Assert.Equal(secret, ThresholdSecretSharing.Reconstruct([shares[4], shares[0], shares[2]], 3));
        Assert.Equal(secret, ThresholdSecretSharing.Reconstruct(shares.Skip(1).ToList(), 3));
        Assert.Throws<InvalidOperationException>(() => ThresholdSecretSharing.Reconstruct([shares[1], shares[3], shares[1]], 3));
    }

    [Fact]
    public void RoutesAndStorageNamesAreOnePath()
    {
        var id = Guid.NewGuid();
        // A trailing slash on the base does not change the session route.
        Assert.Equal(BallotBoxRoutes.Session("https://box.example", id), BallotBoxRoutes.Session("https://box.example/", id));
        // The receipt is trimmed and percent-encoded into the session's ledger path.
        Assert.Equal($"https://box.example/api/box/sessions/{id:N}/ledger/receipt/ab%20cd",
            BallotBoxRoutes.Receipt(BallotBoxRoutes.Session("https://box.example/", id), " ab cd "));
        // The entry name is "vote.", the id in N format and 16 hex characters, so the label itself
        // never appears. The same inputs always give the same name.
        Assert.Matches($"^vote\\.{id:N}\\.[0-9a-f]{{16}}$", VoterStorage.EntryName(id, "ключ избирателя"));
        Assert.Equal(VoterStorage.EntryName(id, "ключ"), VoterStorage.EntryName(id, "ключ"));
    }
}
