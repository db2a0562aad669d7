/*
 * Audits an election from the exported journals of the ballot box and the registrar, using only
 * public keys, and returns a report of checks that each pass, warn, fail or are skipped. Load
 * reads one journal file and fingerprints its bytes. RunAsync then checks both hash chains,
 * flattens the blocks into entries, picks the session passport and runs the passport, ballot,
 * revote, eligibility, registrar and tally checks in that order. The checks share no state: the
 * revote check returns the set of counted ballots and the number replaced, and the tally check
 * sums exactly that set. Journals written under the older protocol give warnings instead of
 * failures.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GallaBex.EVoting.Crypto;
using GallaBex.EVoting.Ledger;
using GallaBex.EVoting.Protocol;

namespace GallaBex.EVoting.Audit;

/// <summary>
/// Независимый аудит выборов по выгрузке журналов хранилища бюллетеней и регистратора. Проверка идёт
/// без закрытого ключа: доказательства с нулевым разглашением у бюллетеней, подписи регистратора
/// и множитель расшифровки итога проверяются по открытым ключам. Аудит не меняет состояния.
/// </summary>
public static class ElectionAudit
{
    /// <summary>
    /// Deserializes a journal with the ChainFile JSON options and rejects an empty result or an
    /// unknown format with InvalidDataException. The returned hash is lowercase hex SHA-256 of the
    /// exact input bytes, not of a re-serialized file, so it identifies the file the auditor
    /// actually loaded.
    /// </summary>
    public static (ChainFile File, string FileSha256) Load(byte[] bytes)
    {
        var file = JsonSerializer.Deserialize<ChainFile>(bytes, ChainFile.Json) ?? throw new InvalidDataException("Файл пуст");
        if (file.Format != ChainFile.CurrentFormat) throw new InvalidDataException($"Неизвестный формат файла: {file.Format}");
        return (file, Convert.ToHexStringLower(SHA256.HashData(bytes)));
    }

    /// <summary>
    /// Runs every check in a fixed order, because later checks depend on values found earlier: the
    /// passport gives the keys and options, and the revote check gives the counted ballots for the
    /// tally. The registrar file and its hash are optional. Without them, the registrar chain and
    /// registrar checks are skipped and the passport is not cross-checked.
    /// </summary>
    public static async Task<AuditReport> RunAsync(ChainFile box, string boxSha256,
        ChainFile? registrar, string? registrarSha256, IProgress<AuditProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var checks = new List<AuditCheck>();
        progress?.Report(new AuditProgress("Цепочки блоков", 0, 1));
        // Task.Run observes the token only before the work starts, so a chain check that is
        // already running finishes even after cancellation.
        checks.Add(await Task.Run(() => Chain(box, ChainFile.BallotBoxJournal, "box-chain", "Цепочка хранилища бюллетеней"), cancellationToken));
        checks.Add(registrar is null
            ? Skipped("registrar-chain", "Цепочка регистратора", "Файл журнала регистратора не загружен",
                  Explain.Chain)
            : await Task.Run(() => Chain(registrar, ChainFile.RegistrarJournal, "registrar-chain", "Цепочка регистратора"), cancellationToken));

        // Each transaction is paired with the index of its block, because later checks compare
        // block positions, such as ballot against passport, ballot against close of voting, and
        // replacement against replaced.
        var all = box.Blocks.SelectMany(b => b.Transactions.Select(t => new Entry(b.Index, t))).ToList();
        var regRecords = registrar?.Blocks.SelectMany(b => b.Transactions.Select(t => new Entry(b.Index, t))).ToList() ?? [];
        // A ballot whose payload does not parse is kept with a null Record, so the ballot check
        // can report it while the other checks skip it.
        var ballots = all.Where(e => e.Tx.Type is LedgerEventType.VoteSubmitted or LedgerEventType.VoteRevoted)
            .Select(e => new Ballot(e, LedgerRecords.Parse<BallotRecord>(e.Tx.PayloadJson))).ToList();
        // With no ballots, int.MaxValue makes every passport count as "before the first ballot",
        // so the last one is used and no passport is treated as a later change.
        var firstBallotBlock = ballots.Count == 0 ? int.MaxValue : ballots.Min(b => b.Entry.Block);

        // Паспорт может быть задан прежним регистратором и продлён прежним хранилищем — берём
        // последний, но проверяем, что правила совпадают с теми, с которыми шли бюллетени.
        var passports = all.Where(e => e.Tx.Type == LedgerEventType.BallotBoxOpened && Has(e.Tx.PayloadJson, "registrationKey"))
            .Select(e => (Block: e.Block, Passport: Passport.Parse(e.Tx.PayloadJson))).Where(p => p.Passport is not null).ToList();
        // Example: passports at blocks 1 and 4 and the first ballot at block 3 leave only block 1
        // in "before", so block 1 is used and block 4 is later compared to it. If every passport
        // comes after the first ballot, the last one overall is used.
        var before = passports.Where(p => p.Block <= firstBallotBlock).ToList();
        var passport = before.Count > 0 ? before[^1].Passport : passports.LastOrDefault().Passport;
        // Voting closes at the first VotingEnded entry, and the tally is the last TallyResult
        // entry, so a later tally record takes the place of an earlier one.
        var endedBlock = all.FirstOrDefault(e => e.Tx.Type == LedgerEventType.VotingEnded)?.Block;
        var tallyEntry = all.LastOrDefault(e => e.Tx.Type == LedgerEventType.TallyResult);

        progress?.Report(new AuditProgress("Проверка журналов", 0, 1));
        // A recorded tally outranks a close-of-voting entry when the stage is named, whatever
        // their order in the journal.
        var stage = tallyEntry is not null ? "итог подсчитан" : endedBlock is not null ? "приём закрыт, итог не подсчитан" : "приём бюллетеней идёт";
        // Ballots cannot be verified without a passport's keys and options, so the report stops
        // here with only the chain checks and this failure.
        if (passport is null)
        {
            checks.Add(Failed("passport", "Паспорт голосования", "В журнале хранилища нет паспорта сессии — проверять бюллетени не с чем", [],
                Explain.Passport));
            return Report(box, boxSha256, registrar, registrarSha256, checks, stage, null, [], 0, 0, 0, null, null);
        }

        checks.Add(CheckPassport(box, registrar, passport, passports, firstBallotBlock, regRecords));

        // Both public keys come from the chosen passport. Every ballot proof, signature and
        // decryption below is judged against them.
        var key = PaillierPublicKey.Parse(passport.TallyKeyN);
        var registrationKey = BlindSignaturePublicKey.Parse(passport.RegistrationKeyN, passport.RegistrationKeyE);
        // Sorted so that VerifyBallot can compare it directly with a ballot's sorted option ids.
        var optionIds = passport.Options.Select(o => o.Id).OrderBy(id => id).ToList();

        // The earliest passport block is passed on, not the chosen passport's block, so a ballot
        // only fails the "accepted before the passport" test if it is older than every passport.
        // The minimum always exists here, because the passport came from this list.
        checks.Add(await CheckBallotsAsync(box.SessionId, passport, key, optionIds, ballots, passports.Min(p => p.Block), endedBlock,
            progress, cancellationToken));

        // The counted ballots and the number replaced feed the tally check, which must sum exactly
        // these ballots.
        var (revoteCheck, counted, replaced) = CheckRevotes(passport, ballots);
        checks.Add(revoteCheck);
        // Whether voting has closed decides between a warning and a skip when no tokens were
        // revealed.
        checks.Add(await CheckEligibilityAsync(all, ballots, registrationKey, endedBlock is { }, progress, cancellationToken));
        var (registrarCheck, registered, issued) = CheckRegistrar(registrar, regRecords, ballots);
        checks.Add(registrarCheck);

        progress?.Report(new AuditProgress("Подсчёт", 0, 1));
        var (tallyCheck, results) = await Task.Run(() => CheckTally(all, passport, key, counted, replaced, endedBlock, tallyEntry), cancellationToken);
        checks.Add(tallyCheck);

        return Report(box, boxSha256, registrar, registrarSha256, checks, stage, passport, results, ballots.Count, counted.Count, replaced, registered, issued);
    }

    /// <summary>
    /// Checks one journal file. It confirms the journal kind, a proof-of-work difficulty of at
    /// least 1, a header height equal to the number of blocks, an empty genesis block, and then the
    /// full chain recomputation. Every finding is collected before the result is chosen.
    /// </summary>
    private static AuditCheck Chain(ChainFile file, string journal, string id, string title)
    {
        var problems = new List<string>();
        if (file.Journal != journal) problems.Add($"Это журнал «{file.Journal}», а ожидался «{journal}»");
        if (file.Difficulty < 1) problems.Add("Сложность Proof-of-Work в файле меньше 1 — блоки можно пересчитать без добычи");
        if (file.Height != file.Blocks.Count) problems.Add($"В шапке файла блоков {file.Height}, а в файле — {file.Blocks.Count}");
        if (file.Blocks.Count > 0 && file.Blocks[0].Transactions.Count > 0) problems.Add("В генезис-блоке есть записи");
        // Verification runs at difficulty 1 or more even when the file claims less, so a zero
        // difficulty is reported and still cannot pass the hash test.
        var integrity = LedgerRules.VerifyChain(file.Blocks, Math.Max(1, file.Difficulty));
        if (!integrity.IsValid) problems.Add(integrity.Message);
        if (problems.Count > 0)
            return Failed(id, title, "Цепочка не сходится", problems,
                Explain.Chain);

        var summary = $"{integrity.Message}, сложность {file.Difficulty}";
        // Records still waiting for a block at export time were not in the file. A clean chain
        // with some pending records gives a warning, not a pass.
        return file.Pending > 0
            ? new(id, title, AuditStatus.Warning,
                $"{summary}. Ещё {file.Pending} записей ждали ближайшего блока при выгрузке — в файл они не вошли, " +
                "скачайте журнал позже, после начала следующего часа",
                [], Explain.Chain)
            : Passed(id, title, summary, Explain.Chain);
    }

    /// <summary>
    /// Checks the chosen passport for internal sense, for being unchanged after the first ballot
    /// and, when the registrar file is present, for matching the registrar's session, poll,
    /// registration key, options, choice limit, revote rule and tally key.
    /// </summary>
    private static AuditCheck CheckPassport(ChainFile box, ChainFile? registrar, Passport passport, List<(int Block, Passport P)> passports,
        int firstBallotBlock, List<Entry> regRecords)
    {
        var problems = new List<string>();
        if (passport.SessionId != box.SessionId) problems.Add($"Паспорт относится к сессии {passport.SessionId}, а файл — к {box.SessionId}");
        if (passport.PollId != box.PollId) problems.Add($"Паспорт относится к голосованию №{passport.PollId}, а файл — к №{box.PollId}");
        if (passport.Options.Count == 0) problems.Add("В паспорте нет вариантов");
        if (passport.Options.Select(o => o.Id).Distinct().Count() != passport.Options.Count) problems.Add("В паспорте повторяются варианты");
        // Example: three options allow a choice limit of 1 to 3. Both 0 and 4 are reported.
        if (passport.MaxChoices < 1 || passport.MaxChoices > passport.Options.Count) problems.Add($"Число отметок {passport.MaxChoices} вне 1…{passport.Options.Count}");
        // Only passports written after the first ballot must match the chosen rules. Earlier ones
        // may differ, because voting had not yet used them.
        foreach (var (block, p) in passports.Where(p => p.Block > firstBallotBlock && p.P is not null))
            if (!SameRules(passport, p!)) problems.Add($"В блоке #{block}, уже после бюллетеней, записан другой паспорт: сменились ключи или варианты");

        var comparisons = new List<string>();
        if (registrar is not null)
        {
            if (registrar.SessionId != box.SessionId) problems.Add($"Журнал регистратора — другой сессии ({registrar.SessionId})");
            if (registrar.PollId != box.PollId) problems.Add($"Журнал регистратора — другого голосования (№{registrar.PollId})");
            // The registrar journal's first passport that carries a registration key supplies the
            // key to compare. A tally key is not required there.
            var first = regRecords.FirstOrDefault(e => e.Tx.Type == LedgerEventType.BallotBoxOpened && Has(e.Tx.PayloadJson, "registrationKey"));
            var atRegistrar = first is null ? null : Passport.Parse(first.Tx.PayloadJson, requireTallyKey: false);
            if (atRegistrar is null) problems.Add("В журнале регистратора нет паспорта голосования");
            else
            {
                if (atRegistrar.RegistrationKeyN != passport.RegistrationKeyN || atRegistrar.RegistrationKeyE != passport.RegistrationKeyE)
                    problems.Add("Ключ регистратора в журналах разный — хранилище принимало подписи не того регистратора");
                // Options, choice limit and revote rule are taken from the registrar's last
                // passport that has options, parsed without requiring either key. If none parses,
                // the first passport serves instead.
                var atRegistrarFull = regRecords
                    .Where(e => e.Tx.Type == LedgerEventType.BallotBoxOpened && Has(e.Tx.PayloadJson, "options"))
                    .Select(e => Passport.Parse(e.Tx.PayloadJson, requireTallyKey: false, requireRegistrationKey: false)).LastOrDefault(p => p is not null) ?? atRegistrar;
                if (!SameOptions(atRegistrarFull, passport)) problems.Add("Варианты у регистратора и в хранилище не совпадают");
                if (atRegistrarFull.MaxChoices != passport.MaxChoices)
                    problems.Add($"Число отметок: у регистратора {atRegistrarFull.MaxChoices}, в хранилище {passport.MaxChoices}");
                if (atRegistrarFull.AllowRevote != passport.AllowRevote)
                    problems.Add("Переголосование у регистратора и в хранилище разрешено по-разному");
            }

            // The registrar's tally key is read from its last VotingStarted record. If none is
            // found, this is noted in the summary and is not treated as a failure.
            var fromRegistrar = regRecords.Where(e => e.Tx.Type == LedgerEventType.VotingStarted)
                .Select(e => TallyKeyOf(e.Tx.PayloadJson)).LastOrDefault(n => n is not null);
            if (fromRegistrar is null) comparisons.Add("регистратор не записал ключ подсчёта — сверен только ключ регистратора");
            else if (fromRegistrar != passport.TallyKeyN) problems.Add("Ключ подсчёта у регистратора и в хранилище разный");
        }

        if (problems.Count > 0)
            return Failed("passport", "Паспорт голосования", "Паспорт не сходится", problems,
                Explain.Passport);

        var summary = $"«{passport.Title}»: вариантов {passport.Options.Count}, отметок до {passport.MaxChoices}, " +
                      $"переголосование {(passport.AllowRevote ? "разрешено" : "запрещено")}, ключ подсчёта — {passport.Custody}" +
                      (registrar is null ? ". Журнал регистратора не загружен — с ним не сверено"
                                         : ". Совпадает у регистратора и в хранилище" + (comparisons.Count > 0 ? " (" + string.Join("; ", comparisons) + ")" : ""));
        // A clean passport checked against only one journal gives a warning. Only a cross-check
        // with the registrar gives a pass.
        return registrar is null
            ? new("passport", "Паспорт голосования", AuditStatus.Warning, summary, [], Explain.Passport)
            : Passed("passport", "Паспорт голосования", summary, Explain.Passport);
    }

    /// <summary>
    /// Checks every ballot's receipt for duplicates, its block position and its zero-knowledge
    /// proofs. The ballots are checked in parallel, one task per processor.
    /// </summary>
    private static async Task<AuditCheck> CheckBallotsAsync(Guid sessionId, Passport passport, PaillierPublicKey key, List<int> optionIds,
        List<Ballot> ballots, int passportBlock, int? endedBlock, IProgress<AuditProgress>? progress, CancellationToken cancellationToken)
    {
        // Parallel tasks add to these problems and counters, so the bag is concurrent and the
        // counters use Interlocked. Limit later sorts the bag, so the report order does not depend
        // on thread timing.
        var problems = new ConcurrentBag<string>();
        var missingProofs = 0;
        var done = 0;
        // Example: a receipt that appears on three ballots gives one problem stating the count 3,
        // not one problem per copy.
        foreach (var group in ballots.Where(b => b.Record is not null).GroupBy(b => b.Record!.Receipt).Where(g => g.Count() > 1))
            problems.Add($"Квитанция {Short(group.Key)} встречается {group.Count()} раза");

        progress?.Report(new AuditProgress("Доказательства бюллетеней", 0, ballots.Count));
        await Parallel.ForEachAsync(ballots, new ParallelOptions { CancellationToken = cancellationToken, MaxDegreeOfParallelism = Environment.ProcessorCount }, (ballot, _) =>
        {
            var location = $"блок #{ballot.Entry.Block}";
            var record = ballot.Record;
            if (record is null) problems.Add($"{location}: запись бюллетеня не читается");
            else
            {
                location = $"бюллетень {Short(record.Receipt)} (блок #{ballot.Entry.Block})";
                // The earliest passport block is used here, and a ballot in the same block as the
                // closing entry is still accepted.
                if (ballot.Entry.Block < passportBlock) problems.Add($"{location}: принят раньше паспорта сессии");
                if (endedBlock is { } ended && ballot.Entry.Block > ended) problems.Add($"{location}: принят после закрытия приёма");
                var issue = VerifyBallot(sessionId, passport, key, optionIds, record);
                // VerifyBallot returns null when proofs are absent, counted here as a legacy
                // ballot. It returns an empty string when all is correct, recorded as nothing, and
                // a message when something is wrong.
                if (issue is null) Interlocked.Increment(ref missingProofs);
                else if (issue.Length > 0) problems.Add($"{location}: {issue}");
            }
            var n = Interlocked.Increment(ref done);
            // Progress is reported every tenth ballot and on the last one, to limit how often the
            // callback runs.
            if (n % 10 == 0 || n == ballots.Count) progress?.Report(new AuditProgress("Доказательства бюллетеней", n, ballots.Count));
            return ValueTask.CompletedTask;
        });

        // Any problem fails the check. Otherwise, legacy ballots without proofs give a warning,
        // and only a full set of verified proofs, or no ballots at all, gives a pass.
        if (!problems.IsEmpty)
            return Failed("ballots", "Корректность бюллетеней", $"Нарушений: {problems.Count} из {ballots.Count} бюллетеней", Limit(problems),
                Explain.Ballots);

        if (ballots.Count == 0) return Passed("ballots", "Корректность бюллетеней", "Бюллетеней в журнале нет", Explain.Ballots);
        if (missingProofs > 0)
            return new("ballots", "Корректность бюллетеней", AuditStatus.Warning,
                $"У {missingProofs} из {ballots.Count} бюллетеней доказательства не опубликованы (приняты до обновления протокола) — " +
                "их корректность проверило только хранилище", [],
                Explain.Ballots);
        return Passed("ballots", "Корректность бюллетеней", Count(ballots.Count, "бюллетень", "бюллетеня", "бюллетеней") +
                                                $" — все корректны: в каждом варианте зашифрован 0 или 1, " +
                                                (passport.MaxChoices == 1 ? "отмечен ровно один вариант" : $"отмечено от 1 до {passport.MaxChoices} вариантов"),
            Explain.Ballots);
    }

    /// <returns>null — доказательств нет; пустая строка — всё корректно; иначе — в чём нарушение</returns>
    private static string? VerifyBallot(Guid sessionId, Passport passport, PaillierPublicKey key, List<int> optionIds, BallotRecord record)
    {
        // The option ids must match the passport exactly after sorting. Example: passport [1,2,3]
        // accepts ciphertexts for options 3,1,2 but rejects 1,1,2 or 1,2.
        if (!record.Ciphertexts.Select(c => c.Option).OrderBy(o => o).SequenceEqual(optionIds))
            return "состав вариантов не совпадает с паспортом";
        var ciphertexts = new List<PaillierCiphertext>();
        foreach (var entry in record.Ciphertexts)
        {
            try { ciphertexts.Add(PaillierCiphertext.Parse(entry.C)); }
            catch (FormatException) { return "шифротекст повреждён"; }
            // Each ciphertext is parsed and checked for range before any proof. A ballot without
            // proofs is still held to these structural rules.
            if (!key.IsValidCiphertext(ciphertexts[^1])) return "шифротекст вне допустимого кольца";
        }
        // Missing proofs mark the ballot as legacy only after structure and range have passed. One
        // absent per-option proof is enough.
        if (record.SumProof is null || record.Ciphertexts.Any(c => c.Proof is null)) return null;

        for (var i = 0; i < record.Ciphertexts.Count; i++)
        {
            var entry = record.Ciphertexts[i];
            // Each proof is bound to the session, the ballot's token hash and the option, so a
            // proof copied from another ballot or option does not verify. The ciphertexts list
            // keeps the record's order, so index i matches entry i.
            var context = BallotRules.EntryContext(sessionId, record.TokenHash, entry.Option);
            if (!entry.Proof!.Verify(key, ciphertexts[i], BallotRules.BitValues, context))
                return $"доказательство «0 или 1» по варианту {entry.Option} не сошлось";
        }
        // The homomorphic sum of the option ciphertexts encrypts the number of options marked. The
        // sum proof shows it lies in the allowed range for MaxChoices without revealing which
        // options were marked.
        var sum = key.Sum(ciphertexts);
        if (!record.SumProof.Verify(key, sum, BallotRules.AllowedSums(passport.MaxChoices), BallotRules.SumContext(sessionId, record.TokenHash)))
            return "доказательство числа отметок не сошлось";
        return "";
    }

    /// <summary>
    /// Decides which ballots count. A revote names the receipts it replaces, and each replacement
    /// must point to an existing ballot of the same token that is not later and not replaced
    /// already. Legacy revotes without a list fall back to "latest by block wins".
    /// </summary>
    private static (AuditCheck Check, List<Ballot> Counted, int Replaced) CheckRevotes(Passport passport, List<Ballot> ballots)
    {
        var problems = new List<string>();
        var legacyRevotes = 0;
        var counted = ballots.Where(b => b.Record is not null).ToList();
        // If a receipt appears more than once, the first ballot with it is kept for lookups. The
        // ballot check reports the duplicates themselves.
        var byReceipt = counted.GroupBy(b => b.Record!.Receipt).ToDictionary(g => g.Key, g => g.First());
        var replaced = new HashSet<string>();

        foreach (var ballot in counted)
        {
            var record = ballot.Record!;
            var revote = ballot.Entry.Tx.Type == LedgerEventType.VoteRevoted;
            if (revote && !passport.AllowRevote) problems.Add($"Бюллетень {Short(record.Receipt)}: переголосование, хотя оно запрещено паспортом");
            if (!revote)
            {
                if (record.Replaces is { Count: > 0 }) problems.Add($"Бюллетень {Short(record.Receipt)}: первый голос, но заменяет другие");
                continue;
            }
            // Переголосование без списка замен записано до обновления протокола.
            if (record.Replaces is null) { legacyRevotes++; continue; }
            if (record.Replaces.Count == 0) problems.Add($"Бюллетень {Short(record.Receipt)}: переголосование, которое ничего не заменяет");
            // The conditions are tested in turn, and the first that fails is the one reported for
            // that receipt. Only a receipt that passes all of them is added to the replaced set.
            foreach (var receipt in record.Replaces)
            {
                if (!byReceipt.TryGetValue(receipt, out var prior)) problems.Add($"Бюллетень {Short(record.Receipt)}: заменяет {Short(receipt)}, которого в журнале нет");
                else if (prior.Record!.TokenHash != record.TokenHash) problems.Add($"Бюллетень {Short(record.Receipt)}: заменяет чужой бюллетень {Short(receipt)} — другой токен");
                else if (prior.Entry.Block > ballot.Entry.Block) problems.Add($"Бюллетень {Short(record.Receipt)}: заменяет {Short(receipt)}, поданный позже");
                else if (!replaced.Add(receipt)) problems.Add($"Бюллетень {Short(receipt)} заменён дважды");
            }
        }

        // Совместимость со старыми журналами: где замещения не опубликованы, учитывается последний
        // бюллетень своего токена — тот же «новейший побеждает». Если два подал в одном блоке —
        // порядок между ними не определён, это известное свойство, а не нарушение.
        var lateTieCount = 0;
        // The fallback applies to every token with several ballots, not only to those with legacy
        // revotes. In each such group, every ballot except the last by block is marked replaced.
        // OrderBy is stable, so in a tie the one later in the journal stays counted, and the tie
        // is counted for the warning.
        if (legacyRevotes > 0)
        {
            foreach (var group in counted.GroupBy(b => b.Record!.TokenHash).Where(g => g.Count() > 1))
            {
                var ordered = group.OrderBy(b => b.Entry.Block).ToList();
                if (ordered[^1].Entry.Block == ordered[^2].Entry.Block) lateTieCount++;
                foreach (var older in ordered.Take(ordered.Count - 1)) replaced.Add(older.Record!.Receipt);
            }
        }
        // Replacement is by receipt, so every ballot carrying a replaced receipt is dropped from
        // the count.
        var valid = counted.Where(b => !replaced.Contains(b.Record!.Receipt)).ToList();

        // After replacement, each token must have exactly one counted ballot. Two left for one
        // token means the voter would be counted twice.
        foreach (var group in valid.GroupBy(b => b.Record!.TokenHash).Where(g => g.Count() > 1))
            problems.Add($"Токен {Short(group.Key)}: учитывается {group.Count()} бюллетеня — голос посчитан бы дважды");

        // Across all readable ballots, a token may have at most one first vote. Every later ballot
        // of that token must be a revote.
        foreach (var group in counted.GroupBy(b => b.Record!.TokenHash))
        {
            var firstVotes = group.Count(b => b.Entry.Tx.Type == LedgerEventType.VoteSubmitted);
            if (firstVotes > 1) problems.Add($"Токен {Short(group.Key)}: {firstVotes} «первых» бюллетеня — второй должен был быть переголосованием");
        }

        // Example: token T with a first vote A in block 5 and a revote B in block 9 that replaces
        // [A] gives 2 submitted, 1 replaced, 1 counted.
        var summary = $"Подано {counted.Count}, заменено {replaced.Count}, учитывается {valid.Count} — по одному на каждый токен";
        if (problems.Count > 0)
            return (Failed("revotes", "Переголосования и учтённые бюллетени", summary, problems,
                Explain.Revotes), valid, replaced.Count);
        if (legacyRevotes > 0)
            return (new AuditCheck("revotes", "Переголосования и учтённые бюллетени", AuditStatus.Warning,
                $"{summary}. У {legacyRevotes} переголосований не записано, что они заменили (до обновления протокола) — " +
                $"учтён последний по блоку{(lateTieCount > 0 ? $"; у {lateTieCount} токенов два бюллетеня в одном блоке — порядок не определить" : "")}", [],
                Explain.Revotes), valid, replaced.Count);
        return (Passed("revotes", "Переголосования и учтённые бюллетени", summary,
            Explain.Revotes), valid, replaced.Count);
    }

    /// <summary>
    /// Checks the right to vote once tokens are revealed. Each revealed token must hash to its
    /// published hash and carry a valid blind signature from the registrar. Each readable ballot's
    /// token must be revealed and must recompute its receipt, and no revealed token may go unused.
    /// </summary>
    private static async Task<AuditCheck> CheckEligibilityAsync(List<Entry> records, List<Ballot> ballots,
        BlindSignaturePublicKey registrationKey, bool ended, IProgress<AuditProgress>? progress, CancellationToken cancellationToken)
    {
        var reveals = records.Where(e => e.Tx.Type == LedgerEventType.TokensRevealed)
            .Select(e => LedgerRecords.Parse<TokensRevealedRecord>(e.Tx.PayloadJson)).ToList();
        var valid = ballots.Where(b => b.Record is not null).ToList();

        // With no reveal records, the result depends on the stage. No ballots passes. Closed
        // voting means it closed under the older protocol and gives a warning. Open voting is
        // skipped, because tokens are revealed only after close.
        if (reveals.Count == 0)
        {
            if (valid.Count == 0) return Passed("eligibility", "Право голоса (подписи регистратора)", "Бюллетеней нет — проверять нечего",
                Explain.Eligibility);
            return ended
                ? new("eligibility", "Право голоса (подписи регистратора)", AuditStatus.Warning,
                      "Токены и подписи не раскрыты (приём закрыт до обновления протокола) — право голоса проверило только хранилище", [],
                      Explain.Eligibility)
                : Skipped("eligibility", "Право голоса (подписи регистратора)", "Токены и подписи раскрываются после закрытия приёма: до того по ним можно было бы переголосовать за человека",
                      Explain.Eligibility);
        }

        var problems = new ConcurrentBag<string>();
        if (reveals.Any(p => p is null)) problems.Add("Часть записей с токенами не читается");
        // The reveal is split across records, and each record states the total number of parts.
        // Example: records stating 3 parts with only two present are reported. Unreadable records
        // are not counted toward the total.
        var expected = reveals.Where(p => p is not null).Select(p => p!.Parts).DefaultIfEmpty(0).Max();
        if (reveals.Count(p => p is not null) != expected) problems.Add($"Записей с токенами {reveals.Count(p => p is not null)}, а должно быть {expected}");
        var revealed = new Dictionary<string, RevealedToken>();
        // A token hash revealed twice is reported, and only its first reveal is verified.
        foreach (var token in reveals.Where(p => p is not null).SelectMany(p => p!.Tokens))
            if (!revealed.TryAdd(token.TokenHash, token)) problems.Add($"Токен {Short(token.TokenHash)} раскрыт дважды");

        var done = 0;
        progress?.Report(new AuditProgress("Подписи регистратора", 0, revealed.Count));
        await Parallel.ForEachAsync(revealed.Values, new ParallelOptions { CancellationToken = cancellationToken, MaxDegreeOfParallelism = Environment.ProcessorCount }, (token, _) =>
        {
            try
            {
                var value = CryptoUtils.Parse(token.Token);
                // The hash is checked first, and the signature only when the hash matches, so each
                // token reports at most one of the two failures.
                if (BallotRules.TokenHash(value) != token.TokenHash) problems.Add($"Токен {Short(token.TokenHash)}: хеш раскрытого токена не совпадает");
                else if (!registrationKey.Verify(CryptoUtils.ToBytes(value), CryptoUtils.Parse(token.Signature)))
                    problems.Add($"Токен {Short(token.TokenHash)}: подпись регистратора недействительна — бюллетень без права голоса");
            }
            catch (FormatException) { problems.Add($"Токен {Short(token.TokenHash)}: токен или подпись повреждены"); }
            var completed = Interlocked.Increment(ref done);
            // Progress is reported every 50 tokens and on the last one.
            if (completed % 50 == 0 || completed == revealed.Count) progress?.Report(new AuditProgress("Подписи регистратора", completed, revealed.Count));
            return ValueTask.CompletedTask;
        });

        foreach (var ballot in valid)
        {
            var record = ballot.Record!;
            if (!revealed.TryGetValue(record.TokenHash, out var revealedToken)) { problems.Add($"Бюллетень {Short(record.Receipt)}: токен не раскрыт — право голоса не подтверждено"); continue; }
            // The receipt is recomputed from the revealed token and the ballot's option–ciphertext
            // pairs, which ties these ciphertexts to this token.
            try { if (BallotRules.Receipt(revealedToken.Token, record.Ciphertexts.Select(c => (c.Option, c.C))) != record.Receipt)
                problems.Add($"Бюллетень {Short(record.Receipt)}: квитанция не сходится с токеном и шифротекстами"); }
            catch (FormatException) { problems.Add($"Бюллетень {Short(record.Receipt)}: шифротексты повреждены"); }
        }

        // Replaced ballots are included, so the token of a replaced ballot counts as used. It
        // shares the token of its replacement in any case.
        var used = valid.Select(b => b.Record!.TokenHash).ToHashSet();
        var unused = revealed.Keys.Count(k => !used.Contains(k));
        if (unused > 0) problems.Add($"Раскрыто {unused} токенов, по которым бюллетеней нет");

        return problems.IsEmpty
            ? Passed("eligibility", "Право голоса (подписи регистратора)", $"У каждого бюллетеня ({valid.Count}) действительная подпись регистратора; голосовали {Count(used.Count, "токен", "токена", "токенов")}",
                Explain.Eligibility)
            : Failed("eligibility", "Право голоса (подписи регистратора)", $"Нарушений: {problems.Count}", Limit(problems),
                Explain.Eligibility);
    }

    /// <summary>
    /// Checks the registrar journal. Each voter mark has one admission, and each issuance goes to
    /// an admitted voter no later than its admission block. Voters and tokens can only be compared
    /// by count, so the number of tokens that voted must not exceed the number of issuances.
    /// </summary>
    private static (AuditCheck Check, int? Registered, int? Issued) CheckRegistrar(ChainFile? registrar, List<Entry> regRecords, List<Ballot> ballots)
    {
        if (registrar is null)
            return (Skipped("registrar", "Допуски и выдача бюллетеней", "Файл журнала регистратора не загружен",
                Explain.Registrar), null, null);
        var problems = new List<string>();
        var registeredAt = new Dictionary<string, int>();
        // For a voter admitted twice, the first admission's block is kept and the repeat is
        // reported.
        foreach (var e in regRecords.Where(e => e.Tx.Type == LedgerEventType.VoterRegistered))
        {
            var voter = TextOf(e.Tx.PayloadJson, "voter");
            if (string.IsNullOrEmpty(voter)) problems.Add($"Блок #{e.Block}: допуск без отметки участника");
            else if (!registeredAt.TryAdd(voter, e.Block)) problems.Add($"Участник {Short(voter)} допущен дважды");
        }

        var issuedTo = new HashSet<string>();
        foreach (var e in regRecords.Where(e => e.Tx.Type == LedgerEventType.TokenIssued))
        {
            var voter = TextOf(e.Tx.PayloadJson, "voter");
            if (string.IsNullOrEmpty(voter)) { problems.Add($"Блок #{e.Block}: выдача без отметки участника"); continue; }
            if (!issuedTo.Add(voter)) problems.Add($"Участнику {Short(voter)} бюллетень выдан дважды");
            // Issuance in the same block as admission is accepted. An issuance before admission,
            // or with no admission at all, is reported.
            if (!registeredAt.TryGetValue(voter, out var at) || at > e.Block) problems.Add($"Участнику {Short(voter)} бюллетень выдан без допуска");
        }

        // The number of distinct token hashes among readable ballots, replaced ones included, is
        // the number of tokens that voted.
        var casting = ballots.Where(b => b.Record is not null).Select(b => b.Record!.TokenHash).Distinct().Count();
        var summary = $"Допущено {registeredAt.Count}, выдано бюллетеней {issuedTo.Count}, голосовали {casting}";
        if (casting > issuedTo.Count)
        {
            // Too many voters with otherwise clean records and issuances still pending gives a
            // warning, since the missing issuances may simply not be in a block yet. In every
            // other case the excess is a problem.
            if (registrar.Pending > 0 && problems.Count == 0)
                return (new("registrar", "Допуски и выдача бюллетеней", AuditStatus.Warning,
                    summary + ". Ещё " + Count(registrar.Pending, "запись", "записи", "записей") + " регистратора ждут ближайшего блока — выдачи последнего часа в файл не вошли. Скачайте журнал регистратора после начала следующего часа и проверьте снова", [],
                    Explain.Registrar), registeredAt.Count, issuedTo.Count);
            problems.Add($"Голосовали {Count(casting, "токен", "токена", "токенов")}, а регистратор выдал подписей: {issuedTo.Count} — " +
                         (registrar.Pending > 0 ? "часть выдач может быть ещё не в блоках" : "лишние подписи выданы мимо журнала"));
        }

        return problems.Count > 0
            ? (Failed("registrar", "Допуски и выдача бюллетеней", summary, problems,
                Explain.Registrar), registeredAt.Count, issuedTo.Count)
            : (Passed("registrar", "Допуски и выдача бюллетеней", summary + " — не больше, чем выдано",
                Explain.Registrar), registeredAt.Count, issuedTo.Count);
    }

    /// <summary>
    /// Recomputes the encrypted sum per option from the counted ballots and compares it with the
    /// published tally. It checks each published decryption with the published r and checks the mix
    /// proofs. It then returns one result row for each option that has a tally entry, ordered by
    /// option number.
    /// </summary>
    private static (AuditCheck Check, List<AuditOptionResult> Results) CheckTally(List<Entry> records, Passport passport, PaillierPublicKey key,
        List<Ballot> counted, int replaced, int? endedBlock, Entry? tallyEntry)
    {
        if (tallyEntry is null)
            return (Skipped("tally", "Подсчёт итога", endedBlock is null ? "Итог ещё не подсчитан — приём бюллетеней идёт" : "Приём закрыт, итог ещё не подсчитан",
                Explain.Tally), []);

        var problems = new List<string>();
        var result = LedgerRecords.Parse<TallyResultRecord>(tallyEntry.Tx.PayloadJson);
        if (result is null) return (Failed("tally", "Подсчёт итога", "Запись итога не читается", [],
            Explain.Tally), []);
        // A tally recorded in the same block as the close of voting is accepted. A tally with no
        // close of voting at all is reported.
        if (endedBlock is null || tallyEntry.Block < endedBlock) problems.Add("Итог записан раньше закрытия приёма");

        var startedEntry = records.LastOrDefault(e => e.Tx.Type == LedgerEventType.TallyStarted);
        var started = startedEntry is null ? null : LedgerRecords.Parse<TallyStartedRecord>(startedEntry.Tx.PayloadJson);
        // The counts written when the tally started are checked only if that record exists and
        // parses.
        if (started is not null && (started.Ballots != counted.Count || started.Replaced != replaced))
            problems.Add($"При начале подсчёта записано {started.Ballots} учтённых и {started.Replaced} заменённых, а по журналу — {counted.Count} и {replaced}");
        if (result.Ballots != counted.Count) problems.Add($"В итоге учтено {result.Ballots} бюллетеней, а по журналу их {counted.Count}");

        // Each option starts from the key's Zero ciphertext and is multiplied homomorphically by
        // every counted ballot's ciphertext for that option. Ids that are not in the passport are
        // ignored, and a damaged ciphertext is left out and reported.
        var sums = passport.Options.ToDictionary(o => o.Id, _ => key.Zero);
        foreach (var ballot in counted)
            foreach (var entry in ballot.Record!.Ciphertexts)
                if (sums.ContainsKey(entry.Option))
                    try { sums[entry.Option] = key.Add(sums[entry.Option], PaillierCiphertext.Parse(entry.C)); }
                    catch (FormatException) { problems.Add($"Бюллетень {Short(ballot.Record.Receipt)}: шифротекст повреждён — в сумму не вошёл"); }

        // Mix records are keyed by option, one record per option.
        var mixes = records.Where(e => e.Tx.Type == LedgerEventType.MixRound)
            .Select(e => LedgerRecords.Parse<MixRoundRecord>(e.Tx.PayloadJson)).Where(m => m is not null).ToDictionary(m => m!.Option, m => m!);
        var results = new List<AuditOptionResult>();
        var unpublished = 0;
        // An option missing from the tally is reported and gets no result row.
        foreach (var option in passport.Options.OrderBy(o => o.Number))
        {
            var entry = result.Results.FirstOrDefault(r => r.Option == option.Id);
            if (entry is null) { problems.Add($"В итоге нет варианта «{option.Text}»"); continue; }
            var sum = sums[option.Id];
            var verified = false;
            if (entry.Votes < 0 || entry.Votes > counted.Count) problems.Add($"«{option.Text}»: {entry.Votes} голосов при {counted.Count} учтённых бюллетенях");
            // A tally without a sum or r comes from the older protocol. It counts as unpublished
            // and gives a warning, not a failure.
            if (entry.Sum is null || entry.R is null)
                unpublished++;
            else if (entry.Sum != sum.ToString())
                problems.Add($"«{option.Text}»: опубликованная сумма шифротекстов не совпадает с пересчитанной по журналу — посчитаны не те бюллетени");
            else
            {
                BigInteger randomness;
                try { randomness = CryptoUtils.Parse(entry.R); }
                catch (FormatException) { problems.Add($"«{option.Text}»: множитель расшифровки повреждён"); continue; }
                // Confirms that the recomputed sum encrypts the published vote count with
                // randomness r, using only the public key.
                verified = key.IsEncryptionOf(sum, entry.Votes, randomness);
                if (!verified) problems.Add($"«{option.Text}»: расшифровка не подтверждается — сумма шифротекстов не равна {entry.Votes}");
            }
            if (mixes.TryGetValue(option.Id, out var mix))
            {
                if (mix.Count != counted.Count) problems.Add($"«{option.Text}»: перемешано {mix.Count} шифротекстов, а учтено {counted.Count}");
                if (mix.Rounds.Count == 0 || !new MixNet(key, 3).Verify(mix.Rounds)) problems.Add($"«{option.Text}»: доказательство перемешивания не сошлось");
                else if (mix.Rounds[0].InputProduct != CryptoUtils.Text(sum.Value))
                    problems.Add($"«{option.Text}»: перемешивали не те шифротексты, что учтены");
            }
            results.Add(new AuditOptionResult(option.Number, option.Id, option.Text, entry.Votes, verified));
        }

        var projected = results.Sum(r => r.Votes);
        // Each counted ballot marks between 1 and MaxChoices options. Example: 10 ballots with
        // MaxChoices 2 allow 10 to 20 marks in total. The upper bound is computed in long.
        if (counted.Count > 0 && (projected < counted.Count || projected > (long)counted.Count * passport.MaxChoices))
            problems.Add($"Отметок {projected} при учтённых бюллетенях: {counted.Count} — должно быть от {counted.Count} до {counted.Count * passport.MaxChoices}");

        var summary = $"Учтено бюллетеней: {counted.Count}, отметок: {projected}";
        if (problems.Count > 0) return (Failed("tally", "Подсчёт итога", summary, problems,
            Explain.Tally), results);
        if (unpublished > 0)
            return (new AuditCheck("tally", "Подсчёт итога", AuditStatus.Warning, summary + ". Расшифровка итога не проверяется: голосование подсчитано до обновления протокола — суммы и множители не опубликованы", [],
                Explain.Tally), results);
        return (Passed("tally", "Подсчёт итога", summary + ". По каждому варианту сумма шифротекстов пересчитана по журналу, а расшифровка подтверждена без ключа",
            Explain.Tally), results);
    }

    /// <summary>
    /// Assembles the report. Without a passport the title is empty. The registrar hash is dropped
    /// when no registrar file was given, and the check time is the local current time.
    /// </summary>
    private static AuditReport Report(ChainFile box, string boxSha256, ChainFile? registrar, string? registrarSha256, List<AuditCheck> checks,
        string stage, Passport? passport, List<AuditOptionResult> results, int submitted, int counted, int replaced, int? registered, int? issued) =>
        new()
        {
            SessionId = box.SessionId, PollId = box.PollId, Title = passport?.Title ?? "",
            CheckedAt = DateTimeOffset.Now, Stage = stage, Checks = checks, Results = results,
            BallotsSubmitted = submitted, BallotsCounted = counted, BallotsReplaced = replaced,
            VotersRegistered = registered, TokensIssued = issued, BallotBoxFileHash = boxSha256, RegistrarFileHash = registrar is null ? null : registrarSha256
        };

    private static AuditCheck Passed(string id, string title, string summary, string explanation) => new(id, title, AuditStatus.Passed, summary, [], explanation);
    private static AuditCheck Failed(string id, string title, string summary, IReadOnlyList<string> problems, string explanation) => new(id, title, AuditStatus.Failed, summary, problems, explanation);
    private static AuditCheck Skipped(string id, string title, string summary, string explanation) => new(id, title, AuditStatus.Skipped, summary, [], explanation);

    /// <summary>
    /// The cap on problems listed for one check.
    /// </summary>
    private const int MaxProblems = 5000;

    /// <summary>
    /// The problems are sorted ordinally so the output is the same on every run, including problems
    /// gathered in parallel. Example: 5003 problems give the first 5000 and one line saying 3 more.
    /// </summary>
    private static List<string> Limit(IEnumerable<string> problems)
    {
        var all = problems.OrderBy(p => p, StringComparer.Ordinal).ToList();
        // Отчёт о результате — не разбор: при огромном числе нарушений его ограничиваем, а не ломаем.
        if (all.Count <= MaxProblems) return all;
        return new List<string>(all.Take(MaxProblems)) { $"…и ещё {all.Count - MaxProblems}" };
    }

    /// <summary>
    /// Russian plural forms. 11 to 14 take the "many" form, numbers ending in 1 take "one", those
    /// ending in 2 to 4 take "few", and the rest take "many". Example: 1, 3, 12 and 21 give the
    /// one, few, many and one forms.
    /// </summary>
    private static string Count(int n, string one, string few, string many) =>
        $"{n} " + (n % 100 is >= 11 and <= 14 ? many : (n % 10) switch { 1 => one, >= 2 and <= 4 => few, _ => many });

    /// <summary>
    /// Example: a 64-character hash becomes its first 12 characters followed by an ellipsis. An
    /// empty value becomes a dash.
    /// </summary>
    private static string Short(string hash) => string.IsNullOrEmpty(hash) ? "—" : hash.Length <= 12 ? hash : hash[..12] + "…";

    /// <summary>Есть ли у объекта записи свойство с таким именем.</summary>
    private static bool Has(string json, string property)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A root that is not an object, or JSON that does not parse, gives false.
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(property, out _);
        }
        catch (JsonException) { return false; }
    }

    /// <summary>Свойство записи как есть — не переименованное по-своему.</summary>
    private static string? TextOf(string json, string property)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Only a string value is returned. A number or object under the name gives null, as
            // does malformed JSON.
            return doc.RootElement.TryGetProperty(property, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Модуль ключа подсчёта из объекта tallyKey записи или null.</summary>
    private static string? TallyKeyOf(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Requires tallyKey to be an object whose n is a string.
            return doc.RootElement.TryGetProperty("tallyKey", out var key)
                && key.ValueKind == JsonValueKind.Object && key.TryGetProperty("n", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Compares options by id, with the text trimmed. The order in the lists does not matter, and
    /// option numbers are not compared.
    /// </summary>
    private static bool SameOptions(Passport a, Passport b) =>
        a.Options.OrderBy(o => o.Id).Select(o => (o.Id, o.Text.Trim())).SequenceEqual(b.Options.OrderBy(o => o.Id).Select(o => (o.Id, o.Text.Trim())));

    /// <summary>
    /// The voting rules are the keys, the choice limit, the revote rule and the options. Title,
    /// custody and session are not part of the comparison.
    /// </summary>
    private static bool SameRules(Passport a, Passport b) =>
        a.TallyKeyN == b.TallyKeyN && a.RegistrationKeyN == b.RegistrationKeyN && a.RegistrationKeyE == b.RegistrationKeyE &&
        a.MaxChoices == b.MaxChoices && a.AllowRevote == b.AllowRevote && SameOptions(a, b);

    /// <summary>
    /// A transaction together with the index of the block that holds it.
    /// </summary>
    private sealed record Entry(int Block, LedgerTransaction Tx);
    /// <summary>
    /// A ballot entry and its parsed record, which is null when the payload does not parse.
    /// </summary>
    private sealed record Ballot(Entry Entry, BallotRecord? Record);
    private sealed record PassportOption(int Number, int Id, string Text);

    /// <summary>
    /// Session rules read from a BallotBoxOpened payload: the options, the choice limit, the revote
    /// rule, both public keys as text and the custody label.
    /// </summary>
    private sealed record Passport(Guid SessionId, int PollId, string Title, IReadOnlyList<PassportOption> Options,
        int MaxChoices, bool AllowRevote, string RegistrationKeyN, string RegistrationKeyE, string TallyKeyN, string Custody)
    {
        /// <summary>
        /// Returns null when the keys required by the flags are missing or empty, or when the JSON
        /// or an option is malformed. Registrar passports are read with one or both requirements
        /// turned off.
        /// </summary>
        public static Passport? Parse(string json, bool requireTallyKey = true, bool requireRegistrationKey = true)
        {
            static string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            try
            {
                using var doc = JsonDocument.Parse(json);
                var options = new List<PassportOption>();
                if (doc.RootElement.TryGetProperty("options", out var optionsElement) && optionsElement.ValueKind == JsonValueKind.Array)
                    foreach (var o in optionsElement.EnumerateArray())
                        options.Add(new PassportOption(o.GetProperty("number").GetInt32(), o.GetProperty("id").GetInt32(), Str(o, "text")));
                var registrationKey = doc.RootElement.TryGetProperty("registrationKey", out var key) ? Str(key, "n") : "";
                var registrationExponent = doc.RootElement.TryGetProperty("registrationKey", out var key2) ? Str(key2, "e") : "";
                var tallyKeyN = TallyKeyOf(json) ?? "";
                if (requireRegistrationKey && (registrationKey.Length == 0 || registrationExponent.Length == 0)) return null;
                if (requireTallyKey && tallyKeyN.Length == 0) return null;
                // Missing fields default to an empty Guid, poll 0 and a choice limit of 1. Revote
                // is allowed only by the literal true.
                return new(doc.RootElement.TryGetProperty("session", out var session) && session.TryGetGuid(out var id) ? id : Guid.Empty,
                    doc.RootElement.TryGetProperty("poll", out var poll) && poll.TryGetInt32(out var pollId) ? pollId : 0,
                    Str(doc.RootElement, "title"), options,
                    doc.RootElement.TryGetProperty("maxChoices", out var max) && max.TryGetInt32(out var m) ? m : 1,
                    doc.RootElement.TryGetProperty("allowRevote", out var revote) && revote.ValueKind == JsonValueKind.True,
                    registrationKey, registrationExponent, tallyKeyN, Str(doc.RootElement, "keyCustody"));
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException) { return null; }
        }
    }

    /// <summary>Пояснения к проверкам для человека — по одному на проверку.</summary>
    private static class Explain
    {
        /// <summary>
        /// One explanation text per check, attached to every result of that check whatever its
        /// status. The skipped registrar chain reuses the chain text.
        /// </summary>
        public const string Chain =
            "Хеш каждой записи, Merkle-корень блока, хеш блока и ссылка на предыдущий пересчитываются заново, " +
            "а хеш блока должен начинаться с заданного числа нулей (Proof-of-Work). Задним числом изменить, " +
            "удалить или вставить запись, не сломав всю цепочку после неё, нельзя.";

        public const string Passport =
            "Паспорт — правила голосования: варианты, число отметок, переголосование, открытый " +
            "ключ регистратора (им подписывается право голоса) и открытый ключ подсчёта " +
            "(им шифруются голоса). Он записан в обоих журналах и должен совпадать, а после " +
            "первого бюллетеня — не меняться.";

        public const string Ballots =
            "Каждый бюллетень — шифротексты Пайе по вариантам. Доказательства с нулевым разглашением " +
            "показывают, что в каждом шифротексте 0 или 1 и что отмечено допустимое число вариантов, — " +
            "не раскрывая выбор. Бюллетень «за двоих» или «минус один голос» такую проверку не пройдёт.";

        public const string Revotes =
            "Переголосование заменяет прежний бюллетень того же токена. На каждый токен учитывается " +
            "ровно один бюллетень — последний; заменённые остаются в журнале, но в подсчёт не входят.";

        public const string Eligibility =
            "После закрытия приёма хранилище раскрывает токены и подписи регистратора. Подпись слепая: " +
            "регистратор подписывал токен, не видя его, и не может связать его с человеком. " +
            "Действительная подпись доказывает, что бюллетень подал допущенный участник, а пересчитанная " +
            "квитанция — что шифротексты принадлежат этому токену.";

        public const string Registrar =
            "Журнал регистратора: допуски и выдачи подписей, участник — обезличенной отметкой. " +
            "Каждому участнику — один допуск и одна выдача, и голосовавших токенов не может быть " +
            "больше, чем выдано подписей.";

        /// <summary>
        /// This is the Paillier form with generator N+1: (1 + m·N)·rᴺ mod N² encrypts m, which is
        /// the identity that IsEncryptionOf checks.
        /// </summary>
        public const string Tally =
            "Шифротексты учтённых бюллетеней по каждому варианту перемножаются — это шифр суммы голосов, " +
            "отдельные голоса не расшифровываются. Вместе с итогом хранилище публикует множитель суммы r, " +
            "и равенство (1 + итог·N)·rᴺ mod N² = сумма проверяет любой без закрытого ключа: итог нельзя приписать.";
    }
}
