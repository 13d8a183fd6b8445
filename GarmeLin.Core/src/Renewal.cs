using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarmeLin.Core;

/// <summary>
/// Signed licence renewal: id, valid until, minimum version, issue time and signature.
/// Holds no private keys; the delegation chain goes through <see cref="Licensing"/>.
/// </summary>
public sealed class Renewal
{
    /// <summary>Licence "*" = all licences. Emergency: max 14 days; a specific license_id: max 30 days; signature on the delegation chain.</summary>
    public const string AllLicenses = "*";
    public const int EmergencyDays = 14;
    public const int CabinetDays = 30;

    public string LicenseId { get; set; } = "";
    public string ValidUntil { get; set; } = ""; // yyyy-MM-dd
    public string MinVersion { get; set; } = "0.0.0";
    public string Issued { get; set; } = ""; // yyyy-MM-ddTHH:mm:ssZ

    /// <summary>The delegation chain. Holds no private keys.</summary>
    public Delegation? Delegation { get; set; }

    public string Signature { get; set; } = "";

    /// <summary>
    /// The signed bytes are the fixed tag plus four fields, newline-joined. Changing the tag or the
    /// order breaks every existing signature. Delegation is checked separately through
    /// Licensing.Chain.
    /// </summary>
    internal static byte[] Bytes(Renewal r)
        => Encoding.UTF8.GetBytes(string.Join('\n',
            "GarmeLin-renew-1", r.LicenseId, r.ValidUntil, r.MinVersion, r.Issued));

    /// <summary>Emergency renewal: a new key, delegated on the spot by the root key until the
    /// expiry date; capped at 14 days for "*", 30 for a specific licence.</summary>
    public static string SignEmergency(string licenseId, int days, string rootPrivatePem, string password, DateTime nowUtc)
    {
        // Allowed range: 1–14 days for "*", 1–30 for a concrete licence.
        if (days < 1 || days > (licenseId == AllLicenses ? EmergencyDays : CabinetDays))
            throw new ArgumentOutOfRangeException(nameof(days));
        // Each emergency renewal gets a fresh key pair. The root key signs only the delegation of
        // its public half.
        var (priv, pub) = Licensing.NewKeyPair();
        // This counts from the UTC date, not the time. Issued late on day D with days = 14, it
        // gives D + 14, which Parse accepts because it also measures from the issue date.
        string validUntil = nowUtc.Date.AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // yyyy-MM-dd — the lexicographic check below would be wrong for "5/7/2026".
        var r = new Renewal {
            LicenseId = licenseId, ValidUntil = validUntil, MinVersion = "0.0.0",
            Issued = nowUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            Delegation = JsonSerializer.Deserialize<Delegation>(
                Licensing.SignDelegation(pub, validUntil, rootPrivatePem, password))!,
        };
        // The new private key is loaded without a password.
        using var ek = Licensing.LoadPrivate(priv, null);
        r.Signature = Convert.ToBase64String(ek.SignData(Bytes(r), HashAlgorithmName.SHA256));
        return JsonSerializer.Serialize(r, new JsonSerializerOptions { WriteIndented = true });
    }

    public static string Sign(string licenseId, string validUntil, string minVersion, DateTime issuedUtc,
        string privatePem, Delegation? delegation)
    {
        var r = new Renewal {
            LicenseId = licenseId, ValidUntil = validUntil, MinVersion = minVersion,
            Issued = issuedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            Delegation = delegation,
        };
        using var ek = Licensing.LoadPrivate(privatePem, null);
        r.Signature = Convert.ToBase64String(ek.SignData(Bytes(r), HashAlgorithmName.SHA256));
        return JsonSerializer.Serialize(r, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Validates the JSON (signature, id, coarse checks). Null if it is invalid or for another licence.</summary>
    public static Renewal? Parse(string json, string licenseId,
        string? rootKey = null, string? issuer = null)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var r = JsonSerializer.Deserialize<Renewal>(json);
            // Issued needs at least 10 characters because its first 10 are used as the day when
            // checking the chain.
            if (r is null || !Licensing.IsDay(r.ValidUntil) || r.Issued.Length < 10) return null;
            // "*": capped at 14 days from the issue day.
            if (r.LicenseId == AllLicenses)
            {
                // For "*", an unparsable Issued or a ValidUntil later than issue date + 14 rejects
                // the renewal.
                if (!DateTime.TryParse(r.Issued, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal, out var iss)
                    || DateTime.ParseExact(r.ValidUntil, "yyyy-MM-dd", CultureInfo.InvariantCulture) > iss.Date.AddDays(EmergencyDays))
                    return null;
            }
            // otherwise: only for this licence
            else if (r.LicenseId != licenseId) return null;

            // The delegation chain is checked as of the issue day, not today.
            var ch = Licensing.Chain(r.Delegation, r.Issued[..10], rootKey);
            if (ch is null) return null;
            // owner/agent: not for "*"; an agent only with its own issuer; not beyond the chain and at most 30 days from issue.
            if (ch.Role is "owner" or "agent")
            {
                if (r.LicenseId == AllLicenses
                    || ch.Role == "agent" && (issuer is null || issuer != ch.AgentId))
                    return null;
                // ValidUntil is yyyy-MM-dd, so ordinal order is date order. A renewal cannot
                // outlast its delegation.
                if (string.CompareOrdinal(r.ValidUntil, ch.ValidUntil) > 0) return null;
                if (!DateTime.TryParse(r.Issued, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal, out var iss)
                    || DateTime.ParseExact(r.ValidUntil, "yyyy-MM-dd", CultureInfo.InvariantCulture) > iss.Date.AddDays(CabinetDays))
                    return null;
            }

            // The signature is checked last, against the key at the end of the chain. Any
            // exception above also yields null.
            return Licensing.VerifySig(Bytes(r), r.Signature, ch.PublicKey) ? r : null;
        }
        catch { return null; }
    }
}
