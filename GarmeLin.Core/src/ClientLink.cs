using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarmeLin.Core;

/// <summary>
/// Связь копии клиента с техником — своя на каждую копию.
///
/// Master — адрес облака техника.
/// Notify — включены ли уведомления.
/// </summary>
public sealed class ClientLink
{
    public string? Master { get; set; }
    public DateTime? LinkedUtc { get; set; }
    public bool Notify { get; set; }
    public const string FileName = "klient_tehnik.json";

    public static ClientLink Load(string dir)
    {
        try
        {
            var p = Path.Combine(dir, FileName);
            // A missing file, or a file holding JSON null, yields default settings.
            return !File.Exists(p) ? new() : JsonSerializer.Deserialize<ClientLink>(File.ReadAllText(p)) ?? new();
        }
        catch (JsonException)
        {
            return new();
        }
        catch (IOException)
        {
            return new();
        }
    }

    public void Save(string dir)
    {
        try
        {
            SafeFile.WriteText(Path.Combine(dir, FileName), JsonSerializer.Serialize(this));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // связь не главное: приложение без неё работает
        }
    }

    /// <summary>
    /// Короткая сводка для облака техника: модель, вид отчёта, плохие
    /// разделы, число предупреждений и обязательных советов.
    /// </summary>
    public static string Summary(Report r, string model) =>
        new JsonObject
        {
            ["model"] = model,
            ["kind"] = r.Kind.ToString(),
            ["bad"] = new JsonArray([.. r.Sections.Where(s => s.Grade == Grade.Bad).Select(s => (JsonNode)s.Title)]),
            ["warn"] = r.Sections.Count(s => s.Grade == Grade.Warning),
            ["required"] = r.Advice.Count(a => a.Level == AdviceLevel.Required)
        }.ToJsonString();

    /// <summary>
    /// Полный снимок с копии для облака техника, сжатый gzip.
    /// </summary>
    public static byte[] SnapshotGz(RawSnapshot s)
    {
        var raw = System.Text.Encoding.UTF8.GetBytes(Outbox.ForUpload(s).ToJsonString());
        using var ms = new MemoryStream();
        // The gzip stream is disposed before ToArray so its footer is flushed; reading inside the
        // block would give a truncated stream.
        using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.SmallestSize))
        {
            gz.Write(raw);
        }
        return ms.ToArray();
    }
}
