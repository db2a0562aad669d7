using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace GallaBex.EVoting.Crypto;

public sealed record EnvelopeInfo(int Threshold, int Parts, string Fingerprint);

public static class KeyShareFile
{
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
                return new ShareFileContent(line, info.Number, info.Fingerprint, null, null);
            }
        }

        throw new KeyCustodyException("В файле нет доли ключа — это не тот файл");
    }

    public const string SealedPrefix = "VOTEKEY1-SEALED.";
    private const string SharePrefix = "VOTEKEY1.";
    private const string HolderLabel = "Держатель: ";
}

public sealed record ShareFileContent(
    string? Share, int Number, string Fingerprint, string? Thumbprint, string? Ciphertext,
    string? Holder = null)
{
    public bool IsSealed => Share is null;
}
