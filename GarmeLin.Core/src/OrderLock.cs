using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarmeLin.Core;

/// <summary>
/// Password protection for the order journal. The key that orders and photos
/// are encrypted with is derived from the password with PBKDF2; only a salt
/// and a check value are stored.
/// </summary>
public sealed class OrderLock
{
    const string FileName = ".zamok";

    public string Salt { get; set; } = "";
    public string Check { get; set; } = "";

    /// <summary>
    /// The stored check was made with this count, so changing it stops existing journals from
    /// unlocking.
    /// </summary>
    const int Iterations = 600_000;

    /// <summary>Everything after this marker is ciphertext.</summary>
    public const string Prefix = "ANPD-ENC1:";

    static string PathIn(string root) => Path.Combine(root, FileName);
    static string BackupIn(string root) => Path.Combine(root, FileName + ".bak");

    /// <summary>
    /// Null means the journal is not locked. If restoring the main file from its copy fails, the
    /// copy is still used.
    /// </summary>
    public static OrderLock? Load(string root)
    {
        var lk = Read(PathIn(root));
        if (lk is not null) return lk;

        // A lock file that no longer reads is restored from its copy.
        var bak = Read(BackupIn(root));
        if (bak is null) return null;
        try { SafeFile.WriteText(PathIn(root), JsonSerializer.Serialize(bak)); } catch { }
        return bak;
    }

    static OrderLock? Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var lk = JsonSerializer.Deserialize<OrderLock>(File.ReadAllText(path));
            // A file with an empty salt or check counts as unreadable.
            return lk is { Salt.Length: > 0, Check.Length: > 0 } ? lk : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// 32 bytes make an AES-256 key. The salt must be valid Base64, or this throws.
    /// </summary>
    public static byte[] Derive(string password, string salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password),
            Convert.FromBase64String(salt), Iterations, HashAlgorithmName.SHA256, 32);

    // HMAC rather than a hash of the key, so the stored value is not the key itself.
    static string CheckOf(byte[] key) =>
        Convert.ToBase64String(HMACSHA256.HashData(key, "GarmeLin orders"u8.ToArray()));

    /// <summary>The key for the password, or null when the password is wrong.</summary>
    public byte[]? Unlock(string password)
    {
        // The comparison takes the same time wherever the two values differ, so timing does not
        // show how close a guess came.
        var key = Derive(password, Salt);
        return CryptographicOperations.FixedTimeEquals(
                Convert.FromBase64String(CheckOf(key)), Convert.FromBase64String(Check))
            ? key : null;
    }

    public static string Encrypt(byte[] key, string text)
    {
        // Layout is nonce (12) | tag (16) | ciphertext, a 28-byte header. For example, 5 bytes of
        // text give a 33-byte blob. Each call draws a fresh nonce.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var data = Encoding.UTF8.GetBytes(text);
        var ct = new byte[data.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, data, ct, tag);
        return Prefix + Convert.ToBase64String(nonce.Concat(tag).Concat(ct).ToArray());
    }

    /// <summary>The plaintext, or null when the text is not ciphertext or the key is wrong.</summary>
    public static string? Decrypt(byte[] key, string text)
    {
        try
        {
            // The prefix is skipped without being compared. Short input, bad Base64, a blob under
            // 28 bytes or a failed tag check all end in null.
            var blob = Convert.FromBase64String(text[Prefix.Length..]);
            var data = new byte[blob.Length - 28];
            using var aes = new AesGcm(key, 16);
            aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), data);
            return Encoding.UTF8.GetString(data);
        }
        catch { return null; }
    }

    /// <summary>Turn the lock on. Everything already in the folder is rewritten
    /// encrypted; the key for this session comes back for the store to hold.</summary>
    public static byte[] Enable(OrderStore store, string password)
    {
        // Enabling twice would derive a new key and leave data encrypted under the old one
        // unreadable.
        if (Load(store.Root) is not null) throw new InvalidOperationException("already locked");

        // Read with the old settings first, while the key is still off.
        var orders = store.All();
        var deleted = store.Deleted();

        var salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        var key = Derive(password, salt);
        Directory.CreateDirectory(store.Root);
        var json = JsonSerializer.Serialize(new OrderLock { Salt = salt, Check = CheckOf(key) });
        SafeFile.WriteText(PathIn(store.Root), json);   // lost here, the customers' data is unreadable
        // Load falls back to this copy when the main file no longer reads.
        SafeFile.WriteText(BackupIn(store.Root), json);
        // The key is set before rewriting, so every record written after this point is encrypted.
        store.Key = key;

        foreach (var o in orders) store.Save(o);
        foreach (var o in deleted) store.Write(o, false, store.Trash);
        store.RewritePhotos(false);
        return key;
    }

    /// <summary>Turn the lock off, putting everything back in clear text.</summary>
    public static void Disable(OrderStore store)
    {
        // Records must be read with the key before it is cleared.
        if (store.Key is null) throw new InvalidOperationException("locked");
        var orders = store.All();
        var deleted = store.Deleted();
        foreach (var o in orders) store.Write(o, true, null);
        foreach (var o in deleted) store.Write(o, true, store.Trash);
        store.RewritePhotos(true);
        // The lock files go only after everything is rewritten in clear text. If a rewrite throws,
        // the lock stays in place.
        File.Delete(PathIn(store.Root));
        File.Delete(BackupIn(store.Root));
        store.Key = null;
    }
}
