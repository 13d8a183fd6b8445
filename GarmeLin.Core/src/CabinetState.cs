using System.Text.Json.Serialization;

namespace GarmeLin.Core;

/// <summary>
/// One licence installation as the cabinet's mirror sees it: the full record,
/// returned by GET /state. Carries lease + seat state beside the entitlement.
/// </summary>
public sealed class CabinetLicense
{
    public string Id { get; set; } = "";
    public string Licensee { get; set; } = "";
    public string Country { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Issuer { get; set; } = "";
    public string? Expires { get; set; }
    public string? Contact { get; set; }
    public string Medium { get; set; } = "";
    /// <summary>
    /// Stays "active" when the JSON carries no status.
    /// </summary>
    public string Status { get; set; } = "active";
    public string? LastSeen { get; set; }
}

/// <summary>
/// The cabinet's answer to a receipt: its best current knowledge of this
/// instance's standing. A fact, not an override — only a licence the instance
/// holds itself can unlock.
/// </summary>
public sealed class CabinetState
{
    /// <summary>Minimum required version the cabinet advertises. Drives the
    /// client's outdated-signal; the client chooses the moment to act on it.</summary>
    public string MinVersion { get; set; } = "0.0.0";
    /// <summary>
    /// Stays null when the reply carries no sync time.
    /// </summary>
    public string? SyncedUtc { get; set; }
    /// <summary>
    /// Collections start empty, so a reply without these members leaves them empty rather than
    /// null.
    /// </summary>
    public List<CabinetTrial> Trials { get; set; } = new();

    /// <summary>Licence installations the cabinet knows — what GET /state
    /// returns.</summary>
    public List<CabinetLicense> Licenses { get; set; } = new();

    /// <summary>medium -> license id: the licences this cabinet has seen on that carrier.</summary>
    public Dictionary<string, string> Confirmed { get; set; } = new();
    public List<string> Violations { get; set; } = new();
}

/// <summary>A trial the cabinet still recognises for this instance.</summary>
public sealed class CabinetTrial
{
    public string Medium { get; set; } = "";
    public string Started { get; set; } = "";
    /// <summary>
    /// Stays 0 when the reply omits it.
    /// </summary>
    public int DaysLeft { get; set; }
    public bool Licensed { get; set; }
    public string LastSeen { get; set; } = "";
    public string Version { get; set; } = "";
}
