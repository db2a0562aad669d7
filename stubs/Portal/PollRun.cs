// Stand-in for the voting portal's registrar and ballot box, which are not in this repository: runs one
// poll through the library's own voter, registrar and ballot-box calls and writes the two ledgers.
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using GallaBex.EVoting.Crypto;
using GallaBex.EVoting.Ledger;
using GallaBex.EVoting.Protocol;

namespace Portal;

public sealed class PollRun
{
    public const int Difficulty = 2;
    private const int RecordsPerBlock = 3;

    public required VotingSessionInfo Info { get; init; }
    public required ChainFile Registrar { get; init; }
    public required ChainFile Box { get; init; }

    /// <param name="votes">In order; a voter named again revotes.</param>
    /// <param name="stage">open (ballots only), closed (plus closing and revealed tokens) or tallied.</param>
    public static PollRun Run(int pollId, string title, IReadOnlyList<string> options,
        IReadOnlyList<(string Voter, int Option)> votes, string stage = "tallied")
    {
        using var rsa = RSA.Create(2048);
        var rsaKey = rsa.ExportParameters(true);
        var (n, e, d) = (CryptoUtils.ToBigInt(rsaKey.Modulus!), CryptoUtils.ToBigInt(rsaKey.Exponent!), CryptoUtils.ToBigInt(rsaKey.D!));
        var tallyKey = PaillierKeyPair.Create(1024);
        var info = new VotingSessionInfo
        {
            SessionId = Guid.NewGuid(), PollId = pollId, Title = title,
            Status = stage switch { "open" => EVotingStatus.Open, "closed" => EVotingStatus.Closed, _ => EVotingStatus.Tallied },
            Options = options.Select((text, i) => new VotingOptionInfo(101 + i, i + 1, text)).ToList(),
            AllowRevote = true, Difficulty = Difficulty,
            RegistrationKeyN = CryptoUtils.Text(n), RegistrationKeyE = CryptoUtils.Text(e), TallyKeyN = CryptoUtils.Text(tallyKey.PublicKey.N),
        };
        var passport = new
        {
            session = info.SessionId, poll = pollId, title,
            options = info.Options.Select(o => new { number = o.Number, id = o.OptionId, text = o.Text }),
            maxChoices = info.MaxChoices, allowRevote = info.AllowRevote,
            registrationKey = new { n = info.RegistrationKeyN, e = info.RegistrationKeyE },
        };
        var registrar = new List<LedgerTransaction>
        {
            Record(LedgerEventType.BallotBoxOpened, passport),
            Record(LedgerEventType.VotingStarted, new { tallyKey = new { n = info.TallyKeyN } }),
        };
        var box = new List<LedgerTransaction>
        {
            Record(LedgerEventType.BallotBoxOpened, new { passport.session, passport.poll, passport.title, passport.options, passport.maxChoices,
                passport.allowRevote, passport.registrationKey, tallyKey = new { n = info.TallyKeyN }, keyCustody = "ключ подсчёта у сервера" }),
        };

        // The voter's app blinds a token, the registrar signs it blind, the ballot box takes the ballot
        // only when BallotRules accept it; a revote replaces the same token's last receipt.
        var voters = new Dictionary<string, (VoterSecrets Secrets, AnonymousBallot Ballot, string Receipt)>();
        foreach (var (voter, option) in votes)
        {
            var revote = voters.TryGetValue(voter, out var known);
            var secrets = known.Secrets;
            if (!revote)
            {
                var mark = CryptoUtils.HashHex(System.Text.Encoding.UTF8.GetBytes($"{info.SessionId:N}|{voter}"))[..16];
                registrar.Add(Record(LedgerEventType.VoterRegistered, new { voter = mark }));
                secrets = VoterClient.PrepareToken(info);
                var blindSignature = BigInteger.ModPow(CryptoUtils.Parse(secrets.Blinded), d, n);
                secrets = VoterClient.CompleteToken(info, secrets, CryptoUtils.Text(blindSignature));
                registrar.Add(Record(LedgerEventType.TokenIssued, new { voter = mark }));
            }
            var ballot = VoterClient.CreateBallot(info, secrets, [info.Options.Single(o => o.Number == option).OptionId]);
            var check = BallotRules.Validate(info, ballot);
            if (!check.Valid) throw new InvalidOperationException(check.Message);
            box.Add(Record(revote ? LedgerEventType.VoteRevoted : LedgerEventType.VoteSubmitted, new BallotRecord
            {
                TokenHash = check.TokenHash, Receipt = check.Receipt, SumProof = ballot.SumProof,
                Ciphertexts = ballot.Entries.Select(x => new BallotRecordEntry(x.OptionId, x.Ciphertext, x.Proof)).ToList(),
                Replaces = revote ? [known.Receipt] : null!,
            }));
            voters[voter] = (secrets, ballot, check.Receipt);
        }

        if (stage != "open")
        {
            box.Add(Record(LedgerEventType.VotingEnded, new { ballots = voters.Count }));
            box.Add(Record(LedgerEventType.TokensRevealed, new TokensRevealedRecord(voters.Values.Select(v => new RevealedToken(
                BallotRules.TokenHash(CryptoUtils.Parse(v.Secrets.Token)), v.Secrets.Token, v.Secrets.Signature!)).ToList())));
        }
        if (stage == "tallied")
        {
            var replaced = votes.Count - voters.Count;
            box.Add(Record(LedgerEventType.TallyStarted, new TallyStartedRecord(voters.Count, replaced)));
            var key = tallyKey.PublicKey;
            var results = new List<TallyResultEntry>();
            foreach (var option in info.Options)
            {
                var ciphertexts = voters.Values.Select(v => PaillierCiphertext.Parse(v.Ballot.Entries.Single(x => x.OptionId == option.OptionId).Ciphertext)).ToList();
                box.Add(Record(LedgerEventType.MixRound, new MixRoundRecord(option.OptionId, ciphertexts.Count, new MixNet(key).Mix(ciphertexts).Proofs)));
                var sum = key.Sum(ciphertexts);
                var sumVotes = tallyKey.PrivateKey.Decrypt(key, sum);
                results.Add(new TallyResultEntry(option.OptionId, option.Number, (long)sumVotes, sum.ToString(),
                    CryptoUtils.Text(tallyKey.PrivateKey.RecoverRandomness(key, sum, sumVotes))));
            }
            box.Add(Record(LedgerEventType.TallyResult, new TallyResultRecord { Poll = pollId, Ballots = voters.Count, Replaced = replaced, Results = results }));
        }

        return new PollRun { Info = info, Registrar = Ledger(info, ChainFile.RegistrarJournal, registrar), Box = Ledger(info, ChainFile.BallotBoxJournal, box) };
    }

