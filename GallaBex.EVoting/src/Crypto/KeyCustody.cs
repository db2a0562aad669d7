/*
 * Protects a secret under a threshold of key shares and reads those shares back from the text
 * files that carry them. ProtectAsync draws a random key and encrypts the secret with the given
 * AEAD cipher into a dot-separated envelope. It then splits the key by Shamir into share lines
 * that carry the envelope's fingerprint. KeyShareFile writes each share as a plain or
 * certificate-sealed text file. Read finds the share line in such a file again and checks its
 * fields through DescribeShare.
 */
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace GallaBex.EVoting.Crypto;

/// <summary>
/// The fingerprint is the first 16 characters of CryptoUtils.HashHex over the envelope text; every
/// share line repeats it, which ties the shares to that one envelope.
/// </summary>
public sealed record EnvelopeInfo(int Threshold, int Parts, string Fingerprint);

/// <summary>Что получает ключевая церемония: конверт для хранилища и доли для держателей.</summary>
public sealed record ProtectedSecret(string Envelope, EnvelopeInfo Info, IReadOnlyList<string> Shares);

/// <summary>Что написано в строке доли: её номер, сколько их всего, порог и отпечаток конверта.</summary>
public sealed record ShareInfo(int Number, int Parts, int Threshold, string Fingerprint);

/// <summary>
/// Хранение ключа подсчёта долями: секрет шифруется случайным ключом, а этот ключ делится
/// по Шамиру — любые <c>threshold</c> долей его восстанавливают, и конверт открывается.
/// </summary>
public static class KeyCustody
{
    private const string EnvelopePrefix = "VOTEENV1.";

