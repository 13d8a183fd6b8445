/*
 * Appends exception reports to a log file after stripping file paths and the current user and
 * machine names. Once the file grows past a million bytes, it is halved. Any failure while logging
 * is swallowed.
 */
using System.Text.RegularExpressions;

namespace GarmeLin.Core;

public static class ErrorLog
{
    public const string FileName = "GarmeLin_oshibki.log";
    public const long MaxBytes = 1000000L;

    private static readonly Regex Paths = new(@"([A-Za-z]:\\|\\\\)[^\s'""<>|]*");

    public static string Scrub(string text)
    {
        // Paths are replaced first, so a user name inside a path disappears with the path. Names
        // shorter than three characters are not replaced.
        var s = Paths.Replace(text ?? "", "<путь>");
        foreach (var n in new[] { Environment.UserName, Environment.MachineName })
            if (n.Length >= 3) s = s.Replace(n, "<имя>", StringComparison.OrdinalIgnoreCase);
        return s;
    }

    public static void Append(string path, Exception ex, string version, DateTime nowLocal)
    {
        try
        {
            var entry = nowLocal.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                + " | " + version + " | " + ex.GetType().FullName + ": " + Scrub(ex.Message) + Environment.NewLine
                + Scrub(ex.StackTrace ?? "") + Environment.NewLine + Environment.NewLine;
            File.AppendAllText(path, entry);
            if (new FileInfo(path).Length > MaxBytes)
            {
                var all = File.ReadAllText(path);
                // Keeps the later half of the text by character count, so the cut can fall inside
                // an entry.
                SafeFile.WriteText(path, all[(all.Length / 2)..], null);
            }
        }
        catch { /* сам лог никак не ломает программу */ }
    }
}
