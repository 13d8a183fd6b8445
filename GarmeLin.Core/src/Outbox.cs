using System.Globalization;
using System.Text.Json.Nodes;

namespace GarmeLin.Core;

/// <summary>
/// Исходящие: то, что ждёт отправки на сервер (проверки, заказы, ошибки), — по файлу JSON
/// на запись в папке outbox. После отправки файл удаляется (ServerClient.SendOutboxAsync).
/// </summary>
public sealed class Outbox
{
    private readonly string _dir;

    private Outbox(string dir) => _dir = dir;

    public static Outbox Default(string dataDir) => new(Path.Combine(dataDir, "outbox"));

    public void Enqueue(string kind, string version, string lang, JsonNode payload)
    {
        Directory.CreateDirectory(_dir);
        var now = DateTime.UtcNow;
        // The time leads the name, so the files sort oldest first.
        var name = now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + "_" + kind + "_"
            + Guid.NewGuid().ToString("N")[..8] + ".json";
        SafeFile.WriteText(Path.Combine(_dir, name), new JsonObject
        {
            ["kind"] = kind, ["version"] = version, ["lang"] = lang, ["at"] = now.ToString("o"), ["payload"] = payload,
        }.ToJsonString());
    }

    /// <summary>Ждущие отправки файлы, старые первыми.</summary>
    public IReadOnlyList<string> Files()
        => Directory.Exists(_dir) ? [.. Directory.GetFiles(_dir, "*.json").Order(StringComparer.Ordinal)] : [];

    /// <summary>Снимок для отправки: копия без серийных номеров, имён компьютера и пользователя и ключа Windows.</summary>
    public static JsonNode ForUpload(RawSnapshot s)
    {
        var copy = RawSnapshot.FromJson(s.ToJson());
        copy.MaskPrivate();
        return JsonNode.Parse(copy.ToJson())!;
    }

    /// <summary>Ошибка программы для отправки — без путей и имён, как в журнале ошибок.</summary>
    public static JsonNode ErrorPayload(Exception ex) => new JsonObject
    {
        ["type"] = ex.GetType().FullName,
        ["message"] = ErrorLog.Scrub(ex.Message),
        ["stack"] = ErrorLog.Scrub(ex.StackTrace ?? ""),
    };

    /// <summary>Текст файла лицензии — удостоверение отправителя; null, если файла нет или он не читается.</summary>
    public static string? LicenseJson(string licensePath)
    {
        try { return File.ReadAllText(licensePath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
