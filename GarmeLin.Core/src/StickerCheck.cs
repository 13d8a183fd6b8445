namespace GarmeLin.Core;

/// <summary>One thing read off the sticker: what it is, the value, and how it compares.</summary>
public sealed record StickerFinding(string Label, string Value, StickerMatch Match);

/// <summary>
/// Pulls serial numbers and part numbers off text recognised from the laptop's sticker.
/// </summary>
/// <remarks>
/// The recognition already gives lines in reading order, so this says nothing
/// about where on the sticker a value sits: it looks for the label that stands in front of it.
/// Characters get confused, so a serial is compared loosely (O/0, I/1/L, S/5…)
/// and counts as the same when it is within one character of the board's. One character read
/// wrongly still means the same unit; anything more different is reported as a different one.
/// </remarks>
public static class StickerText
{
    /// <summary>
    /// A serial needs at least six characters after the label, so short words standing after "SN"
    /// are not taken for a serial.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex SerialLabel = new(@"\b(S\s*/\s*N|SN|SER(IAL)?(\s*NO\.?|\s*NUMBER)?|SERVICE\s*TAG|S/N\s*NO\.?)\b\s*[:#.]?\s*(?<v>[A-Z0-9][A-Z0-9\-]{5,})", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    static readonly System.Text.RegularExpressions.Regex PartLabel = new(@"\b(P\s*[/I1l]\s*N|PN|PART\s*(NO\.?|NUMBER)?|MODEL\s*(NO\.?|NAME)?|MTM|PRODUCT\s*(NO\.?)?)\b\s*[:#.]?\s*(?<v>[A-Z0-9][A-Z0-9\-./]{3,})", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Upper case, letters and digits only, with letters that read like digits mapped to them.</summary>
    public static string Loose(string s)
    {
        return new string(s.ToUpperInvariant().Where(char.IsLetterOrDigit)
                           .Select(c => c switch { 'O' or 'Q' or 'D' => '0', 'I' or 'L' or 'J' => '1', 'S' => '5', 'B' => '8', 'G' => '6', 'Z' => '2', _ => c }).ToArray());
    }

    /// <summary>Reads every label and decides what to make of it.</summary>
    /// <param name="lines">The recognised text, in reading order.</param>
    /// <param name="boardSerial">The serial the board reports, if known.</param>
    /// <param name="model">The model the board reports, if known.</param>
    public static List<StickerFinding> Analyze(IReadOnlyList<string> lines, string? boardSerial, string? model)
    {
        var found = new List<StickerFinding>();
        var all = string.Join("\n", lines);
        var flat = Loose(all.Replace("\n", " "));

        // A board serial shorter than six characters after Loose counts as unknown, because so
        // short a value could turn up in the sticker text by chance.
        var wanted = boardSerial is not null && Loose(boardSerial).Length >= 6 ? Loose(boardSerial) : null;
        // Loose drops spaces and line breaks, so a serial split across lines or broken by spaces
        // is still found. When it is found, labelled serials are not looked at.
        if (wanted is not null && flat.Contains(wanted))
        {
            found.Add(new(L.T("Серийный номер"), boardSerial!, StickerMatch.Same));
        }
        else
        {
            foreach (System.Text.RegularExpressions.Match m in SerialLabel.Matches(all))
            {
                string v = m.Groups["v"].Value;
                // Distance allows one inserted, dropped or changed character after the loose
                // mapping. For example, board "5CD1234XYZ" and sticker "5CD1234XY" differ by one
                // and count as Same.
                var match = wanted is null ? StickerMatch.Unknown : (Distance(Loose(v), wanted) <= 1 ? StickerMatch.Same : StickerMatch.Different);
                found.Add(new(L.T("Серийный номер"), v, match));
            }
        }

        if (model is not null)
        {
            // Takes the longest word that has a digit in it. "ThinkPad T480s" gives "T480s".
            var token = model.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w.Any(char.IsDigit)).OrderByDescending(w => w.Length).FirstOrDefault();
            // Tokens shorter than four loose characters are ignored, so they cannot match by
            // accident.
            if (token is not null && Loose(token).Length >= 4 && flat.Contains(Loose(token)))
                found.Add(new(L.T("Модель"), token, StickerMatch.Same));
        }

        foreach (System.Text.RegularExpressions.Match m in PartLabel.Matches(all))
        {
            // Group 1 is the label as written on the sticker. PartName picks the display label
            // from it.
            string label = m.Groups[1].Value, v = m.Groups["v"].Value;
            found.Add(new(PartName(label), v, StickerMatch.Unknown));
        }

        // The first finding wins for each label and loose value, so the same value read twice
        // collapses into one.
        return found.DistinctBy(f => (f.Label, Loose(f.Value))).ToList();
    }

    static string PartName(string label)
    {
        string u = label.ToUpperInvariant();
        // Labels that start with none of these, such as "P/N", "PN" or "PART", fall through to
        // part number.
        if (u.StartsWith("MODEL")) return L.T("Модель с наклейки");
        if (u.StartsWith("MTM")) return L.T("Тип и модель (MTM)");
        if (u.StartsWith("PRODUCT")) return L.T("Код продукта");
        return L.T("Номер детали (P/N)");
    }

    /// <summary>
    /// Edit distance in which an insertion, a deletion or a substitution each costs one. Time and
    /// memory grow as the product of the two lengths.
    /// </summary>
    static int Distance(string a, string b)
    {
        var d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        return d[a.Length, b.Length];
    }
}
