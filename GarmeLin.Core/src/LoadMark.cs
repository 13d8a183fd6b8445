/*
 * Keeps a two-line marker file in a folder that records when a load run started and when it was
 * last refreshed. Touch rewrites both UTC times each call, Read parses them back, and Clear
 * deletes the file. All three swallow every exception, so a failed write or delete is silent.
 */
namespace GarmeLin.Core;

using System.Globalization;

/// <summary>Метка нагрузочного прогона в папке. Формат: UTC-время старта и последнего
/// обновления, по строке на каждое.</summary>
public static class LoadMark
{
    public const string FileName = "nagruzka_idet.txt";

    /// <summary>Интервал обновления метки, секунды.</summary>
    public const int TouchSec = 10;

    public static void Touch(string dir, DateTime startedUtc, DateTime nowUtc)
    {
        try
        {
            // Both times use the round-trip "o" format, so Read can parse them back exactly as
            // UTC.
            SafeFile.WriteText(Path.Combine(dir, FileName),
                               startedUtc.ToString("o", CultureInfo.InvariantCulture)
                               + "\n" + nowUtc.ToString("o", CultureInfo.InvariantCulture),
                               null);
        }
        catch { }
    }

    public static void Clear(string dir)
    {
        try { File.Delete(Path.Combine(dir, FileName)); } catch { }
    }

    /// <summary>Метка → UTC-времена старта и последнего обновления; нет метки или любая ошибка — null.</summary>
    public static (DateTime Started, DateTime Touched)? Read(string dir)
    {
        try
        {
            var path = Path.Combine(dir, FileName);
            if (!File.Exists(path)) return null;
            var lines = File.ReadAllLines(path);
            // A file with fewer than two lines counts as no mark; any lines after the second are
            // ignored.
            if (lines.Length < 2) return null;
            // A time with an offset is converted to UTC; a time with no zone is taken as UTC
            // already.
            var startOk = DateTime.TryParse(lines[0], CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var start);
            var touchOk = DateTime.TryParse(lines[1], CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var touch);
            return startOk && touchOk ? (start, touch) : null;
        }
        catch { return null; }
    }
}
