using System.Text.Json;

namespace GallaBex.EVoting.Ledger;

/// <summary>Чтение полезной нагрузки записи журнала тем же сериализатором, которым она записана.</summary>
public static class LedgerRecords
{
    /// <summary>Null — запись не читается; о таких записях аудит сообщает сам.</summary>
    public static T? Parse<T>(string payloadJson) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(payloadJson, ChainFile.Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
