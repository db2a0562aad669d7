using System.Numerics;
using System.Text;
using GallaBex.EVoting.Crypto;

namespace GallaBex.EVoting.Protocol;

/// <summary>
/// Что значит «корректный бюллетень»: один способ это сказать, чтобы тот же ответ
/// получили и клиент перед отправкой, и сервер перед учётом.
/// </summary>
public static class BallotRules
{
    /// <summary>
    /// Значения, из которых составлен вклад одного варианта: отмечен — 1,
    /// не отмечен — 0. Фиксированный, а не зависящий от MaxChoices, набор:
    /// тогда Π_OR для отдельного варианта не зависит от выбора, и ни по
    /// ответу проверки, ни по её устройству не видно, как голосовал этот избиратель.
    /// </summary>
    public static readonly IReadOnlyList<BigInteger> BitValues = [BigInteger.Zero, BigInteger.One];

    /// <summary>
    /// Набор допустимых значений суммы: для «не больше М из N» это {1..M}.
    /// Сервер подбирает его из своих настроек, когда проверяет бюллетень.
    /// </summary>
    public static IReadOnlyList<BigInteger> AllowedSums(int maxChoices)
    {
        // A maxChoices of zero or less still yields {1}, and 3 yields {1, 2, 3}. Zero is never in
        // the set, so a ballot with no marks has no allowed sum.
        return Enumerable.Range(1, Math.Max(1, maxChoices)).Select(i => new BigInteger(i)).ToList();
    }

    /// <summary>
    /// Строка, которая входит в контекст каждого доказательства этого бюллетеня:
    /// связывает доказательство с конкретным токеном и конкретной сессией, так что
    /// одно и то же доказательство нельзя вырвать из одного бюллетеня и вставить
    /// в другой.
    /// </summary>
    public static string TokenHash(BigInteger token) => CryptoUtils.HashHex(CryptoUtils.ToBytes(token));

    /// <summary>
    /// The "option|id" and "sum" endings keep an entry proof and a sum proof from verifying in each
    /// other's place or for another option. The :N format writes the Guid as 32 hex digits, so
    /// client and server build the same string.
    /// </summary>
    public static byte[] EntryContext(Guid sessionId, string tokenHash, int optionId) =>
        CryptoUtils.Hash(Encoding.UTF8.GetBytes($"{sessionId:N}|{tokenHash}|option|{optionId}"));

    public static byte[] SumContext(Guid sessionId, string tokenHash) =>
        CryptoUtils.Hash(Encoding.UTF8.GetBytes($"{sessionId:N}|{tokenHash}|sum"));

    #region Отпечаток (Receipt)

    /// <summary>
    /// Отпечаток бюллетеня: хеш токена и шифротекстов вариантов, упорядоченных по идентификатору варианта.
    /// </summary>
    public static string Receipt(AnonymousBallot ballot) => Receipt(
        ballot.Token, ballot.Entries.Select(e => (e.OptionId, e.Ciphertext)));

    public static string Receipt(string token, IEnumerable<(int OptionId, string Ciphertext)> entries)
    {
        var parts = new List<byte[]> { CryptoUtils.ToBytes(CryptoUtils.Parse(token)) };
        // Sorting by id keeps the receipt independent of entry order, so the client's ReceiptOf
        // and the value passed to Accept agree.
        foreach (var (optionId, ciphertext) in entries.OrderBy(e => e.OptionId))
        {
            parts.Add(Encoding.UTF8.GetBytes(optionId.ToString()));
            parts.Add(CryptoUtils.ToBytes(CryptoUtils.Parse(ciphertext)));
        }

        return CryptoUtils.HashHex([.. parts]);
    }
    #endregion

    #region Правила учёта (Validate)

    /// <summary>
    /// Проверяет подпись регистратора на токене бюллетеня.
    /// </summary>
    public static bool HasValidSignature(VotingSessionInfo session, AnonymousBallot ballot)
    {
        // Only a malformed number maps to false. Other exceptions from the key reach the caller.
        try
        {
            var token = CryptoUtils.Parse(ballot.Token);
            return session.RegistrationKey().Verify(CryptoUtils.ToBytes(token), CryptoUtils.Parse(ballot.SignedToken));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Проверяет выполнение условий для подсчета бюллетеня:
    /// 1. Корректность подписи токена бюллетеня.
    /// 2. Корректность шифротекстов и доказательств к ним.
    /// 3. Бюллетень содержит ровно варианты этого голосования.
    /// 4. Число отметок допустимо.
    /// </summary>
    public static BallotCheck Validate(VotingSessionInfo session, AnonymousBallot ballot)
    {
        BigInteger token, signature;
        try
        {
            token = CryptoUtils.Parse(ballot.Token);
            signature = CryptoUtils.Parse(ballot.SignedToken);
        }
        catch (FormatException)
        {
            return BallotCheck.Reject("Бюллетень повреждён");
        }

        if (!session.RegistrationKey().Verify(CryptoUtils.ToBytes(token), signature))
            return BallotCheck.Reject("Подпись регистратора недействительна");

        // Бюллетень должен содержать ровно варианты этого голосования.
        var options = session.Options.Select(o => o.OptionId).OrderBy(id => id).ToList();
        var entered = ballot.Entries.Select(e => e.OptionId).OrderBy(id => id).ToList();
        // Both lists are sorted, so entry order does not matter, but a missing, extra or repeated
        // option id fails the comparison.
        if (!options.SequenceEqual(entered))
            return BallotCheck.Reject("Состав вариантов не совпадает с голосованием");

        // This hashes the parsed token, as the client does, so the proof contexts match.
        var tokenHash = TokenHash(token);
        var key = session.TallyKey();

        // Гомоморфная сумма шифротекстов: по ней проверяется число отметок.
        var sum = key.Zero;
        foreach (var entry in ballot.Entries)
        {
            PaillierCiphertext ciphertext;
            try
            {
                ciphertext = PaillierCiphertext.Parse(entry.Ciphertext);
            }
            catch (FormatException)
            {
                return BallotCheck.Reject("Шифротекст повреждён");
            }

            // The range check comes before the proof and before the ciphertext joins the sum.
            if (!key.IsValidCiphertext(ciphertext))
                return BallotCheck.Reject("Шифротекст вне допустимого кольца");

            // Проверка, что шифротекст варианта содержит 0 или 1.
            var context = EntryContext(session.SessionId, tokenHash, entry.OptionId);
            if (entry.Proof == null || !entry.Proof.Verify(key, ciphertext, BitValues, context))
                return BallotCheck.Reject("Доказательство варианта не сошлось");

            sum = key.Add(sum, ciphertext);
        }

        // Проверка числа отметок: сумма шифротекстов должна содержать допустимое значение.
        if (ballot.SumProof == null || !ballot.SumProof.Verify(key, sum, AllowedSums(session.MaxChoices),
                SumContext(session.SessionId, tokenHash)))
            return BallotCheck.Reject("Доказательство числа отметок не сошлось");

        return BallotCheck.Accept(tokenHash, Receipt(ballot));
    }
    #endregion
}
