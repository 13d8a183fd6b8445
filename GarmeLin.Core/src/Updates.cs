using System.IO.Compression;
using System.Text;

namespace GarmeLin.Core;

/// <summary>
/// Обновление программы: сравнение версий и замена файлов скачанным архивом
/// (программа и справочники data\). Запущенная программа работает дальше,
/// новая версия — со следующего запуска.
/// </summary>
public static class Updates
{
    /// <summary>Скачанный архив в папке программы.</summary>
    public const string FileName = "obnovlenie.zip";

    /// <summary>Версия candidate (x.y.z) новее current; нечитаемая версия — не новее.</summary>
    public static bool IsNewer(string current, string candidate)
        => Version.TryParse(current, out var a) && Version.TryParse(candidate, out var b) && b > a;

    /// <summary>
    /// Подписываемые байты описания обновления: тег и поля через "\n". Хеш файла входит в
    /// подпись, так что подпись покрывает и сам файл.
    /// </summary>
    internal static byte[] Bytes(UpdateManifest m)
        => Encoding.UTF8.GetBytes(string.Join('\n', "GarmeLin-update-1", m.Version, m.File,
            m.Size.ToString(System.Globalization.CultureInfo.InvariantCulture), m.Sha256.ToLowerInvariant()));

    /// <summary>
    /// Раскладывает архив поверх папки программы. Заменяемый файл сначала переименовывается в
    /// *.old (так можно и с запущенной программой); при сбое всё возвращается как было.
    /// Файл .exe из корня архива встаёт на место exePath, как бы программа ни называлась.
    /// </summary>
    public static void Apply(string downloaded, string appDir, string? exePath)
    {
        var stage = Path.Combine(appDir, "obnovlenie");
        if (Directory.Exists(stage)) Directory.Delete(stage, true);
        // Extraction refuses entries that point outside the folder; a bad archive fails here,
        // before any file of the program is touched.
        ZipFile.ExtractToDirectory(downloaded, stage);
        var done = new List<(string Target, string? Old)>();
        try
        {
            foreach (var f in Directory.GetFiles(stage, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(stage, f);
                var target = exePath != null && Path.GetDirectoryName(rel) == "" && rel.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    ? exePath : Path.Combine(appDir, rel);
                string? old = null;
                if (File.Exists(target))
                {
                    old = target + ".old";
                    // A leftover from an earlier update belongs to a program that no longer runs.
                    File.Delete(old);
                    File.Move(target, old);
                }
                done.Add((target, old));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(f, target);
            }
        }
        catch
        {
            // Newest first, so each file gets back exactly what it had.
            for (int i = done.Count - 1; i >= 0; i--)
            {
                var (target, old) = done[i];
                if (File.Exists(target)) File.Delete(target);
                if (old != null) File.Move(old, target);
            }
            throw;
        }
        finally
        {
            try { Directory.Delete(stage, true); File.Delete(downloaded); } catch (IOException) { }
        }
        // The running program's old file cannot go on Windows; the next update deletes it.
        foreach (var (_, old) in done)
            if (old != null) try { File.Delete(old); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
