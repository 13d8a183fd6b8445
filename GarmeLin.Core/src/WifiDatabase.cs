using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarmeLin.Core;

/// <summary>Справочник карт Wi-Fi (data/wifi.json): карта CNVi или обычная PCIe.</summary>
public sealed class WifiDatabase
{
    private readonly List<WifiCard> _cards;
    /// <summary>
    /// Instances come only from Load, Empty and Broken.
    /// </summary>
    private WifiDatabase(List<WifiCard> cards, string source) { _cards = cards; SourceText = source; }

    /// <summary>Источник и дата проверки справочника — для сведений, взятых из него.</summary>
    public string SourceText { get; }

    /// <summary>True if the file exists but could not be read. Empty and Broken both hold no cards.</summary>
    public bool IsBroken { get; private init; }

    public static WifiDatabase Load(string path)
    {
        // A missing file or malformed JSON throws here; the caller then takes Broken. A JSON null
        // literal yields an empty catalogue. Cards without a code could never be found and are dropped.
        var f = JsonSerializer.Deserialize<FileModel>(File.ReadAllText(path)) ?? new FileModel();
        return new WifiDatabase(f.Cards.Where(x => x.Match.Length > 0).ToList(), f.Source + " (" + f.Checked + ")");
    }

    /// <summary>true — CNVi, false — обычная PCIe, null — карты нет в справочнике.</summary>
    public bool? IsCnvi(string cardName)
        // Catalogue order decides: the first code found in the name as a whole word wins, so
        // "AX201" is not found in "AX2010" and "AX1650i" does not match "AX1650x".
        => _cards.FirstOrDefault(x => Regex.IsMatch(cardName, @"(?<![\w-])" + Regex.Escape(x.Match) + @"(?![\w])", RegexOptions.IgnoreCase))?.Cnvi;

    public static WifiDatabase Empty { get; } = new(new(), "");
    public static WifiDatabase Broken { get; } = new(new(), "") { IsBroken = true };

    private sealed class FileModel
    {
        public string Source { get; set; } = "";
        public string Checked { get; set; } = "";
        public List<WifiCard> Cards { get; set; } = new();
    }

    private sealed class WifiCard
    {
        public string Match { get; set; } = "";
        public bool Cnvi { get; set; }
    }
}
