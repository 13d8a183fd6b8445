using System.Text.Json;

namespace GarmeLin.Core;

public sealed class ModelWifi
{
    public bool? Soldered { get; set; }
    public string? Slot { get; set; }
}

public sealed class ModelDatabase
{
    public IReadOnlyList<ModelSpec> Models { get; }
    /// <summary>
    /// Instances come only from Load, Empty and Broken, so Models is never null.
    /// </summary>
    private ModelDatabase(List<ModelSpec> m) => Models = m;

    /// <summary>True if the database file could not be read or parsed (the caller takes Broken when Load throws).
    /// Distinct from Empty, which holds no models either but is not damaged.</summary>
    public bool IsBroken { get; private init; }

    /// <summary>
    /// Rows are kept only with an https source, a 10-character Checked value (only the length is
    /// tested) and at least one match code, since a row with no codes could never be found.
    /// </summary>
    public static ModelDatabase Load(string path)
    {
        var json = File.ReadAllText(path);
        // A missing file or malformed JSON throws here, and Load itself never returns Broken. A
        // JSON null literal yields an empty catalogue.
        var m = JsonSerializer.Deserialize<FileModel>(json) ?? new FileModel();

        // Drop null M2 rows at load time so every consumer can trust the list.
        foreach (ModelSpec x in m.Models.Where(x => x.Storage != null))
        {
            x.Storage!.M2 = x.Storage.M2.Where(t => t != null).ToList();
        }

        // models.json principle: every entry must carry a HTTPS source and a
        // verification date. Anything else is an unverified internal note and must
        // never reach the build.
        return new ModelDatabase(m.Models
            .Where(x => x.Source.StartsWith("https://")
                     && x.Checked.Length == 10
                     && x.Match.Count > 0)
            .ToList());
    }

    public ModelSpec? Find(string? maker, string? model, string? family)
    {
        if (string.IsNullOrWhiteSpace(model)) return null;
        var mdl = model.Trim();
        // Lenovo rows match either a 4-char machine-type prefix of the model ID
        // (e.g. 21C1, 82WB) or, for longer codes, the manufacturer family name
        // (LOQ, Legion 5i, ThinkPad X1...). Other vendors match the model
        // exactly, also with spaces ignored.
        bool lenovo = maker?.Contains("lenovo", StringComparison.OrdinalIgnoreCase) ?? false;
        // Catalogue order decides: the first row with a matching code wins.
        foreach (var s in Models)
        {
            // A null maker on either side skips this filter.
            if (s.Maker != null && maker != null && !maker.Contains(s.Maker, StringComparison.OrdinalIgnoreCase))
                continue;
            foreach (var code in s.Match)
            {
                // For example model "21C1ABCD" matches code "21C1".
                if (lenovo && code.Length == 4 && mdl.StartsWith(code, StringComparison.OrdinalIgnoreCase))
                    return s;
                // Codes longer than four characters are compared with the family, never the model.
                // A null family skips them.
                if (lenovo && code.Length > 4 && family != null && family.Trim().Equals(code, StringComparison.OrdinalIgnoreCase))
                    return s;
                if (!lenovo)
                {
                    // The second test lets "AB 15" match "AB15" and the other way round.
                    if (mdl.Equals(code, StringComparison.OrdinalIgnoreCase)
                        || mdl.Replace(" ", "").Equals(code.Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
                        return s;
                }
            }
        }
        return null;
    }

    public static ModelDatabase Empty { get; } = new(new());
    /// <summary>
    /// Empty and Broken both hold no models. Only IsBroken tells them apart.
    /// </summary>
    public static ModelDatabase Broken { get; } = new(new()) { IsBroken = true };

    private sealed class FileModel { public List<ModelSpec> Models { get; set; } = new(); }
}
