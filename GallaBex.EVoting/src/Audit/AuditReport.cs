using System.Text;

namespace GallaBex.EVoting.Audit;

/// <summary>
/// Итог проверки голосования программой-наблюдателем. Это человекочитаемый «сертификат
/// честного голосования»: по нему и по тому же голосованию у любого члена совета
/// наблюдателей получается одна и та же картина.
/// </summary>
/// <remarks>
/// Проверяется всё, что можно проверить без обращения к закрытым ключам.
/// </remarks>
public sealed record AuditReport
{
    /// <summary>Сессия голосования.</summary>
    public required Guid SessionId { get; init; }

    /// <summary>Код голосования на портале.</summary>
    public required int PollId { get; init; }

    /// <summary>Вопрос голосования.</summary>
    public required string Title { get; init; }

    /// <summary>Когда отчёт составлен.</summary>
    public required DateTimeOffset CheckedAt { get; init; }

    /// <summary>Этап голосования на момент проверки.</summary>
    public required string Stage { get; init; }

    /// <summary>Проверки, сформированные на доступных данных.</summary>
    public required IReadOnlyList<AuditCheck> Checks { get; init; } = Array.Empty<AuditCheck>();

    /// <summary>
    /// Итог по вариантам. Если расшифровка не проверена,
    /// <see cref="AuditOptionResult.Verified"/> равно <c>false</c>.
    /// </summary>
    public required IReadOnlyList<AuditOptionResult> Results { get; init; } = Array.Empty<AuditOptionResult>();

    /// <summary>Бюллетеней, поданных в хранилище.</summary>
    public required int BallotsSubmitted { get; init; }

    /// <summary>Бюллетеней, учтённых в итоге.</summary>
    public required int BallotsCounted { get; init; }

    /// <summary>Бюллетеней, заменённых переголосованием.</summary>
    public required int BallotsReplaced { get; init; }

    /// <summary>Допущенных участников, если это известно; иначе — <c>null</c>.</summary>
    public required int? VotersRegistered { get; init; }

    /// <summary>Бюллетеней, выданных регистратором, если журнал регистратора проверен; иначе — <c>null</c>.</summary>
    public required int? TokensIssued { get; init; }

    /// <summary>Отпечаток журнала хранилища, с которым проверялись утверждения отчёта.</summary>
    public required string BallotBoxFileHash { get; init; } = string.Empty;

    /// <summary>Отпечаток журнала регистратора, или <c>null</c>, если он не задан.</summary>
    public required string? RegistrarFileHash { get; init; }

    /// <summary>Итог проверки: хуже всех вложенных.</summary>
    public AuditStatus Overall =>
        Checks.Any(c => c.Status == AuditStatus.Failed) ? AuditStatus.Failed :
        Checks.Any(c => c.Status == AuditStatus.Warning) ? AuditStatus.Warning :
        AuditStatus.Passed;

    /// <summary>Человекочитаемое слово к проверке, столбцу и итогу.</summary>
    public static string StatusText(AuditStatus status) => status switch
    {
        AuditStatus.Passed => "сошлось",
        AuditStatus.Failed => "НАРУШЕНИЕ",
        AuditStatus.Warning => "проверено не всё",
        _ => "пока нечего проверять",
    };

    // Заключение звучит иначе до подсчёта, чем после: «проверено не всё» без подсказки, что доделать
    // теперь нельзя, оставляет человека с вопросом, придётся ли перепроверять.
    private bool Incomplete => Checks.Any(c => c.Status == AuditStatus.Skipped);

    /// <summary>Заключение наблюдателя одним предложением.</summary>
    public string VerdictTitle => Overall switch
    {
        AuditStatus.Failed => "Найдены нарушения",
        AuditStatus.Warning => "Нарушений не найдено, но проверено не всё",
        _ => Incomplete ? "Нарушений нет — пока" : "Голосование проверено: всё сходится",
    };