    private static long _clock = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private static LedgerTransaction Record(LedgerEventType type, object payload)
    {
        var transaction = new LedgerTransaction("", type, Interlocked.Increment(ref _clock), JsonSerializer.Serialize(payload, ChainFile.Json));
        return transaction with { Hash = LedgerRules.TransactionHash(transaction) };
    }

    /// <summary>An empty genesis block, then a few records a block, each block mined at the difficulty.</summary>
    private static ChainFile Ledger(VotingSessionInfo info, string journal, List<LedgerTransaction> records)
    {
        var blocks = new List<LedgerBlock>();
        foreach (var chunk in records.Chunk(RecordsPerBlock).Prepend([]))
        {
            var block = new LedgerBlock(blocks.Count, Interlocked.Increment(ref _clock), blocks.Count == 0 ? new string('0', 64) : blocks[^1].Hash,
                LedgerRules.MerkleRoot(chunk.Select(t => t.Hash).ToList()), 0, "", chunk);
            while (!(block = block with { Hash = LedgerRules.BlockHash(block) }).Hash.StartsWith(new string('0', Difficulty), StringComparison.Ordinal))
                block = block with { Nonce = block.Nonce + 1 };
            blocks.Add(block);
        }
        return new ChainFile
        {
            Journal = journal, SessionId = info.SessionId, PollId = info.PollId, Difficulty = Difficulty,
            Height = blocks.Count, ExportedAt = DateTimeOffset.UtcNow, Blocks = blocks,
        };
    }
}
