/*
 * Keeps per-user license state as one JSON object, looked up first in the program folder and then
 * under ApplicationData. Load returns the first file that exists and reads without error, or else
 * an empty object. Save writes to the first location that accepts the write. AdoptExtension takes
 * a renewal file dropped into the program folder and, when it is accepted, stores its text and
 * saves.
 */
using System.Text.Json;

namespace GarmeLin.Core;

/// <summary>
/// Локальная память пользователя: последнее продление, отзывы, пробные
/// и принятые условия. Хранится в папке программы или в AppData; читается
/// первый найденный файл.
/// </summary>
public sealed class LicenseLocal
{
    public const string FileName = "GarmeLin_licenziya.json";
    public const string ExtensionFile = "GarmeLin_prodlenie.json";   // обмен для носителя

    /// <summary>
    /// Принимает продление, положенное в папку программы: файл удаляется,
    /// а продление сохраняется, если оно свежее имеющегося.
    /// </summary>
    public bool AdoptExtension(string appDir, string licenseId,
        string? rootKey = null, string? issuer = null)
    {
        var src = Path.Combine(appDir, ExtensionFile);
        if (!File.Exists(src)) return false;
        string text;
        try { text = File.ReadAllText(src); } catch { return false; }
        var extension = Renewal.Parse(text, licenseId, rootKey, issuer);
        // The dropped file is deleted whether or not it parsed, and a failed delete is ignored.
        try { File.Delete(src); } catch { }
        // Продление, подписанное отозванным ключом цепочки, не принимаем.
        if (extension is null || LicenseGate.ByRevokedKey(extension.Delegation, extension.Issued, RevokedKeys)) return false;
        var have = Renewal.Parse(RenewalJson, licenseId, rootKey, issuer);
        // ValidUntil is compared as ordinal text, so a stored renewal with a later or equal date
        // wins and the incoming one is refused.
        if (have is not null && string.CompareOrdinal(have.ValidUntil, extension.ValidUntil) >= 0) return false;
        RenewalJson = text;
        Save(appDir);
        return true;
    }


    /// <summary>
    /// The order matters: Load and Save both try the program folder before ApplicationData.
    /// </summary>
    private static IEnumerable<string> Paths(string appDir)
    {
        yield return Path.Combine(appDir, FileName);
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GarmeLin", FileName);
    }

    public static LicenseLocal Load(string appDir)
    {
        foreach (var p in Paths(appDir))
        {
            try
            {
                // A read or parse exception moves on to the next path, but a null deserialization
                // result returns a fresh object without trying the next path.
                if (File.Exists(p)) return JsonSerializer.Deserialize<LicenseLocal>(File.ReadAllText(p)) ?? new LicenseLocal();
            }
            catch { }
        }
        return new LicenseLocal();
    }

    public void Save(string appDir)
    {
        foreach (var p in Paths(appDir))
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                // Returning after the first write that does not throw means the ApplicationData
                // copy is written only when the program-folder write fails.
                SafeFile.WriteText(p, JsonSerializer.Serialize(this));
                return;
            }
            catch { }     // свой путь закрыт — пробуем резервный
        }
    }

    public string? RenewalJson { get; set; }
    public bool    Revoked     { get; set; }
    /// <summary>
    /// LicenseGate.ByRevokedKey compares each revocation time ordinally with a renewal's Issued
    /// text, so both must use the same sortable format.
    /// </summary>
    public Dictionary<string, string> RevokedKeys { get; set; } = new();   // ключ → время отзыва
    public string? Reason      { get; set; }
    public Dictionary<string, DateTime> Trials { get; set; } = new();
    public Dictionary<string, string> AcceptedTerms { get; set; } = new();
    public string? EndedOn { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    public bool Moved { get; set; }
    public long Counter { get; set; }
    public string? MovedFile { get; set; }
    public string? NotSeatFile { get; set; }
    public string? SeatsRejected { get; set; }
    public string? DataMedium { get; set; }
}
