namespace GallaBex.EVoting.Crypto;

/// <summary>Доля или ключ подсчёта не читаются.</summary>
public sealed class KeyCustodyException(string message) : Exception(message);
