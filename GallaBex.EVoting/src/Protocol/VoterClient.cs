using System.Numerics;
using GallaBex.EVoting.Crypto;

namespace GallaBex.EVoting.Protocol;

/// <summary>
/// Что клиент избирателя хранит между шагами: токен, множитель ослепления,
/// ослеплённый токен и, после регистрации, подпись регистратора.
/// Вместе с токеном это тайна избирателя.
/// </summary>
public sealed record VoterSecrets
{
    public Guid SessionId { get; init; } 
    public string Token { get; init; } = string.Empty; // сам токен
    public string Blinding { get; init; } = string.Empty; // множитель ослепления r
    public string Blinded { get; init; } = string.Empty; // ослеплённый токен
    public string? Signature { get; init; } // подпись регистратора; есть только после шага регистрации
    public bool IsSigned => !string.IsNullOrEmpty(Signature);
}

/// <summary>
/// Клиентская часть процедуры голосования: ослепить токен, снять ослепление
/// с подписи регистратора, выписать бюллетень. Использует только открытые данные сессии.
/// </summary>
public static class VoterClient
{
    /// <summary>
    /// Шаг 1. Создаёт случайный токен и ослепляет его открытым ключом регистратора
    /// (см. <see cref="VotingSessionInfo.RegistrationKey"/>). Ослеплённый токен
    /// отправляется регистратору на подпись, остальное остаётся у избирателя.
    /// </summary>
    /// <param name="session">Сессия</param>
    /// <returns>Токен, множитель ослепления и ослеплённый токен</returns>
    public static VoterSecrets PrepareToken(VotingSessionInfo session)
    {
        var key = session.RegistrationKey();
        var token = CryptoUtils.ToBigInt(CryptoUtils.RandomBytes(32));
        var (blinded, r) = key.Blind(CryptoUtils.ToBytes(token));
        return new VoterSecrets
        {
            SessionId = session.SessionId,
            Token = CryptoUtils.Text(token),
            Blinding = CryptoUtils.Text(r),
            Blinded = CryptoUtils.Text(blinded)
        };
    }

    /// <summary>
    /// Шаг 2. Снимает ослепление с подписи, полученной от регистратора,
    /// и проверяет, что это действительная подпись токена.
    /// </summary>
    public static VoterSecrets CompleteToken(VotingSessionInfo session, VoterSecrets secrets, string blindedSignature)
    {
        var key = session.RegistrationKey();
        var signature = key.Unblind(CryptoUtils.Parse(blindedSignature), CryptoUtils.Parse(secrets.Blinding));
        // The signature covers the token bytes that were blinded in PrepareToken, so the token is
        // turned back into bytes the same way before checking.
        var tokenBytes = CryptoUtils.ToBytes(CryptoUtils.Parse(secrets.Token));
        if (!key.Verify(tokenBytes, signature))
            throw new InvalidOperationException("Подпись регистратора не сошлась — токен недействителен");

        // A record 'with' returns a copy. If the check above throws, the caller's secrets stay
        // unsigned.
        return secrets with { Signature = CryptoUtils.Text(signature) };
    }
    
    /// <summary>
    /// Шаг 3. Выписать бюллетень токеном с подписью регистратора и зашифрованными вариантами с доказательствами корректности.
    /// </summary>
    public static AnonymousBallot CreateBallot(VotingSessionInfo session, VoterSecrets secrets,
        IReadOnlyList<int> chosenOptionIds) =>
        CreateBallotAsync(session, secrets, chosenOptionIds, LocalModArithmetic.Instance).GetAwaiter().GetResult();

    public static async Task<AnonymousBallot> CreateBallotAsync(VotingSessionInfo session, VoterSecrets secrets,
        IReadOnlyList<int> chosenOptionIds, IModArithmetic math)
    {
        if (secrets.Signature is null)
            throw new InvalidOperationException("Токен не подписан регистратором");

        // A repeated option id counts only once, so repeats cannot push the count over MaxChoices.
        var chosen = chosenOptionIds.Distinct().ToHashSet();
        if (chosen.Count == 0)
            throw new ArgumentException("Не выбрано ни одного варианта", nameof(chosenOptionIds));
        if (chosen.Count > session.MaxChoices)
            throw new ArgumentException($"Можно отметить не больше {session.MaxChoices} вариантов",
                nameof(chosenOptionIds));
        if (chosen.Any(id => session.Options.All(o => o.OptionId != id)))
            throw new ArgumentException("Выбран вариант не из этого голосования", nameof(chosenOptionIds));

        var key = session.TallyKey();
        var tokenHash = BallotRules.TokenHash(CryptoUtils.Parse(secrets.Token));
        // Entries follow option Number. Receipt and Validate sort by OptionId, so this order
        // changes neither.
        var options = session.Options.OrderBy(o => o.Number).ToList();

        // Сами вклады: 0 или 1, каждый со своим Π_OR.
        var values = options.Select(o => chosen.Contains(o.OptionId) ? BigInteger.One : BigInteger.Zero).ToArray();
        // Each option gets a fresh randomizer coprime to N, and that option's proof reuses it.
        var randomizers = options.Select(_ => CryptoUtils.RandomCoprime(key.N)).ToArray();
        
        // Task.WhenAll keeps input order, so ciphertexts[i] still belongs to options[i] and
        // values[i].
        var ciphertexts = await Task.WhenAll(options.Select((_, i) => key.EncryptAsync(math, values[i], randomizers[i])));

        var sum = ciphertexts.Aggregate(key.Zero, key.Add);
        // Paillier addition multiplies ciphertexts, so the summed ciphertext's randomizer is the
        // product of the entry randomizers mod N. The sum proof needs exactly this value.
        var sumRandomizer = randomizers.Aggregate(BigInteger.One, (acc, r) => CryptoUtils.Mod(acc * r, key.N));
        // This equals the number of chosen options, which the checks above keep within
        // 1..MaxChoices, the range AllowedSums describes.
        var sumValue = values.Aggregate(BigInteger.Zero, (acc, v) => acc + v);

        var entryProofs = options
            .Select((option, i) => PaillierOrProof.CreateAsync(math, key, ciphertexts[i], values[i], randomizers[i],
                BallotRules.BitValues, BallotRules.EntryContext(session.SessionId, tokenHash, option.OptionId)))
            .ToList();
        // This is started without awaiting so it runs alongside the entry proofs. It is awaited
        // when SumProof is filled in.
        var proof = PaillierOrProof.CreateAsync(math, key, sum, sumValue, sumRandomizer,
            BallotRules.AllowedSums(session.MaxChoices), BallotRules.SumContext(session.SessionId, tokenHash));
        var proofs = await Task.WhenAll(entryProofs);

        return new AnonymousBallot
        {
            Token = secrets.Token,
            SignedToken = secrets.Signature,
            Entries = options.Select((option, i) =>
                    new BallotEntry(option.OptionId, ciphertexts[i].ToString(), proofs[i]))
                .ToList(),
            SumProof = await proof,
            TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    public static string ReceiptOf(AnonymousBallot ballot) => BallotRules.Receipt(ballot);
}
