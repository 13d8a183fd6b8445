using System.Security.Cryptography;
using System.Text.Json;

namespace GarmeLin.Core;

/// <summary>A defect marked when the computer is received.</summary>
public sealed class Defect
{
    /// <summary>What was found, e.g. «скол крышки», «контакт батареи оторван».</summary>
    public string? Kind { get; set; }
    public string? Where { get; set; }      // «на задней крышке», «у стыка с подставкой»
    /// <summary>
    /// May span several lines. The print forms turn the line breaks into &lt;br&gt;.
    /// </summary>
    public string? Note { get; set; }
    /// <summary>Ids of the photographs of this defect.</summary>
    public List<string> Photos { get; set; } = new();
}

/// <summary>When the order changed state.</summary>
public sealed class StatusChange
{
    public DateTime TimeUtc { get; set; }
    public OrderStatus Status { get; set; }
}

/// <summary>
/// The order journal: one JSON file per order in <c>zakazy</c>, deleted orders in <c>korzina</c>,
/// photos in <c>foto</c>. With the lock on (<see cref="OrderLock"/>) every record and photo is
/// written encrypted with <see cref="Key"/>.
/// </summary>
public sealed class OrderStore
{
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    static OrderStore? _default;

    /// <summary>
    /// The journal in the data folder. The same object comes back for the same folder, so the key
    /// of an unlocked journal holds for the whole session.
    /// </summary>
    public static OrderStore Default(string dataDir)
    {
        var root = Path.Combine(dataDir, "zakazy");
        return _default?.Root == root ? _default : _default = new OrderStore(root);
    }

    public OrderStore(string root) => Root = root;

    public string Root { get; }
    public string Trash => Path.Combine(Root, "korzina");
    string Photos => Path.Combine(Root, "foto");

    /// <summary>Session key; null writes clear text.</summary>
    public byte[]? Key { get; set; }

    /// <summary>The journal has a password and it has not been given in this session.</summary>
    public bool Locked => Key is null && OrderLock.Load(Root) is not null;

    public static string StatusName(OrderStatus s) => s switch
    {
        OrderStatus.Accepted => L.T("Принят"),
        OrderStatus.Diagnosis => L.T("Диагностика"),
        OrderStatus.WaitingApproval => L.T("Ждёт согласия клиента"),
        OrderStatus.WaitingParts => L.T("Ждёт запчасти"),
        OrderStatus.InRepair => L.T("В ремонте"),
        OrderStatus.Ready => L.T("Готов к выдаче"),
        OrderStatus.Issued => L.T("Выдан"),
        OrderStatus.Refused => L.T("Отказ от ремонта"),
        _ => s.ToString(),
    };

    /// <summary>Active orders, newest first. Records the current key cannot read are left out.</summary>
    public List<Order> All() => Read(Root);

    public List<Order> Deleted() => Read(Trash);

