/*
 * Order holds one repair order: client contact, device, intake condition, quote, price and a
 * status history. SetStatus appends to History and stamps IssuedUtc when the order closes, and
 * LastChangeUtc and Closed are read from that state. ForUpload builds a reduced JSON object with
 * no client name, phone or e-mail. Clone and SameAs both round-trip through the OrderStore.Json
 * options, so they only see what that serialization writes. Matches filters the order list and
 * Anonymize erases the contact fields.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GarmeLin.Core;

public sealed class Order
{
    public DateTime CreatedUtc { get; set; }

    public string Number { get; set; } = "";
    public string? ClientName { get; set; }
    public string? ClientPhone { get; set; }
    public string? ClientEmail { get; set; }
    public string? Device { get; set; }
    public string? Serial { get; set; }
    public string? Complaint { get; set; }
    public string? Accessories { get; set; }
    /// <summary>Condition at intake: visible damage/problems (free text).</summary>
    public string? Condition { get; set; }
    public List<Defect> Defects { get; set; } = new();
    public BackupAnswer Backup { get; set; }
    public decimal? PriceLimit { get; set; }
    public string? Work { get; set; }
    public decimal? Price { get; set; }
    public OrderStatus Status { get; set; }
    public List<StatusChange> History { get; set; } = new();
    public DateTime? IssuedUtc { get; set; }

    /// <summary>The last status change; if the history is missing (old data), the intake.</summary>
    [JsonIgnore]
    public DateTime LastChangeUtc => History.Count > 0 ? History.Max(h => h.TimeUtc) : CreatedUtc;
    [JsonIgnore]
    public bool Closed => Status is OrderStatus.Issued or OrderStatus.Refused;
    public List<string> ReportCodes { get; set; } = new();
    public bool Anonymized { get; set; }

    public string? ProposedRepair { get; set; }
    public decimal? QuotePrice { get; set; }
    public bool QuoteIsMaximum { get; set; }
    public int? RepairDays { get; set; }
    public bool ReplacementDevice { get; set; }
    public decimal? ReplacementCost { get; set; }
    public string? ExtraServices { get; set; }
    public string? ExtraInfo { get; set; }

    /// <summary>A blank sheet from the intake form: neither client data nor order details entered.</summary>
    [JsonIgnore]
    public bool IsBlank => new[] { ClientName, ClientPhone, ClientEmail,
        Complaint, Accessories, Condition, Work, ProposedRepair, ExtraServices, ExtraInfo }.All(string.IsNullOrWhiteSpace)
        && Defects.Count == 0 && Price == null && PriceLimit == null
        && QuotePrice == null && ReplacementCost == null && RepairDays == null
        && Status == default && History.Count <= 1 && ReportCodes.Count == 0;

    /// <summary>
    /// A repeated status is skipped only once History has entries, so the first call records an
    /// entry even for the default status. IssuedUtc is kept from the first close, so Refused after
    /// Issued keeps the earlier time, and a later status does not clear it.
    /// </summary>
    public void SetStatus(OrderStatus s, DateTime nowUtc)
    {
        if (s == Status && History.Count > 0) return;
        Status = s;
        History.Add(new StatusChange { TimeUtc = nowUtc, Status = s });
        if (s is OrderStatus.Issued or OrderStatus.Refused) IssuedUtc ??= nowUtc;
    }

    /// <summary>Online lookup for the client: without contact data, the serial only as a salted hash.</summary>
    public JsonObject ForUpload(string salt)
    {
        // Invariant culture always gives a dot separator, for example 12.5 rather than "12,5".
        // Null stays null, so the JSON value is null.
        string? D(decimal? v) => v?.ToString(CultureInfo.InvariantCulture);
        // The serial is trimmed and upper-cased before hashing, so " ab12 " and "AB12" give the
        // same print. The salt and "|" are prefixed, and only the first 32 of the 64 hex
        // characters are kept.
        string? serialPrint = string.IsNullOrWhiteSpace(Serial) ? null
            : Convert.ToHexString(SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(salt + "|" + Serial.Trim().ToUpperInvariant())))[..32];
        return new JsonObject
        {
            ["number"] = Number,
            ["createdUtc"] = CreatedUtc.ToString("o"),
            ["status"] = Status.ToString(),
            ["history"] = new JsonArray(History.Select(h => (JsonNode?)new JsonObject
            {
                // The "o" format writes round-trip ISO 8601 timestamps.
                ["timeUtc"] = h.TimeUtc.ToString("o"), ["status"] = h.Status.ToString()
            }).ToArray()),
            ["model"] = Device,
            ["serialPrint"] = serialPrint,
            ["complaint"] = Complaint,
            ["work"] = Work,
            ["backup"] = Backup.ToString(),
            ["priceLimit"] = D(PriceLimit),
            ["price"] = D(Price),
            ["reportCodes"] = new JsonArray(ReportCodes.Select(c => (JsonNode?)c).ToArray()),
            ["issuedUtc"] = IssuedUtc?.ToString("o")
        };
    }

    /// <summary>Deep copy through the serialization format.</summary>
    public Order Clone()
        => JsonSerializer.Deserialize<Order>(JsonSerializer.Serialize(this, OrderStore.Json), OrderStore.Json)!;

    /// <summary>
    /// Equality is by serialized text, so properties marked JsonIgnore are not compared, and lists
    /// must match in order.
    /// </summary>
    public bool SameAs(Order other)
        => JsonSerializer.Serialize(this, OrderStore.Json) == JsonSerializer.Serialize(other, OrderStore.Json);

    /// <summary>Search in the order list: order number, client name/e-mail, device, serial, complaint OR phone number –
    /// for the phone number only the digits decide (without leading zeros, at least three).</summary>
    public bool Matches(string query)
    {
        // An empty or blank query matches every order.
        if (string.IsNullOrWhiteSpace(query)) return true;
        string q = query.Trim();
        foreach (string? f in new[] { Number, ClientName, ClientEmail, Device, Serial, Complaint })
            if (f?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) return true;
        // The text fields are checked case-insensitively first. The phone check uses only digits
        // with leading zeros removed. For example, "0171 23" becomes "17123" and is looked for
        // inside the phone's digits. "007" leaves "7", which is shorter than three, so the phone
        // is not searched.
        string digits = Digits(q).TrimStart('0');
        return digits.Length >= 3 && Digits(ClientPhone).Contains(digits);
    }
    /// <summary>
    /// A null input gives an empty string.
    /// </summary>
    internal static string Digits(string? s) => new string((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>Name, e-mail and phone erased; what happened stays.</summary>
    public void Anonymize()
    {
        // Only these three fields are cleared. The serial, device, complaint and history remain,
        // and Anonymized records that this was done.
        ClientName = ClientEmail = ClientPhone = null;
        Anonymized = true;
    }
}

public sealed record Reminder(Order Order, string Text, bool Urgent);

public sealed record PastRepair(Order Order, DateTime? ClaimUntil, bool InClaim);
