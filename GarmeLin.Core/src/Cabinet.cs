using System.Text;
using System.Text.Json.Serialization;

namespace GarmeLin.Core;

/// <summary>
/// A signed, instance-scoped fact the cabinet returns with the next issuer packet.
///
/// Events are append-only and separately signed (kind "event"). The signed
/// body covers every field except Signature, Synced and Rejected.
///
/// Bytes() must stay byte-identical to the cabinet's canonical body for kind
/// "event": any change here forks the signed format.
/// </summary>
public sealed class CabinetEvent
{
    public string Id { get; set; } = "";
    public string KeyId { get; set; } = "";
    public string At { get; set; } = "";
    public string Type { get; set; } = "";       // claimed | synced | trial_stopped
    public string LicenseId { get; set; } = "";  // licence instance it fed; "" for a trial
    public string Medium { get; set; } = "";     // which license storage it was read from
    public SortedDictionary<string, string> Data { get; set; } = new(StringComparer.Ordinal);
    public string Signature { get; set; } = "";

    /// <summary>Sequence number of the event. 0 until assigned.</summary>
    public long Seq { get; set; }

    /// <summary>Set once the cabinet has recorded it. Only unsynced events are
    /// worth carrying to a future roundtrip.</summary>
    public bool Synced { get; set; }

    /// <summary>Why a packet's event was not accepted, verbatim from the
    /// cabinet. The caller surfaces this instead of retrying in silence. Null or
    /// empty when applied.</summary>
    public string? Rejected { get; set; }

    internal byte[] Bytes()
    {
        // The prefix names the format. Fields follow one per line in this fixed order, so
        // reordering them breaks every existing signature.
        var sb = new StringBuilder("GarmeLin-event-1");
        // Invariant culture keeps Seq's digits identical on every machine. Seq is signed, so
        // assigning it after signing makes Verify fail.
        foreach (var f in new[] { Id, KeyId, Seq.ToString(System.Globalization.CultureInfo.InvariantCulture), At, Type, LicenseId, Medium })
            sb.Append('\n').Append(f);
        // Ordinal key order fixes the iteration order. Newlines in values become spaces, so a
        // value cannot add a line of its own.
        foreach (var (k, v) in Data) sb.Append('\n').Append(k).Append('=').Append(v.Replace("\n", " "));
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Synced and Rejected are outside Bytes, so they may change without affecting this check.
    /// </summary>
    public bool Verify(string publicKeyB64) => Licensing.VerifySig(Bytes(), Signature, publicKeyB64);
}

/// <summary>A licence issued by the cabinet, with its renewal and validity.</summary>
public sealed record CabinetIssued(string LicenseJson, string RenewalJson, string LicenseId, string ValidUntil);