    List<Order> Read(string folder)
    {
        var list = new List<Order>();
        if (!Directory.Exists(folder)) return list;
        foreach (var f in Directory.EnumerateFiles(folder, "*.json"))
        {
            try
            {
                string? text = File.ReadAllText(f);
                if (text.StartsWith(OrderLock.Prefix))
                    text = Key is null ? null : OrderLock.Decrypt(Key, text);
                if (text is not null && JsonSerializer.Deserialize<Order>(text, Json) is { } o) list.Add(o);
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        }
        return list.OrderByDescending(o => o.CreatedUtc).ToList();
    }

    public void Save(Order o) => Write(o, false, null);

    /// <summary>Writes the record to <paramref name="folder"/> (null = the journal),
    /// encrypted when a key is set unless <paramref name="clear"/>.</summary>
    public void Write(Order o, bool clear, string? folder)
    {
        // A clear record must not land in a journal whose password was not given.
        if (!clear && Locked) throw new InvalidOperationException("orders are locked");
        var dir = folder ?? Root;
        Directory.CreateDirectory(dir);
        var json = JsonSerializer.Serialize(o, Json);
        SafeFile.WriteText(Path.Combine(dir, o.Number + ".json"),
            !clear && Key is { } k ? OrderLock.Encrypt(k, json) : json);
    }

    /// <summary>Moves the order's file, as it is, to the trash or back. An order already in
    /// the folder it goes to is not overwritten.</summary>
    public void Move(Order o, bool toTrash)
    {
        var (from, to) = toTrash ? (Root, Trash) : (Trash, Root);
        var dest = Path.Combine(to, o.Number + ".json");
        if (File.Exists(dest)) throw new IOException(o.Number + " already exists");
        Directory.CreateDirectory(to);
        File.Move(Path.Combine(from, o.Number + ".json"), dest);
    }

    /// <summary>Stores a photo and gives its id.</summary>
    public string AddPhoto(byte[] jpeg)
    {
        var id = RandomNumberGenerator.GetHexString(16, true);
        WritePhoto(Path.Combine(Photos, id + ".jpg"), jpeg, false);
        return id;
    }

    /// <summary>The photo's bytes, or null when it is missing or the key does not read it.</summary>
    public byte[]? Photo(string id)
    {
        var path = Path.Combine(Photos, id + ".jpg");
        return File.Exists(path) ? Open(File.ReadAllBytes(path)) : null;
    }

    byte[]? Open(byte[] data)
    {
        if (!data.AsSpan().StartsWith(System.Text.Encoding.ASCII.GetBytes(OrderLock.Prefix))) return data;
        var b64 = Key is null ? null : OrderLock.Decrypt(Key, System.Text.Encoding.ASCII.GetString(data));
        return b64 is null ? null : Convert.FromBase64String(b64);
    }

    void WritePhoto(string path, byte[] jpeg, bool clear)
    {
        if (!clear && Locked) throw new InvalidOperationException("orders are locked");
        Directory.CreateDirectory(Photos);
        if (!clear && Key is { } k) SafeFile.WriteText(path, OrderLock.Encrypt(k, Convert.ToBase64String(jpeg)));
        else SafeFile.WriteBytes(path, jpeg);
    }

    /// <summary>Rewrites every photo encrypted (false) or in clear text (true).</summary>
    public void RewritePhotos(bool clear)
    {
        if (!Directory.Exists(Photos)) return;
        foreach (var f in Directory.GetFiles(Photos, "*.jpg"))
            if (Open(File.ReadAllBytes(f)) is { } jpeg) WritePhoto(f, jpeg, clear);
    }

    /// <summary>
    /// Open orders whose state has not changed for three days or more; a week or more is urgent.
    /// </summary>
    public static IEnumerable<Reminder> Reminders(IEnumerable<Order> orders, DateTime nowUtc)
    {
        foreach (var o in orders.Where(o => !o.Closed))
        {
            var days = (int)(nowUtc - o.LastChangeUtc).TotalDays;
            if (days < 3) continue;
            yield return new Reminder(o, o.Status switch
            {
                OrderStatus.Ready => L.F("Готов {0} дн. назад, клиент не забрал", days),
                OrderStatus.WaitingApproval => L.F("Ждёт согласия клиента {0} дн.", days),
                _ => L.F("Без движения {0} дн.", days),
            }, days >= 7);
        }
    }

    /// <summary>
    /// Issued orders for the same serial number, last issued first. The claim period runs
    /// <paramref name="claimMonths"/> from the day of issue, as on the handover blank; 0 means none.
    /// </summary>
    public static List<PastRepair> PastRepairs(IEnumerable<Order> orders, string? serial, int claimMonths, DateTime nowUtc)
    {
        if (string.IsNullOrWhiteSpace(serial)) return new List<PastRepair>();
        var today = nowUtc.ToLocalTime().Date;
        return orders.Where(o => o.Status == OrderStatus.Issued && o.IssuedUtc is not null
                                 && string.Equals(o.Serial?.Trim(), serial.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(o => o.IssuedUtc)
            .Select(o =>
            {
                DateTime? until = claimMonths > 0 ? o.IssuedUtc!.Value.ToLocalTime().Date.AddMonths(claimMonths) : null;
                return new PastRepair(o, until, until >= today);
            }).ToList();
    }
}
