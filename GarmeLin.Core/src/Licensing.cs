namespace GarmeLin.Core;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>Проверка подлинности лицензии (GarmeLin.lic), ECDSA P-256.
/// Лицензия подписывается корневым ключом либо ключом, которому корневой ключ
/// делегировал право подписи (цепочка не длиннее двух документов).</summary>
public static class Licensing
{
    public const string FileName = "GarmeLin.lic";

    /// <summary>Корневой открытый ключ (SPKI, Base64).</summary>
    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEhqAVuPzdNqqSef5I2C1dnPX3tqtw7/rIOlu107+U+BT/DL/81kApVfixJ/J0dcU6xGk1zuAckKFidsTU7qK+gA==";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Проверка подписи данных открытым ключом; любая ошибка — false.</summary>
    internal static bool VerifySig(byte[] data, string sigB64, string? publicKeyB64)
    {
        // Any failure, including a null or malformed key or signature, is caught and reported as a
        // failed verification.
        try
        {
            using var dsa = ECDsa.Create();
            dsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyB64!), out _);
            return dsa.VerifyData(data, Convert.FromBase64String(sigB64), HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    /// <summary>Байты, которые подписываются в документе делегирования; поля через "\n",
    /// первое — тег версии.
    /// v1 (тег GarmeLin-deleg-1): тег, открытый ключ, срок.
    /// v2 (тег GarmeLin-deleg-2): тег, идентификатор ключа, открытый ключ, роль,
    /// агент, срок, носитель, потолок неподтверждённых.</summary>
    internal static byte[] DelegationBytes(Delegation d)
    {
        var u = Encoding.UTF8;
        // v1 signs only the tag, key and expiry, so role, agent, medium and limit cannot be part
        // of a v1 document.
        if (d.Version < 2)
            return u.GetBytes(string.Join("\n", ["GarmeLin-deleg-1", d.PublicKey, d.ValidUntil]));
        return u.GetBytes(string.Join("\n",
        [
            "GarmeLin-deleg-2", d.KeyId, d.PublicKey, d.Role, d.AgentId, d.ValidUntil, d.Medium,
            d.MaxUnconfirmed.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ]));
    }

    /// <summary>Идентификатор ключа: первые 12 hex от SHA256 открытого ключа.</summary>
    public static string KeyIdOf(string publicKeyB64)
    {
        try
        {
            var hash = System.Security.Cryptography.SHA256.HashData(Convert.FromBase64String(publicKeyB64));
            // Twelve hex characters are the first 6 bytes of the hash. A key that is not valid
            // Base64 gives "", which never has the 12 characters that Chain requires.
            return Convert.ToHexString(hash).ToLowerInvariant()[..12];
        }
        catch { return ""; }
    }

    /// <summary>Документ делегирования действителен на дату и даёт роль сервера?</summary>
    public static bool DelegationValid(Delegation d, string dayIso, string? rootKey = null)
        => Chain(d, dayIso, rootKey)?.Role == "server";

    /// <summary>Цепочка доверия документа: v1 подписан корневым ключом и даёт роль server;
    /// v2 (роли server, owner, agent) подписан корневым ключом или документом сервера,
    /// срок которого не раньше собственного. Любое нарушение — null.</summary>
    public static ChainInfo? Chain(Delegation d, string dayIso, string? rootKey = null)
    {
        if (d is null || !IsDay(d.ValidUntil) || !IsDay(dayIso)) return null;
        // Ordinal comparison orders dates correctly only because both values passed the
        // fixed-width YYYY-MM-DD check above. The expiry day itself is still valid.
        if (string.CompareOrdinal(dayIso, d.ValidUntil) > 0) return null;
        var root = rootKey ?? PublicKey;
        if (d.Version < 2)
        {
            // A v1 document must be signed directly by the root key.
            if (d.Parent is not null) return null;
            if (!VerifySig(DelegationBytes(d), d.Signature, root)) return null;
            return new ChainInfo("server", "", KeyIdOf(d.PublicKey), d.PublicKey, d.ValidUntil, 0);
        }
        if (d.Version != 2 || d.Role is not ("server" or "owner" or "agent")) return null;
        // The id must be recomputed from the key itself, so a document cannot claim another key's
        // id.
        if (d.KeyId.Length != 12 || KeyIdOf(d.PublicKey) != d.KeyId) return null;
        // An agent id is required for the agent role and forbidden for every other role.
        if ((d.Role == "agent") != d.AgentId.Length > 0) return null;
        if ((d.Medium.Length > 0 && !MediumId.IsValid(d.Medium)) || d.MaxUnconfirmed < 0) return null;
        var parentKey = root;
        if (d.Parent is not null)
        {
            // This limits the chain to two documents. A server key can only be granted by the
            // root, never through another delegation.
            if (d.Parent.Parent is not null || d.Role == "server") return null;
            // The parent is validated on the same day, so an expired parent invalidates the child.
            var pci = Chain(d.Parent, dayIso, rootKey);
            if (pci is null || pci.Role != "server"
                || string.CompareOrdinal(d.ValidUntil, pci.ValidUntil) > 0) return null;
            parentKey = pci.PublicKey;
        }
        if (!VerifySig(DelegationBytes(d), d.Signature, parentKey)) return null;
        return new ChainInfo(d.Role, d.AgentId, d.KeyId, d.PublicKey, d.ValidUntil, d.MaxUnconfirmed);
    }

    /// <summary>Сервер и владелец выпускают любые лицензии, агент — только вида sub
    /// от своего имени.</summary>
    private static bool MayIssue(ChainInfo c, LicenseInfo i) => c.Role switch
    {
        "server" or "owner" => true,
        "agent" when i.Kind == "sub" => i.Issuer == c.AgentId,
        _ => false,
    };

    /// <summary>Документ делегирования v2 для ключа кабинета, подписанный ключом выдающего.</summary>
    public static Delegation SignCabinetDelegation(string cabinetPublicKey, string role, string agentId,
                                                   string medium, string validUntil, int maxUnconfirmed,
                                                   string signerPrivatePem, Delegation? signerDelegation,
                                                   string? password = null)
    {
        // KeyId is derived from the key here so the document passes Chain's id check. Parent is
        // not part of the signed bytes.
        var d = new Delegation { Version = 2, KeyId = KeyIdOf(cabinetPublicKey), PublicKey = cabinetPublicKey,
            Role = role, AgentId = agentId, ValidUntil = validUntil, Medium = medium,
            MaxUnconfirmed = maxUnconfirmed, Parent = signerDelegation };
        using var key = LoadPrivate(signerPrivatePem, password);
        d.Signature = Convert.ToBase64String(key.SignData(DelegationBytes(d), HashAlgorithmName.SHA256));
        return d;
    }

    /// <summary>Строгий формат даты YYYY-MM-DD.</summary>
    internal static bool IsDay(string s) => s.Length == 10
        && DateTime.TryParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _);