    public static async Task<ProtectedSecret> ProtectAsync(
        byte[] secret, int threshold, int parts, string label, IAeadCipher aead)
    {
        var sharing = new ThresholdSecretSharing(threshold, parts);
        byte[] key;
        BigInteger value;
        // The key is shared as a field element, so a draw of zero or at or above the prime is
        // drawn again.
        do
        {
            key = CryptoUtils.RandomBytes(32);
            value = CryptoUtils.ToBigInt(key);
        } while (value.IsZero || value >= ThresholdSecretSharing.Prime);
        // The finally block wipes the key bytes whether encryption succeeds or throws.
        try
        {
            // A fresh 12-byte nonce is drawn for each envelope and stored inside it next to the
            // ciphertext and tag.
            var nonce = CryptoUtils.RandomBytes(12);
            var (ciphertext, tag) = await aead.EncryptAsync(key, nonce, secret);
            // The envelope is the prefix followed by four Base64 fields joined by '.': label,
            // nonce, ciphertext and tag. Base64 never contains '.', so splitting on it recovers
            // exactly these fields.
            var envelope = EnvelopePrefix + string.Join('.',
                new[] { Encoding.UTF8.GetBytes(label), nonce, ciphertext, tag }.Select(Convert.ToBase64String));
            var info = new EnvelopeInfo(threshold, parts, CryptoUtils.HashHex(Encoding.UTF8.GetBytes(envelope))[..16]);
            // Each share line is the prefix, then X, parts, threshold, fingerprint and Y joined by
            // '.'. These are the five fields that DescribeShare expects.
            var shares = sharing.Split(value)
                .Select(s => $"{KeyShareFile.SharePrefix}{s.X}.{parts}.{threshold}.{info.Fingerprint}.{CryptoUtils.Text(s.Y)}")
                .ToList();
            return new ProtectedSecret(envelope, info, shares);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Checks the line and returns its header without the Y value. Y must parse as digits only,
    /// since NumberStyles.None allows no sign or spaces. The number must lie in 1..parts and the
    /// threshold in 2..parts. For example, "VOTEKEY1.2.5.3.&lt;fp&gt;.123" gives share 2 of 5 with
    /// threshold 3. Any failed check throws KeyCustodyException.
    /// </summary>
    public static ShareInfo DescribeShare(string line)
    {
        var trimmed = line.Trim();
        // A line without the prefix gets an empty field array, so it fails the length check and is
        // reported as damaged.
        var fields = trimmed.StartsWith(KeyShareFile.SharePrefix, StringComparison.Ordinal) ? trimmed[KeyShareFile.SharePrefix.Length..].Split('.') : [];
        if (fields.Length != 5 ||
            !int.TryParse(fields[0], out var number) || !int.TryParse(fields[1], out var parts) ||
            !int.TryParse(fields[2], out var threshold) ||
            number < 1 || number > parts || threshold < 2 || threshold > parts ||
            fields[3].Length == 0 || !BigInteger.TryParse(fields[4], NumberStyles.None, CultureInfo.InvariantCulture, out _))
            throw new KeyCustodyException("Доля ключа повреждена — строка VOTEKEY1 не читается");
        return new ShareInfo(number, parts, threshold, fields[3]);
    }
}

public static class KeyShareFile
{
    /// <summary>
    /// For poll 7, share 2 of 5, sealed, the name is "vote-7-share-2-of-5.sealed.txt".
    /// </summary>
    public static string FileName(int pollId, int number, int parts, bool sealedShare) =>
        $"vote-{pollId}-share-{number}-of-{parts}{(sealedShare ? ".sealed" : "")}.txt";

    public static string Plain(int pollId, string pollTitle, ShareInfo info, string share) => new StringBuilder()
        .AppendLine("ДОЛЯ КЛЮЧА РАСШИФРОВКИ ИТОГОВ")
        .AppendLine($"Голосование №{pollId}: «{pollTitle}»")
        .AppendLine($"Доля {info.Number} из {info.Parts}. Для расшифровки итога нужны любые {info.Threshold}.")
        .AppendLine()
        .AppendLine("Храните этот носитель отдельно от остальных долей. Пока у других держателей")
        .AppendLine($"остаётся не меньше {info.Threshold} долей, потеря одной не страшна; меньше — итог не")
        .AppendLine("прочитает никто. Передайте долю оператору только при подсчёте итога.")
        .AppendLine()
        .AppendLine(share)
        .ToString();

    /// <summary>
    /// The holder line is written above the sealed line because Read records the holder only when
    /// it comes first. The sealed line holds number, fingerprint, thumbprint and ciphertext.
    /// </summary>
    public static string Sealed(int pollId, string pollTitle, ShareInfo info,
        string holder, string thumbprint, string ciphertextBase64) => new StringBuilder()
        .AppendLine("ДОЛЯ КЛЮЧА РАСШИФРОВКИ ИТОГОВ — ЗАПЕЧАТАНА СЕРТИФИКАТОМ ДЕРЖАТЕЛЯ")
        .AppendLine($"Голосование №{pollId}: «{pollTitle}»")
        .AppendLine($"Доля {info.Number} из {info.Parts}. Для расшифровки итога нужны любые {info.Threshold}.")
        .AppendLine($"{HolderLabel}{holder}")
        .AppendLine()
        .AppendLine("Открыть долю может только токен с ключом этого сертификата. При подсчёте итога")
        .AppendLine("загрузите файл на странице голосования и откройте долю токеном держателя.")
        .AppendLine()
        .AppendLine($"{SealedPrefix}{info.Number}.{info.Fingerprint}.{thumbprint}.{ciphertextBase64}")
        .ToString();

    /// <summary>
    /// Lines are split on '\n' and trimmed, which also drops a trailing '\r'. The first sealed or
    /// plain share line found ends the scan, so any later share in the same file is ignored.
    /// </summary>
    public static ShareFileContent Read(string text)
    {
        string? holder = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith(HolderLabel, StringComparison.Ordinal))
                holder = line[HolderLabel.Length..].Trim();

            if (line.StartsWith(SealedPrefix, StringComparison.Ordinal))
            {
                // The split limit of 4 keeps everything after the third dot in the ciphertext
                // field.
                var tail = line[SealedPrefix.Length..].Split('.', 4);
                if (tail.Length != 4 ||
                    !int.TryParse(tail[0], out var number) || number <= 0 ||
                    tail.Skip(1).Any(string.IsNullOrEmpty))
                    throw new KeyCustodyException("Запечатанная доля повреждена");
                return new ShareFileContent(null, number, tail[1], tail[2], tail[3], holder);
            }

            if (line.StartsWith(SharePrefix, StringComparison.Ordinal))
            {
                var info = KeyCustody.DescribeShare(line);
                // A plain share passes no thumbprint, ciphertext or holder.
                return new ShareFileContent(line, info.Number, info.Fingerprint, null, null);
            }
        }

        throw new KeyCustodyException("В файле нет доли ключа — это не тот файл");
    }

    public const string SealedPrefix = "VOTEKEY1-SEALED.";
    internal const string SharePrefix = "VOTEKEY1.";
    private const string HolderLabel = "Держатель: ";
}

public sealed record ShareFileContent(
    string? Share, int Number, string Fingerprint, string? Thumbprint, string? Ciphertext,
    string? Holder = null)
{
    /// <summary>
    /// A null Share is what marks a sealed share; its ciphertext must still be opened with the
    /// holder's token.
    /// </summary>
    public bool IsSealed => Share is null;
}
