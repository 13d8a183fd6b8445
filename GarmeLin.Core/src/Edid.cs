/*
 * Decodes the 128-byte base block of a monitor's EDID into maker, product, date, physical size,
 * colour depth, detailed timings and text descriptors. Derived properties then give a panel code,
 * the diagonal, the native resolution taken from the first timing, and the highest refresh rate at
 * a given size.
 */
namespace GarmeLin.Core;

/// <summary>Разобранный базовый блок EDID (128 байт).</summary>
public sealed class Edid
{
    public string? MakerId { get; private init; }
    public int ProductCode { get; private init; }
    public int? Year { get; private init; }
    public int? Week { get; private init; }
    public int WidthCm { get; private init; }
    public int HeightCm { get; private init; }
    public int? BitsPerColor { get; private init; }
    public string? Name { get; private set; }
    public List<string> Texts { get; } = [];
    public List<(int W, int H, double Hz)> Timings { get; } = [];

    /// <summary>
    /// Prefers the last free-text descriptor of six or more characters that has a digit, a letter
    /// and no space. Otherwise it uses the name under the same rule, minus the letter test.
    /// </summary>
    public string? PanelCode => Texts.LastOrDefault(t => t.Length >= 6 && t.Any(char.IsDigit) && t.Any(char.IsLetter) && !t.Contains(' '))
        ?? (Name is { Length: >= 6 } n && n.Any(char.IsDigit) && !n.Contains(' ') ? n : null);
    /// <summary>
    /// Example: 34 by 19 cm gives sqrt(1517) ≈ 38.95 cm, about 15.3 inches. A zero side gives null.
    /// </summary>
    public double? DiagonalInches => WidthCm > 0 && HeightCm > 0 ? Math.Sqrt(WidthCm * WidthCm + HeightCm * HeightCm) / 2.54 : null;
    public (int W, int H)? Native => Timings.Count > 0 ? (Timings[0].W, Timings[0].H) : null;
    /// <summary>
    /// Returns null when no timing has exactly this size.
    /// </summary>
    public double? MaxHz(int w, int h) => Timings.Where(t => t.W == w && t.H == h).Max(t => (double?)t.Hz);

    /// <returns>разбор без ошибок или null, если структура неверна</returns>
    public static Edid? Parse(byte[] e)
    {
        if (e.Length < 128) return null;
        if (!e.AsSpan(0, 8).SequenceEqual(new byte[] { 0, 255, 255, 255, 255, 255, 255, 0 })) return null;
        var id = (e[8] << 8) | e[9];
        // Three 5-bit fields, each added to 64. Values 1, 2 and 3 pack to 0x0443 and decode to
        // "ABC". A zero field yields '@', which makes MakerId null.
        var maker = "" + (char)(64 + ((id >> 10) & 31)) + (char)(64 + ((id >> 5) & 31)) + (char)(64 + (id & 31));
        var year = e[17] + 1990;
        var digital = (e[20] & 0x80) != 0;
        var depth = (e[20] >> 4) & 7;
        var edid = new Edid
        {
            MakerId = maker.All(char.IsLetter) ? maker : null,
            ProductCode = e[10] | (e[11] << 8),
            Year = e[17] is > 0 and < 255 ? year : null,
            Week = e[16] is >= 1 and <= 54 ? e[16] : null,
            WidthCm = e[21], HeightCm = e[22],
            BitsPerColor = digital && e[19] >= 4 && depth is >= 1 and <= 6 ? 4 + depth * 2 : null,
        };

        // Four 18-byte descriptors start at 54, 72, 90 and 108. A non-zero pixel clock marks a
        // detailed timing, and zero marks a text or other descriptor.
        for (var off = 54; off <= 108; off += 18)
        {
            int pc = e[off] | (e[off + 1] << 8);
            if (pc != 0)
            {
                var hA = e[off + 2] | ((e[off + 4] & 0xF0) << 4);
                var hB = e[off + 3] | ((e[off + 4] & 0x0F) << 8);
                var vA = e[off + 5] | ((e[off + 7] & 0xF0) << 4);
                var vB = e[off + 6] | ((e[off + 7] & 0x0F) << 8);
                if (hA > 0 && vA > 0 && hA + hB > 0 && vA + vB > 0)
                    edid.Timings.Add((hA, vA, pc * 10000.0 / ((double)(hA + hB) * (vA + vB))));
                continue;
            }
            var tag = e[off + 3];
            if (tag is 0xFC or 0xFE)
            {
                var raw = System.Text.Encoding.ASCII.GetString(e, off + 5, 13);
                // Text stops at the first newline and must be printable ASCII. A later name
                // descriptor overwrites an earlier one.
                if (raw.Split('\n')[0].Trim() is { Length: > 0 } s && s.All(c => c is >= (char)32 and < (char)127))
                    if (tag == 0xFC) edid.Name = s; else edid.Texts.Add(s);
            }
        }
        return edid;
    }
}
