using GallaBex.EVoting.Ledger;

namespace GallaBex.Observer.Services;

/// <summary>Журналы одной проверки: хранилища бюллетеней и, если есть, регистратора.</summary>
public sealed record AuditSources(LoadedChain Box, LoadedChain? Registrar);

/// <summary>Загруженный журнал: разобранный файл, SHA-256 его байтов, сами байты и откуда он.</summary>
public sealed record LoadedChain(ChainFile File, string Sha256, byte[] Bytes, string Origin);

/// <summary>Ошибка источника журналов — её текст показывается человеку как есть.</summary>
public sealed class SourceException(string message) : Exception(message);
