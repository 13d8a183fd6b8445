namespace GarmeLin.Core;

using System.Diagnostics;

/// <summary>
/// Single-file apps unpack themselves into a temp folder and never delete it, so the
/// user's own account keeps a numbered folder with the program in it. No rights needed: it is
/// all under that user's own temp directory.
/// </summary>
public static class TempCleanup
{
    /// <summary>Where extractions go (per user).</summary>
    public static string BaseDir => Path.Combine(Path.GetTempPath(), ".net", "GarmeLin");

    /// <summary>Null when this copy does not run from an extraction.</summary>
    public static string? CurrentExtraction()
    {
        // The separator is added so that a sibling folder whose name merely starts with "GarmeLin"
        // does not match.
        string baseDir = BaseDir + Path.DirectorySeparatorChar;
        // Reading the module list can throw. Any failure gives null.
        try
        {
            foreach (ProcessModule m in Process.GetCurrentProcess().Modules)
                if (m.FileName.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                    return Path.Combine(BaseDir, m.FileName[baseDir.Length..].Split(Path.DirectorySeparatorChar)[0]);
        }
        catch { }
        return null;
    }

    /// <summary>Deletes the extractions left behind and returns how many went. Locked ones refuse to go and are skipped silently.</summary>
    public static int OldExtractions(string baseDir, string? currentDir)
    {
        // Without a known current folder nothing is deleted, so the running copy's files are never
        // removed.
        if (currentDir is null || !Directory.Exists(baseDir)) return 0;
        int removed = 0;
        foreach (string dir in Directory.GetDirectories(baseDir))
        {
            // Full paths compared without a trailing separator and ignoring case, because Windows
            // paths ignore case.
            if (string.Equals(Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar),
                              Path.GetFullPath(currentDir).TrimEnd(Path.DirectorySeparatorChar),
                              StringComparison.OrdinalIgnoreCase)) continue;
            // A folder still in use throws and is skipped. Only folders actually deleted are
            // counted.
            try { Directory.Delete(dir, true); removed++; } catch { }
        }
        return removed;
    }
}
