/*
 * Keeps one offline signing cabinet in a JSON file: a password-protected key pair, a delegation
 * that ties the key to a role and a term, a signed event journal and a sync state. Open loads or
 * starts the data, and Create or Unlock puts the private key PEM in memory. Ready checks every
 * precondition for signing, in a fixed order. Issue, Renew and Record each pass Ready, then sign
 * and append a journal event through Append. Seats signs without journaling. Every change is
 * written back at once through Save, and MarkSynced and Pending exchange journal state with a sync
 * peer.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarmeLin.Core;

/// Кабинет офлайн.
public sealed class OfflineCabinet
{
    /// <summary>
    /// A file that exists but fails to parse also opens as an empty cabinet, with no key; a copy
    /// of it is kept in the "arhiv" folder.
    /// </summary>
    public const string FolderName = "kabinet";
    public const string FileName = "kabinet.json";
    /// <summary>
    /// Issue rejects an expiry later than the issuing day plus this many months.
    /// </summary>
    public const int MaxIssueMonths = 24;

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Full path of kabinet.json. Archive moves this file away but keeps using the same path.
    /// </summary>
    readonly string _path;
    /// <summary>
    /// Persisted cabinet data. It is replaced as a whole only by Create.
    /// </summary>
    Data _d;
    /// <summary>
    /// PEM of the unlocked private key, held only in memory. While it is null the cabinet is locked
    /// and nothing can be signed.
    /// </summary>
    string? _priv;

    OfflineCabinet(string path, Data d) { _path = path; _d = d; }

    /// <summary>
    /// A missing file, or JSON that deserializes to null, gives an empty cabinet. Any read or parse
    /// exception also gives an empty one, and the damaged file is first copied into arhiv under its
    /// own last-write time. A failure while copying is swallowed.
    /// </summary>
    public static OfflineCabinet Open(string dir)
    {
        var path = Path.Combine(dir, FolderName, FileName);
        Data d;
        try
        {
            d = File.Exists(path)
                ? JsonSerializer.Deserialize<Data>(File.ReadAllText(path)) ?? new Data()
                : new Data();
        }
        catch
        {
            d = new Data();
            // A copy of the damaged file goes to "arhiv" before a new key can overwrite it.
            try
            {
                var arhiv = Directory.CreateDirectory(Path.Combine(dir, FolderName, "arhiv")).FullName;
                File.Copy(path, Path.Combine(arhiv, "kabinet_povrezhden_" + File.GetLastWriteTimeUtc(path)
                    .ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture) + ".json"), true);
            }
            catch { }
        }
        return new OfflineCabinet(path, d);
    }

    public bool HasKey => _d.PublicKey.Length > 0;
    public bool Unlocked => _priv != null;
    public string KeyId => _d.KeyId;
    public string PublicKey => _d.PublicKey;
    public Delegation? Delegation => _d.Delegation;
    public bool Revoked => _d.Revoked;
    public IReadOnlyList<CabinetEvent> Events => _d.Events;
    public CabinetState State => _d.State;

    /// Номер последней записи журнала.
    public long Seq => _d.Seq;

    /// <summary>
    /// Every mutating method calls this right after changing _d, so the file always holds the
    /// latest state.
    /// </summary>
    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        SafeFile.WriteText(_path, JsonSerializer.Serialize(_d, Json));
    }

    /// Задать пароль и создать ключ кабинета. Публичную часть возвращает -
    /// её подпишет рутключ.
    public string Create(string password)
    {
        // Refusing a second key keeps the delegation and journal bound to the first key.
        if (HasKey) throw new InvalidOperationException("cabinet key exists");
        if (password.Length < 8) throw new ArgumentException("password too short");
        var (priv, pub) = Licensing.NewKeyPair();
        _d = new Data { KeyId = Licensing.KeyIdOf(pub), PublicKey = pub,
                        PrivateKey = Licensing.Protect(priv, password) };
        _priv = priv;
        Save();
        return pub;
    }

    /// <summary>
    /// Returns false when there is no key, or when LoadPrivate raises CryptographicException (for
    /// example, a wrong password). Other exceptions propagate.
    /// </summary>
    public bool Unlock(string password)
    {
        if (!HasKey) return false;
        try
        {
            using var k = Licensing.LoadPrivate(_d.PrivateKey, password);
            _priv = k.ExportPkcs8PrivateKeyPem();
            return true;
        }
        catch (CryptographicException) { return false; }
    }

    public bool SetDelegation(Delegation d, DateTime nowUtc, string? rootKey = null)
    {
        // The delegation must be for this cabinet's own public key, and its chain must resolve on
        // today's UTC day to the owner or agent role. Here the raw nowUtc is used, not Clock.
        if (d.PublicKey != _d.PublicKey ||
            Licensing.Chain(d, Day(nowUtc), rootKey)?.Role is not ("owner" or "agent"))
            return false;
        _d.Delegation = d;
        Save();
        return true;
    }

    public void ClearDelegation() { _d.Delegation = null; Save(); }

    /// Секрет кэша из закрытого ключа; null, пока кабинет закрыт.
    public byte[]? CacheSecret()
        => _priv != null
           ? SHA256.HashData(Encoding.UTF8.GetBytes("GarmeLin-kesh\n" + _priv))
           : null;

    /// <summary>
    /// Moves kabinet.json into arhiv under a UTC timestamp and returns the new path. The in-memory
    /// data is not cleared.
    /// </summary>
    public string Archive(DateTime nowUtc)
    {
        var dir = Path.Combine(Path.GetDirectoryName(_path)!, "arhiv");
        Directory.CreateDirectory(dir);
        var to = Path.Combine(dir, "kabinet_" +
            nowUtc.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture) + ".json");
        File.Move(_path, to);
        // The pattern keeps the key id to 6–64 plain characters before it is used as a folder
        // name. An empty id would make the path the kesh folder itself.
        if (Regex.IsMatch(_d.KeyId ?? "", "^[0-9A-Za-z_-]{6,64}$"))
        {
            try { Directory.Delete(Path.Combine(Path.GetDirectoryName(_path)!, "kesh", _d.KeyId!), true); }
            catch { }
        }
        return to;
    }

    public void MarkRevoked()
    {
        // Already revoked: returns early and skips a needless write.
        if (_d.Revoked) return;
        _d.Revoked = true;
        Save();
    }

    public void SetState(CabinetState s) { _d.State = s; Save(); }

    /// <summary>
    /// Accepted ids win over rejected ones. For duplicate rejected ids, the first reason is kept.
    /// Events in neither set stay unsynced. The revoked flag can only be set here, never cleared.
    /// </summary>
    public void MarkSynced(IEnumerable<string> accepted,
                           IEnumerable<(string Id, string Reason)> rejected, bool revoked)
    {
        var ok = accepted.ToHashSet();
        var bad = rejected.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First().Reason);
        foreach (var e in _d.Events)
            if (ok.Contains(e.Id)) e.Synced = true;
            else if (bad.TryGetValue(e.Id, out var r)) { e.Synced = true; e.Rejected = r; }
        if (revoked) _d.Revoked = true;
        Save();
    }

    /// <summary>
    /// Returns unsynced events in journal order, at most max of them.
    /// </summary>
    public IReadOnlyList<CabinetEvent> Pending(int max)
        => _d.Events.Where(e => !e.Synced).OrderBy(e => e.Seq).Take(max).ToList();

    public string SignPayload(string payload)
    {
        if (_priv == null) throw new InvalidOperationException("cabinet locked");
        using var k = Licensing.LoadPrivate(_priv);
        return Convert.ToBase64String(k.SignData(Encoding.UTF8.GetBytes(payload),
                                                 HashAlgorithmName.SHA256));
    }

    static string Day(DateTime t) => t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    static string Iso(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    /// Берём последнюю отметку кабинета: время только идёт вперёд.
    DateTime Clock(DateTime nowUtc)
        => _d.LastAt != null && DateTime.TryParse(_d.LastAt, CultureInfo.InvariantCulture,
               DateTimeStyles.AdjustToUniversal, out var last) && last > nowUtc
           ? last : nowUtc;

    /// <summary>
    /// The first failing check wins: key, unlocked, paired, not revoked, chain valid on the Clock
    /// day, then medium. An empty delegation medium allows any medium, and a null here fails a
    /// non-empty one.
    /// </summary>
    public CabinetRefusal Ready(MediumId here, DateTime nowUtc, string? rootKey = null)
    {
        if (!HasKey) return CabinetRefusal.NoKey;
        if (_priv == null) return CabinetRefusal.Locked;
        if (_d.Delegation == null) return CabinetRefusal.NotPaired;
        if (_d.Revoked) return CabinetRefusal.KeyRevoked;
        if (Licensing.Chain(_d.Delegation, Day(Clock(nowUtc)), rootKey) is null)
            return CabinetRefusal.KeyExpired;
        if (_d.Delegation.Medium.Length > 0 && _d.Delegation.Medium != here?.Id)
            return CabinetRefusal.OtherMedium;
        return CabinetRefusal.None;
    }

    /// Сколько подписанных копий medium ждёт подтверждения.
    public int Unconfirmed(string medium)
    {
        // The confirmation time for this medium is taken from State.Confirmed. If it is missing or
        // unparsable, every issue or renew on the medium counts.
        var confirmed = _d.State.Confirmed.TryGetValue(medium, out var c)
            && DateTime.TryParse(c, CultureInfo.InvariantCulture,
                 DateTimeStyles.AdjustToUniversal, out var dt)
            ? dt : (DateTime?)null;
        // Counts issue and renew events for the medium that are dated after the confirmation.
        // Example: three such events, two of them before the confirmation, gives 1.
        return _d.Events.Count(e => e.Medium == medium &&
            e.Type is "issue" or "renew" && (confirmed is null ||
            DateTime.Parse(e.At, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal) > confirmed));
    }

    /// Число медий, на которых есть неподтверждённый груз.
    public int UnconfirmedMedia() => _d.Events
        .Where(e => e.Type is "issue" or "renew")
        .Select(e => e.Medium).Distinct()
        .Count(m => Unconfirmed(m) > 0);

    CabinetEvent Append(string type, string licenseId, string medium, DateTime at,
                        IDictionary<string, string> data)
    {
        // Seq is raised before the event is built, so ids run KeyId:1, KeyId:2 and so on with no
        // reuse.
        _d.Seq++;
        var e = new CabinetEvent
        {
            Id = $"{_d.KeyId}:{_d.Seq.ToString(CultureInfo.InvariantCulture)}", KeyId = _d.KeyId,
            Seq = _d.Seq, At = Iso(at), Type = type,
            LicenseId = licenseId, Medium = medium
        };
        // Data entries are copied in before signing, so the signature over e.Bytes() covers them.
        foreach (var (k, v) in data) e.Data[k] = v;
        // Requires _priv. Every caller has already passed Ready, which returns Locked when it is
        // null.
        using (var kk = Licensing.LoadPrivate(_priv!))
            e.Signature = Convert.ToBase64String(kk.SignData(e.Bytes(),
                                                             HashAlgorithmName.SHA256));
        _d.Events.Add(e);
        // Recording LastAt is what lets Clock keep later events from going back in time.
        _d.LastAt = e.At;
        Save();
        return e;
    }

    /// <summary>
    /// Takes the earliest of three yyyy-MM-dd values, which sort correctly with ordinal comparison:
    /// the day plus 30 days, the delegation's ValidUntil, and the license expiry when it is a
    /// 10-character day. Example: if the license ends 10 days from now and the delegation ends
    /// later, the license end wins.
    /// </summary>
    string ValidUntil(DateTime at, string? licenseExpires)
    {
        var v = Day(at.Date.AddDays(30));
        if (string.CompareOrdinal(_d.Delegation!.ValidUntil, v) < 0) v = _d.Delegation.ValidUntil;
        if (licenseExpires is { Length: 10 } e && string.CompareOrdinal(e, v) < 0) v = e;
        return v;
    }

    /// Несколько своих машин - один вызов, общий срок.
    public (CabinetRefusal, CabinetIssued?) Seats(LicenseInfo own,
        IReadOnlyList<string> media, MediumId here, DateTime nowUtc,
        string minVersion = "0.0.0", string? rootKey = null)
    {
        var refused = Ready(here, nowUtc, rootKey);
        if (refused != CabinetRefusal.None) return (refused, null);
        var at = Clock(nowUtc);
        // Only an owner chain may sign seats. After Ready passed, Chain is taken as non-null.
        if (Licensing.Chain(_d.Delegation!, Day(at), rootKey)!.Role != "owner")
            return (CabinetRefusal.NotOwn, null);
        if (own.Kind is not ("exclusive" or "dev"))
            return (CabinetRefusal.NotOwn, null);
        if (own.Expires.Length == 10 && string.CompareOrdinal(own.Expires, Day(at)) < 0)
            return (CabinetRefusal.LicenseClosed, null);
        // Allows one or two distinct media. The current non-removable medium must be among them.
        // No journal event or confirmation quota applies here.
        var list = media.Distinct().ToList();
        if (list.Count is 0 or > 2 || !list.All(MediumId.IsValid)
            || here == null || here.Removable || !list.Contains(here.Id))
            return (CabinetRefusal.BadMedium, null);
        var lic = Licensing.Issue(new LicenseInfo
        {
            Licensee = own.Licensee, Country = own.Country, Kind = own.Kind,
            Issued = Iso(at), Id = own.Id, Medium = string.Join(",", list),
            Expires = own.Expires, Issuer = ""
        }, _priv!, null, _d.Delegation);
        // An empty or non-day own expiry passes null, so only the 30 days and the delegation limit
        // cap the renewal.
        var end = ValidUntil(at, own.Expires.Length == 10 ? own.Expires : null);
        var renew = Renewal.Sign(own.Id, end, minVersion, at, _priv!, _d.Delegation);
        return (CabinetRefusal.None, new CabinetIssued(lic, renew, own.Id, end));
    }

    /// Новая суб-лицензия вместе с продлением.
    public (CabinetRefusal, CabinetIssued?) Issue(string licensee, string country,
        string medium, string expires, MediumId here, DateTime nowUtc,
        string minVersion = "0.0.0", string? rootKey = null)
    {
        var refused = Ready(here, nowUtc, rootKey);
        if (refused != CabinetRefusal.None) return (refused, null);
        // Checks run in this order: ready, valid medium, input, term, confirmation, quota. Nothing
        // is signed until all of them pass.
        if (!MediumId.IsValid(medium)) return (CabinetRefusal.BadMedium, null);

        licensee = licensee.Trim();
        country = country.Trim().ToUpperInvariant();
        if (licensee.Length is > 200 or 0 || country.Length != 2
            || !country.All(char.IsAsciiLetterUpper))
            return (CabinetRefusal.BadInput, null);
        var at = Clock(nowUtc);
        // The expiry must be a day no earlier than today and no later than today plus
        // MaxIssueMonths.
        if (!Licensing.IsDay(expires) || string.CompareOrdinal(expires, Day(at)) < 0
            || string.CompareOrdinal(expires, Day(at.Date.AddMonths(MaxIssueMonths))) > 0)
            return (CabinetRefusal.BadTerm, null);

        // A medium with an unconfirmed issue or renew blocks new work on it. Separately, the
        // number of media with such work must stay below the delegation's MaxUnconfirmed.
        if (Unconfirmed(medium) > 0) return (CabinetRefusal.NotConfirmed, null);
        if (UnconfirmedMedia() >= _d.Delegation!.MaxUnconfirmed)
            return (CabinetRefusal.Quota, null);

        var chain = Licensing.Chain(_d.Delegation!, Day(at), rootKey);
        // Uses Seq+1 because Append will assign that Seq to the issue event. So license KeyId-N
        // matches journal event KeyId:N.
        var id = $"{_d.KeyId}-{(_d.Seq + 1).ToString(CultureInfo.InvariantCulture)}";
        var lic = new LicenseInfo
        {
            Licensee = licensee, Country = country, Kind = "sub", Issued = Day(at),
            Id = id, Medium = medium, Expires = expires,
            Issuer = chain.Role == "agent" ? chain.AgentId : ""
        };
        var li = Licensing.Issue(lic, _priv!, null, _d.Delegation);
        var end = ValidUntil(at, expires);
        var rn = Renewal.Sign(id, end, minVersion, at, _priv!, _d.Delegation);

        Append("issue", id, medium, at, new Dictionary<string, string>
        {
            ["licensee"] = licensee, ["country"] = country, ["expires"] = expires,
            ["issuer"] = lic.Issuer, ["validUntil"] = end
        });

        return (CabinetRefusal.None, new CabinetIssued(li, rn, id, end));
    }

    /// Продление известной в этом кабинете лицензии.
    public (CabinetRefusal, CabinetIssued?) Renew(string licenseId, MediumId here,
        DateTime nowUtc, string minVersion = "0.0.0", string? rootKey = null)
    {
        var refused = Ready(here, nowUtc, rootKey);
        if (refused != CabinetRefusal.None) return (refused, null);

        var known = Known(licenseId);
        if (known == null) return (CabinetRefusal.Unknown, null);

        var at = Clock(nowUtc);
        var chain = Licensing.Chain(_d.Delegation!, Day(at), rootKey);
        // An agent may renew only licenses whose Issuer is its own AgentId. The owner may renew
        // any.
        if (chain.Role == "agent" && known.Issuer != chain.AgentId)
            return (CabinetRefusal.NotOwn, null);
        // Closed means the status is not active, or the expiry is a day earlier than today.
        if (known.Status != "active" || known.Expires is { Length: 10 } e &&
            string.CompareOrdinal(e, Day(at)) < 0)
            return (CabinetRefusal.LicenseClosed, null);
        if (!MediumId.IsValid(known.Medium)) return (CabinetRefusal.BadMedium, null);

        if (Unconfirmed(known.Medium) > 0) return (CabinetRefusal.NotConfirmed, null);
        if (UnconfirmedMedia() >= _d.Delegation!.MaxUnconfirmed)
            return (CabinetRefusal.Quota, null);

        var end = ValidUntil(at, known.Expires);
        var renew = Renewal.Sign(licenseId, end, minVersion, at, _priv!, _d.Delegation);

        Append("renew", licenseId, known.Medium, at,
            new Dictionary<string, string> { ["validUntil"] = end });

        // A renewal carries no license text, only the signed renewal.
        return (CabinetRefusal.None, new CabinetIssued("", renew, licenseId, end));
    }

    /// Запись журнала - оплата, примечание, отзыв. Лицензии не выставляет.
    public CabinetRefusal Record(string type, string licenseId,
        IDictionary<string, string> data, MediumId here, DateTime nowUtc,
        string? rootKey = null)
    {
        // The type is checked before Ready, so a bad type gives BadInput even on a locked cabinet.
        if (type is not ("pay" or "note" or "revoke")) return CabinetRefusal.BadInput;
        var refused = Ready(here, nowUtc, rootKey);
        if (refused != CabinetRefusal.None) return refused;
        var known = Known(licenseId);
        if (known == null) return CabinetRefusal.Unknown;
        var chain = Licensing.Chain(_d.Delegation!, Day(Clock(nowUtc)), rootKey);
        if (chain.Role == "agent" && known.Issuer != chain.AgentId)
            return CabinetRefusal.NotOwn;
        // A revoke needs a non-blank reason in data.
        if (type == "revoke" &&
            (!data.TryGetValue("reason", out var r) || string.IsNullOrWhiteSpace(r)))
            return CabinetRefusal.BadInput;
        Append(type, licenseId, known.Medium, Clock(nowUtc), data);
        return CabinetRefusal.None;
    }

    /// Лицензия известна из состояния кабинета или по записи выпуска в журнале.
    public CabinetLicense? Known(string licenseId)
    {
        var m = _d.State.Licenses.FirstOrDefault(l => l.Id == licenseId);
        if (m != null) return m;
        var e = _d.Events.FirstOrDefault(x => x.Type == "issue" && x.LicenseId == licenseId);
        if (e == null) return null;
        var revoked = _d.Events.Any(x => x.Type == "revoke" && x.LicenseId == licenseId);
        return new CabinetLicense
        {
            Id = licenseId, Medium = e.Medium,
            Licensee = e.Data.GetValueOrDefault("licensee", ""),
            Country = e.Data.GetValueOrDefault("country", ""), Kind = "sub",
            Issuer = e.Data.GetValueOrDefault("issuer", ""),
            Expires = e.Data.GetValueOrDefault("expires"),
            Status = revoked ? "revoked" : "active"
        };
    }

    /// <summary>
    /// Serialized shape of kabinet.json.
    /// </summary>
    sealed class Data
    {
        public int Version { get; set; } = 1;
        public string KeyId { get; set; } = "";
        public string PublicKey { get; set; } = "";
        public string PrivateKey { get; set; } = "";
        public Delegation? Delegation { get; set; }
        public long Seq { get; set; }
        public string? LastAt { get; set; }
        public bool Revoked { get; set; }
        public List<CabinetEvent> Events { get; set; } = new();
        public CabinetState State { get; set; } = new();
    }
}
