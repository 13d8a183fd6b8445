/*
 * Copies a client installation into another folder and reads back the invite code stored there.
 * Copy places the exe and every file under data and licenses at the same relative paths in the
 * target, overwriting existing files. When a code is given, it also writes it to InviteFile.
 * ReadInvite later normalises that file and checks the code's format.
 */
using System.Text.RegularExpressions;

namespace GarmeLin.Core;

/// <summary>
/// Копия клиента в другую папку: exe, папки data и licenses и, если
/// задан, код приглашения.
/// </summary>
public static class ClientInstall
{
    private static readonly string[] Folders = ["data", "licenses"];
    public const string InviteFile = "priglashenie.txt";

    public static int Copy(string fromDir, string exePath, string toDir, string? inviteCode)
    {
        Directory.CreateDirectory(toDir);
        // Full paths are compared with trailing backslashes trimmed, so C:\A\ and C:\A count as
        // the same folder.
        if (Path.GetFullPath(toDir).TrimEnd('\\') == Path.GetFullPath(fromDir).TrimEnd('\\'))
        {
            throw new ArgumentException("same folder");
        }
        int files = 0;
        File.Copy(exePath, Path.Combine(toDir, Path.GetFileName(exePath)), true);
        files++;
        foreach (var folder in Folders)
        {
            var src = Path.Combine(fromDir, folder);
            if (!Directory.Exists(src))
            {
                continue;
            }
            foreach (var f in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(fromDir, f);
                var dest = Path.Combine(toDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(f, dest, true);
                files++;
            }
        }
        if (inviteCode is not null)
        {
            SafeFile.WriteText(Path.Combine(toDir, InviteFile), inviteCode);
        }
        // The count covers the exe and the copied folder files, not the invite file.
        return files;
    }

    /// <summary>
    /// Читает код приглашения из текстового файла: оставляет только
    /// латинские буквы и цифры; код — десять знаков без 0, 1, I и O,
    /// иначе null.
    /// </summary>
    public static string? ReadInvite(string dir, string file = InviteFile)
    {
        try
        {
            var path = Path.Combine(dir, file);
            if (!File.Exists(path))
            {
                return null;
            }
            // Upper-cases the text and drops everything but ASCII letters and digits, so
            // "k7pm-2xqr 9w" becomes K7PM2XQR9W, which passes.
            var raw = new string(File.ReadAllText(path).ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
            return Regex.IsMatch(raw, @"^[2-9A-HJ-NP-Z]{10}$") ? raw : null;
        }
        catch (IOException)
        {
            return null;
        }
    }
}
