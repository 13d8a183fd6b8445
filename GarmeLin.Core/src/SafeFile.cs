/*
 * Writes a file whole: bytes go to a uniquely named temporary file beside the target, are flushed
 * to disk, then moved over the target with overwrite; the temporary file is deleted whatever
 * happens.
 */
namespace GarmeLin.Core;

using System.Text;

/// <summary>Запись файла целиком: сначала во временный файл рядом, затем замена.
/// Сбой посередине оставляет прежний файл целым.</summary>
public static class SafeFile
{
    public static void WriteText(string path, string text, Encoding? encoding = null)
    {
        var e = encoding ?? new UTF8Encoding(false);
        // The preamble comes before the text, so the default UTF-8 encoding adds no BOM.
        WriteBytes(path, [.. e.GetPreamble(), .. e.GetBytes(text)]);
    }

    public static void WriteBytes(string path, byte[] data)
    {
        var full = Path.GetFullPath(path);
        var tmp = full + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                fs.Write(data);
                fs.Flush(true);
            }
            File.Move(tmp, full, true);
        }
        finally
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }
}
