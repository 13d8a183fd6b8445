/*
 * Holds a license's fields as plain strings for System.Text.Json, plus two computed views:
 * CanIssue, derived from Kind, and Media, which is parsed from Medium and skipped in JSON.
 */
using System.Text.Json.Serialization;

namespace GarmeLin.Core;

/// <summary>Содержимое лицензии.</summary>
public sealed class LicenseInfo
{
    public const int MaxSeats = 2;

    /// <summary>Право выдавать лицензии: только исключительная и разработческая.</summary>
    public bool CanIssue => Kind is "exclusive" or "dev";

    /// <summary>Носители, к которым привязана лицензия (список через запятую).</summary>
    [JsonIgnore]
    public IReadOnlyList<string> Media =>
        Medium.Length != 0
            ? Medium.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : Array.Empty<string>();

    public string Licensee { get; set; } = "";
    public string Country { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Issued { get; set; } = "";
    public string Id { get; set; } = "";
    /// <summary>
    /// Entries are trimmed and empty ones dropped, so "A, ,B" gives Media of A and B.
    /// LicenseGate.WrongMedium skips the medium check when this is empty.
    /// </summary>
    public string Medium { get; set; } = "";
    public string Expires { get; set; } = "";
    public string Issuer { get; set; } = "";
}
