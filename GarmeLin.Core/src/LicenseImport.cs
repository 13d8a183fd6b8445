namespace GarmeLin.Core;

/// <summary>
/// Разбор того, что пользователь выбрал диалогом: один файл, пачка
/// или папка с флешки. Лицензия и продление проверяются до записи.
/// </summary>
public static class LicenseImport
{
    private const string LicenseFile = "GarmeLin.lic";

    public static ImportResult Import(IEnumerable<string> files, string appDir, MediumId here,
        string? rootKey = null)
    {
        // Paths that no longer exist are dropped without error.
        var all = files.Where(File.Exists).ToList();
        // The exact name GarmeLin.lic wins over any other .lic; the match ignores case.
        var licPath = all.FirstOrDefault(f => Path.GetFileName(f).Equals(LicenseFile, StringComparison.OrdinalIgnoreCase))
                      ?? all.FirstOrDefault(f => f.EndsWith(".lic", StringComparison.OrdinalIgnoreCase));
        var extPath = all.FirstOrDefault(f => Path.GetFileName(f).Equals(LicenseLocal.ExtensionFile, StringComparison.OrdinalIgnoreCase));
        // A renewal lying next to the chosen licence is picked up even if it was not selected.
        if (extPath is null && licPath is not null)
        {
            var sidecar = Path.Combine(Path.GetDirectoryName(licPath)!, LicenseLocal.ExtensionFile);
            if (File.Exists(sidecar)) extPath = sidecar;
        }
        if (licPath is null && extPath is null) return ImportResult.Nothing;

        LicenseInfo info;
        string? licText = null;
        if (licPath is not null)
        {
            licText = File.ReadAllText(licPath);
            // A bad licence aborts the whole import, so an accompanying renewal is not installed
            // either.
            if (Licensing.Check(licText, out info, rootKey) != LicenseState.Valid)
                return ImportResult.BadLicense;
            if (LicenseGate.WrongMedium(info, here)) return ImportResult.OtherMedium;
        }
        else
        {                                                  // продление без лицензии — сверяем с уже установленной
            // A renewal alone is bound to the installed licence; without a valid one the result is
            // Nothing, not BadRenewal.
            var lp = Path.Combine(appDir, LicenseFile);
            if (Licensing.Check(File.Exists(lp) ? File.ReadAllText(lp) : null, out info, rootKey) != LicenseState.Valid)
                return ImportResult.Nothing;
        }

        string? extText = null;
        if (extPath is not null)
        {
            extText = File.ReadAllText(extPath);
            if (Renewal.Parse(extText, info.Id, rootKey, info.Issuer) is null) return ImportResult.BadRenewal;
        }
        // Writing happens only after every check has passed; the renewal lands where
        // AdoptExtension looks for it.
        if (licText is not null) WriteAtomic(Path.Combine(appDir, LicenseFile), licText);
        if (extText is not null) WriteAtomic(Path.Combine(appDir, LicenseLocal.ExtensionFile), extText);
        return licText is not null ? ImportResult.Installed : ImportResult.RenewalOnly;
    }

    /// <summary>
    /// Запись через <see cref="SafeFile"/>: сбой посередине не оставит наполовину
    /// записанный файл лицензии или продления.
    /// </summary>
    private static void WriteAtomic(string path, string text) => SafeFile.WriteText(path, text);
}
