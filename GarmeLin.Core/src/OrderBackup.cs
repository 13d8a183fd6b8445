/*
 * Backs up and restores the order store's files as zip archives. ActiveFiles and Allowed define
 * the backup set: JSON and lock files at the store root plus everything under korzina and foto,
 * excluding .tmp files. Auto makes one dated zip per day through Export and prunes older ones.
 * Restore validates every entry, saves the current files, then writes the archive over them.
 */
using System.Globalization;
using System.IO.Compression;

namespace GarmeLin.Core;

/// Копии заказов и восстановление.
public static class OrderBackup
{
    public const string Folder = "kopii";
    /// <summary>
    /// Number of daily zakazy_ archives kept after pruning.
    /// </summary>
    public const int Keep = 3;

    public static string? Auto(OrderStore st, DateTime todayLocal)
    {
        // Does nothing unless some allowed .json file exists.
        if (!ActiveFiles(st).Any(f => f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
            return null;   // нечего дублировать
        var dir = Path.Combine(st.Root, Folder);
        var file = Path.Combine(dir, "zakazy_" + todayLocal.ToString("yyyy-MM-dd",
                                                                     CultureInfo.InvariantCulture) + ".zip");
        if (File.Exists(file)) return null;        // сегодня уже есть
        Export(st, file);
        // yyyy-MM-dd names sort by date under ordinal order, so skipping the first Keep names
        // deletes only older copies. pered_vosstanovleniem archives do not match the pattern and
        // are never pruned.
        foreach (var old in Directory.GetFiles(dir, "zakazy_*.zip")
                     .OrderByDescending(Path.GetFileName, StringComparer.Ordinal).Skip(Keep))
            try { File.Delete(old); } catch { /* файл занят */ }
        return file;
    }

    /// Возвращает число сохранённых файлов.
    public static int Export(OrderStore st, string zipPath)
    {
        var files = ActiveFiles(st).ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipPath))!);
        // The zip is built under .tmp and moved over the target, so a failed export never replaces
        // an existing archive.
        var tmp = zipPath + ".tmp";
        using (var z = ZipFile.Open(tmp, ZipArchiveMode.Create))
            foreach (var f in files)
                z.CreateEntryFromFile(f, Path.GetRelativePath(st.Root, f).Replace('\\', '/'));
        File.Move(tmp, zipPath, true);
        return files.Count;
    }

    /// Возвращает число восстановленных файлов.
    public static int Restore(OrderStore st, string zipPath, DateTime todayLocal)
    {
        using var z = ZipFile.OpenRead(zipPath);
        var root = Path.GetFullPath(st.Root) + Path.DirectorySeparatorChar;
        // Entries with an empty Name are directories and are skipped. An archive with no files is
        // rejected.
        var entries = z.Entries.Where(e => e.Name.Length > 0).ToList();
        if (entries.Count == 0) throw new InvalidDataException("empty");
        foreach (var e in entries)               // проверки до любой записи на диск
        {
            // Each entry must resolve inside the root and pass Allowed, or the whole restore
            // throws before any file is written.
            if (!Path.GetFullPath(Path.Combine(st.Root, e.FullName))
                     .StartsWith(root, StringComparison.OrdinalIgnoreCase)
                || !Allowed(e.FullName))
                throw new InvalidDataException(e.FullName);
        }
        // The current files are zipped first so the restore can be undone. Files absent from the
        // archive are left in place.
        if (ActiveFiles(st).Any())
            Export(st, Path.Combine(st.Root, Folder,
                "pered_vosstanovleniem_" + todayLocal.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture) + ".zip"));
        foreach (var e in entries)
        {
            var dest = Path.Combine(st.Root, e.FullName.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            using (var mem = new MemoryStream())
            {
                using (var s = e.Open()) s.CopyTo(mem);
                SafeFile.WriteBytes(dest, mem.ToArray());
            }
        }
        return entries.Count;
    }

    /// Только файлы заказов: *.json и замок в корне, корзина и фото.
    static bool Allowed(string rel)
    {
        // Examples: "b.json" and ".zamok" are allowed, "x/a.json" is rejected, "foto/p.jpg" is
        // allowed, "foto/p.tmp" is rejected.
        var r = rel.Replace('\\', '/');
        var top = r.Split('/')[0];
        return !r.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
            && (top is "korzina" or "foto"
                || (!r.Contains('/')
                    && (r.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                        || r is ".zamok" or ".zamok.bak")));
    }

    /// <summary>
    /// A missing root yields no files, not an exception.
    /// </summary>
    static IEnumerable<string> ActiveFiles(OrderStore st)
        => !Directory.Exists(st.Root) ? Array.Empty<string>()
           : Directory.EnumerateFiles(st.Root, "*", SearchOption.AllDirectories)
               .Where(f => Allowed(Path.GetRelativePath(st.Root, f)));
}