    /// <summary>Подробное заключение наблюдателя.</summary>
    public string VerdictText => Overall switch
    {
        AuditStatus.Failed => "Журналы противоречат правилам голосования. "
            + "Ниже — какие проверки не сошлись и почему.",
        AuditStatus.Warning => "Часть сведений в журналах не опубликована "
            + "(голосование шло до обновления протокола) или журнал неполон. "
            + "Подробности — у проверок, отмеченных жёлтым.",
        _ when Incomplete => "Всё, что уже можно проверить, сходится. "
            + "Остальное станет проверяемым после закрытия приёма и подсчёта — проверьте снова.",
        _ => "Цепочки целы, каждый бюллетень корректен и подан с правом голоса, "
            + "учтено по одному на участника, а итог расшифрован честно.",
    };

    /// <summary>Текст отчёта для сохранения наружу.</summary>
    public string ToText()
    {
        var b = new StringBuilder();
        b.AppendLine("ОТЧЁТ НАБЛЮДАТЕЛЯ О ТАЙНОМ ГОЛОСОВАНИИ");
        b.AppendLine();
        b.AppendLine($"Голосование:    №{PollId} — {Title}");
        b.AppendLine($"Сессия:         {SessionId}");
        b.AppendLine($"Этап:           {Stage}");
        // The time is shown in the time zone of the machine that prints the report, so two
        // observers can see different clock times for the same CheckedAt.
        b.AppendLine($"Проверено:      {CheckedAt.ToLocalTime():dd.MM.yyyy HH:mm:ss}");
        // Skipped checks do not lower Overall, so a report with unfinished checks still shows the
        // passed word here, and so does one with no checks at all. ToUpperInvariant keeps the
        // casing the same under any current culture.
        b.AppendLine($"Общий итог:     {StatusText(Overall).ToUpperInvariant()}");
        b.AppendLine();
        b.AppendLine("Файлы (SHA-256):");
        b.AppendLine($"  журнал хранилища бюллетеней  {BallotBoxFileHash}");
        // A null registrar hash prints a fixed phrase instead of an empty column.
        b.AppendLine($"  журнал регистратора          {RegistrarFileHash ?? "не проверялся"}");
        b.AppendLine();
        // The three counts are printed as given; nothing here checks that they add up.
        b.AppendLine($"Бюллетеней подано: {BallotsSubmitted}, заменено переголосованием: {BallotsReplaced}, учитывается: {BallotsCounted}");
        // Unknown counts are left out entirely rather than printed as zero.
        if (VotersRegistered is int registered)
            b.AppendLine($"Допущено участников: {registered}");
        if (TokensIssued is int issued)
            b.AppendLine($"Выдано бюллетеней регистратором: {issued}");
        b.AppendLine();
        // With no results, both the section and its trailing blank line are omitted.
        if (Results.Count > 0)
        {
            b.AppendLine("Итог:");
            // Each option's count is marked as confirmed only when its own Verified flag is set,
            // independently of the other options.
            foreach (var result in Results)
                b.AppendLine($"  {result.Number}. {result.Text} — {result.Votes} "
                    + (result.Verified ? "(расшифровка подтверждена)" : "(расшифровка не проверена)"));
            b.AppendLine();
        }
        foreach (var check in Checks)
        {
            // Skipped, and any status without its own arm, falls to the default wording of
            // StatusText.
            b.AppendLine($"[{StatusText(check.Status)}] {check.Title}");
            b.AppendLine($"    {check.Summary}");
            foreach (var problem in check.Problems)
                b.AppendLine($"    • {problem}");
            b.AppendLine();
        }
        b.AppendLine("Проверка выполнена по открытым журналам, без обращения к закрытым ключам и без доверия");
        b.AppendLine("порталу и хранилищу бюллетеней. Правила — EVOTING.md, раздел «Наблюдателю».");
        // AppendLine ends each line with Environment.NewLine, so the same report gets CRLF on
        // Windows and LF elsewhere; compare two observers' reports by content, not byte for byte.
        return b.ToString();
    }
}

/// <summary>Сообщение о ходе проверки, общее для портала и программы-наблюдателя.</summary>
/// <param name="Stage">На что сейчас проверка: журнал хранилища, журнал регистратора, результат.</param>
/// <param name="Done">Сколько записей журнала уже проверено.</param>
/// <param name="Total">Сколько записей журнала всего.</param>
public sealed record AuditProgress(string Stage, int Done, int Total);
