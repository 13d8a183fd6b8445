namespace GarmeLin.Core;

/// <summary>
/// Паспорт копии клиента: номер, пара ключей и носитель, к которому
/// они привязаны.  Хранится в klient.json; на другом носителе или при
/// испорченном файле создаётся заново.
/// </summary>
public sealed class ClientPassport
{
    public const string FileName = "klient.json";

    public static readonly bool Enabled = true;
    public string Number { init; get; } = "";
    public string PublicKey { init; get; } = "";
    public string PrivateKey { init; get; } = "";
    public string Medium { init; get; } = "";
    public DateTime CreatedUtc { init; get; }

    public static ClientPassport? For(string dir, MediumId? here, DateTime nowUtc)
    {
        // With no medium id, no passport is made and nothing is written.
        if (here is null)
        {
            return null;
        }
        var path = Path.Combine(dir, FileName);
        try
        {
            if (File.Exists(path))
            {
                var old = System.Text.Json.JsonSerializer.Deserialize<ClientPassport>(File.ReadAllText(path));
                // The passport is reused only when it is bound to this medium and complete.
                // Otherwise a new pair overwrites the file and the old keys are lost.
                if (old is not null && old.Medium == here.Id && MediumId.IsValid(old.Number)
                    && old.PublicKey.Length > 0 && old.PrivateKey.Length > 0)
                {
                    return old;
                }
            }
        }
        catch (System.Text.Json.JsonException)
        {
        }
        catch (IOException)
        {
        }
        var (d, q) = Licensing.NewKeyPair();
        // 16 random bytes (32 hex chars) after a fixed prefix give each new passport its own
        // number.
        var c = new ClientPassport { Number = MediumId.Encode("GarmeLin-client-1\n" + Convert.ToHexString(
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(16))), PublicKey = q, PrivateKey = d, Medium = here.Id, CreatedUtc = nowUtc };
        try
        {
            SafeFile.WriteText(path, System.Text.Json.JsonSerializer.Serialize(c));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A passport that could not be saved is not returned, so keys that were never stored
            // are never used for signing.
            return null;
        }
        return c;
    }

    // Номер четвёрками через дефис: так его проще диктовать и списывать.
    public string Display => string.Join("-", Enumerable.Range(0, 4).Select(i => Number.Substring(i * 4, 4)));

    /// <summary>
    /// Подпись данных закрытым ключом копии (ECDSA, SHA-256), в Base64.
    /// </summary>
    public string Sign(byte[] data)
    {
        // The key is imported from PEM on each call, and the ECDsa instance is disposed
        // afterwards.
        using var e = System.Security.Cryptography.ECDsa.Create();
        e.ImportFromPem(System.MemoryExtensions.AsSpan(PrivateKey));
        return Convert.ToBase64String(e.SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256));
    }
}
