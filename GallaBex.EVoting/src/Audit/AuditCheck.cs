namespace GallaBex.EVoting.Audit;

/// <summary>
/// Результат одной проверки аудита голосования.
/// </summary>
public sealed record AuditCheck(string Id, string Title, AuditStatus Status, string Summary,
                                IReadOnlyList<string> Problems, string Explanation);

/// <summary>
/// Итог по одному варианту ответа в отчёте аудита.
/// </summary>
public sealed record AuditOptionResult(int Number, int OptionId, string Text, long Votes, bool Verified);
