using System.IO;
using System.Text.Json;
using GarmeLin.Core;

namespace GarmeLin.App;

/// <summary>
/// Настройки программы: тема, язык, отправка, реквизиты мастерской. Файл лежит рядом с программой
/// и переезжает вместе с флешкой; если там писать нельзя — в папке пользователя.
/// </summary>
internal sealed class AppSettings
{
    public const string FileName = "GarmeLin_nastrojki.json";

    public ThemeChoice Theme { get; set; }
    public string? Language { get; set; }
    /// <summary>Null until the user has been asked.</summary>
    public bool? SendData { get; set; }
    public bool TrialMachineConsent { get; set; }
    public bool Age16 { get; set; }
    public string DeviceId { get; set; } = "";
    public int ClaimMonths { get; set; } = 24;
    public string? WorkshopName { get; set; }
    public string? WorkshopAddress { get; set; }
    public string? WorkshopContact { get; set; }
    public string? WorkshopLogo { get; set; }
    public string? Currency { get; set; }
    /// <summary>The medium this file was last used on.</summary>
    public string? Medium { get; set; }

    /// <summary>
    /// Load and Save walk these in the same order: the program folder first, then AppData.
    /// </summary>
    private static IEnumerable<string> Paths()
    {
        yield return Path.Combine(Online.AppDir, FileName);
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GarmeLin", FileName);
    }

    /// <summary>The first readable file wins; without one the defaults apply. A missing DeviceId is made and saved.</summary>
    public static AppSettings Load()
    {
        AppSettings? s = null;
        foreach (var p in Paths())
        {
            try
            {
                if (File.Exists(p)) { s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(p)); break; }
            }
            catch { }
        }
        s ??= new AppSettings();
        if (s.DeviceId.Length == 0) { s.DeviceId = Guid.NewGuid().ToString("N"); s.Save(); }
        return s;
    }

    /// <summary>Never throws: on a write-protected medium nothing is saved.</summary>
    public void Save()
    {
        foreach (var p in Paths())
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                SafeFile.WriteText(p, JsonSerializer.Serialize(this));
                return;
            }
            catch { }     // свой путь закрыт — пробуем резервный
        }
    }

    /// <summary>
    /// Binds the file to the medium it runs from. A file that arrives from another medium is a
    /// copy: it gets its own DeviceId, and where this run holds no licence of its own (foreign)
    /// the workshop details and the consents, which belong to whoever gave them, are dropped.
    /// </summary>
    public void AdoptMedium(string? mediumId, bool foreign)
    {
        if (mediumId is null || mediumId == Medium) return;
        if (Medium is not null)
        {
            DeviceId = Guid.NewGuid().ToString("N");
            if (foreign)
            {
                WorkshopName = WorkshopAddress = WorkshopContact = WorkshopLogo = Currency = null;
                SendData = null;
                TrialMachineConsent = false;
                Age16 = false;
            }
        }
        Medium = mediumId;
        Save();
    }
}