    /// <summary>Документ делегирования v1 для ключа сервера, подписанный корневым ключом, в виде JSON.</summary>
    public static string SignDelegation(string serverPublicKey, string validUntil,
                                        string rootPrivatePem, string? password = null)
    {
        // The signed bytes use the v1 layout as long as Version stays below 2.
        var d = new Delegation { PublicKey = serverPublicKey, ValidUntil = validUntil };
        using var key = LoadPrivate(rootPrivatePem, password);
        d.Signature = Convert.ToBase64String(key.SignData(DelegationBytes(d), HashAlgorithmName.SHA256));
        return JsonSerializer.Serialize(d, Json);
    }

    // Подписываемые байты лицензии.
    internal static byte[] Canonical(LicenseInfo i)
    {
        var u = Encoding.UTF8;
        // С носителем, сроком или выдающим — формат 2 (девять полей), иначе формат 1 (шесть полей).
        if (i.Medium.Length > 0 || i.Expires.Length > 0 || i.Issuer.Length > 0)
            return u.GetBytes(string.Join("\n",
            [
                "GarmeLin-2", i.Licensee, i.Country, i.Kind, i.Issued, i.Id,
                i.Medium, i.Expires, i.Issuer,
            ]));
        return u.GetBytes(string.Join("\n",
        [
            "GarmeLin-1", i.Licensee, i.Country, i.Kind, i.Issued, i.Id,
        ]));
    }

    /// <param name="delegation">Документ делегирования ключа подписи; null при подписи корневым ключом.</param>
    public static string Issue(LicenseInfo info, string privateKeyPem, string? password = null,
                               Delegation? delegation = null)
    {
        using var key = LoadPrivate(privateKeyPem, password);
        var sig = key.SignData(Canonical(info), HashAlgorithmName.SHA256);
        var file = new FileModel { Info = info, Signature = Convert.ToBase64String(sig), Delegation = delegation };
        return JsonSerializer.Serialize(file, Json);
    }

    public static bool IsProtected(string privateKeyPem) =>
        privateKeyPem.Contains("ENCRYPTED PRIVATE KEY", StringComparison.Ordinal);

    /// <summary>Загрузка приватного ключа из PEM: зашифрованного — с паролем, иначе без него.</summary>
    public static ECDsa LoadPrivate(string privateKeyPem, string? password = null)
    {
        var key = ECDsa.Create();
        try
        {
            if (IsProtected(privateKeyPem))
                key.ImportFromEncryptedPem(privateKeyPem, password ?? "");
            else key.ImportFromPem(privateKeyPem);
            return key;
        }
        catch
        {
            key.Dispose(); // при неудачном импорте (неверный пароль/битый файл) ключ не должен утечь
            throw;
        }
    }

