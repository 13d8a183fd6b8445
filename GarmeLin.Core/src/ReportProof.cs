namespace GarmeLin.Core;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using QRCoder;

/// <summary>
/// Проверка подлинности отчёта по его коду: адрес проверки, запись для сервера и QR-код.
/// </summary>
public static class ReportProof
{
    /// <summary>Проверка отчётов по коду включена (отправка ещё ограничена функциями режима).</summary>
    public static bool Enabled => true;

    /// <summary>Сервер проверки: тот же, что у программы; ANPD_SERVER — только локальный, для проб.</summary>
    static string Server => Environment.GetEnvironmentVariable("ANPD_SERVER") is { } env && Text.IsLocalServer(env)
        ? env.TrimEnd('/') : "https://diag-server.example";

    public static string Url(string code) => Server + "/r/" + Uri.EscapeDataString(code);

    /// <summary>
    /// Что уходит на сервер: код, этап, итог, мастерская и отпечаток страницы (SHA-256). Сама
    /// страница с данными клиента не отправляется — по отпечатку сервер узнаёт её неизменной.
    /// </summary>
    public static JsonNode Payload(string code, string html, VisitStage stage, string summary, string? workshopName) => new JsonObject
    {
        ["code"] = code,
        ["stage"] = stage.ToString(),
        ["summary"] = summary,
        ["workshop"] = workshopName,
        ["sha256"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(html))),
    };

    /// <summary>QR-код текста картинкой PNG в data-URI.</summary>
    public static string QrDataUri(string text)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        return "data:image/png;base64," + Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(8));
    }
}