    /// <summary>Зашифровать приватный ключ паролем (PKCS#8, AES-256-CBC, SHA256, 600000 итераций).</summary>
    public static string Protect(string privateKeyPem, string password)
    {
        using var key = LoadPrivate(privateKeyPem, null); // должен быть НЕ защищённым
        return key.ExportEncryptedPkcs8PrivateKeyPem(password,
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 600000));
    }

    private static bool MediaValid(LicenseInfo i)
    {
        var media = i.Medium.Length == 0 ? Array.Empty<string>() : i.Medium.Split(',');
        // Example: with CanIssue "a,b" passes, but without it "a,b" fails. An empty medium gives
        // zero entries and always passes.
        var slots = i.CanIssue ? 2 : 1; // без права выпуска допускается один носитель
        return media.Length <= slots && media.All(MediumId.IsValid)
            && media.Distinct().Count() == media.Length;
    }

    public static LicenseState Check(string? text, out LicenseInfo? info, string? publicKey = null)
    {
        info = null;
        if (string.IsNullOrWhiteSpace(text)) return LicenseState.Missing;
        FileModel? file;
        try
        {
            file = JsonSerializer.Deserialize<FileModel>(text);
            if (file?.Info is null || string.IsNullOrEmpty(file.Signature)) return LicenseState.Damaged;
            // Null fields become "" before Canonical so the format choice matches the signed
            // bytes.
            file.Info.Medium ??= "";
            file.Info.Expires ??= "";
            file.Info.Issuer ??= "";
            if (!MediaValid(file.Info) || file.Info.Expires.Length > 0 && !IsDay(file.Info.Expires))
                return LicenseState.Damaged;
            // Decoding here only sorts malformed Base64 into Damaged instead of BadSignature.
            Convert.FromBase64String(file.Signature);
        }
        catch { return LicenseState.Damaged; }
        var rootKey = publicKey ?? PublicKey;
        // An empty root key cannot verify anything, so it is rejected before parsing keys.
        if (rootKey.Length == 0) return LicenseState.BadSignature;
        // Подпись через делегирование проверяется ключом из цепочки на дату выпуска.
        if (file.Delegation is { } d)
        {
            // An issue stamp that IssuedDay cannot reduce to a day yields "", which fails IsDay
            // inside Chain and gives BadSignature.
            var ci = Chain(d, IssuedDay(file.Info.Issued), rootKey);
            if (ci is null || !MayIssue(ci, file.Info)) return LicenseState.BadSignature;
            // From here on, the licence signature must come from the delegated key, not the root.
            rootKey = ci.PublicKey; // дальше проверка ключом из документа делегирования
        }
        if (!VerifySig(Canonical(file.Info), file.Signature, rootKey)) return LicenseState.BadSignature;
        info = file.Info;
        return LicenseState.Valid;
    }

    /// <summary>Календарный день (YYYY-MM-DD) из отметки выпуска. 10 символов — сам день;
    /// O-формат "yyyy-MM-ddTHH:mm:ss.xxxZ" — его начало; любое другое — "".</summary>
    public static string IssuedDay(string issued) => issued.Length == 10 ? issued
        : issued.Length > 10 && issued[10] == 'T' && issued.EndsWith('Z')
          && DateTime.TryParse(issued, System.Globalization.CultureInfo.InvariantCulture,
                               System.Globalization.DateTimeStyles.RoundtripKind, out _)
            ? issued[..10] : "";

    /// <summary>Делегация из файла лицензии без проверки подписи.</summary>
    public static Delegation? DelegationOf(string? text)
    {
        // Null text, bad JSON or a missing delegation all give null.
        try { return text is null ? null : JsonSerializer.Deserialize<FileModel>(text)?.Delegation; }
        catch { return null; }
    }

    public static LicenseState CheckFile(string path, out LicenseInfo? info)
    {
        string? text = null;
        // A file that is absent or cannot be read reaches Check as null and is reported as
        // Missing.
        try { if (File.Exists(path)) text = File.ReadAllText(path); }
        catch { }
        return Check(text, out info);
    }

    /// <summary>Новая пара ключей: приватный (PKCS8 PEM) и открытый (SPKI, Base64 для вклейки в код).</summary>
    public static (string privatePem, string publicKeyB64) NewKeyPair()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (key.ExportPkcs8PrivateKeyPem(), Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
    }

    private sealed class FileModel
    {
        public LicenseInfo Info { get; set; } = new();
        public string Signature { get; set; } = "";
        public Delegation? Delegation { get; set; }
    }
}
