/*
 * Sends signed requests to the server's cabinet call endpoint and keeps an encrypted on-disk cache
 * of reply bodies for each key id. CallAsync wraps method, path and optional body in an envelope
 * with key id, timestamp and random nonce, has the cabinet sign it, and turns any failure into
 * null. Save and Load share one path layout and file format, so Load succeeds only with the same
 * cache secret and entry name Save used. ErrorOf extracts a readable message from a reply.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GarmeLin.Core;

/// <summary>
/// Cabinet: a signed call to the server (/api/v1/cabinet/call) and an encrypted
/// cache of replies on disk.
/// </summary>
public sealed class CabinetApi
{
    private readonly string _baseUrl;
    private readonly HttpClient _http;

    public CabinetApi(string baseUrl, HttpClient http)
    {
        _baseUrl = baseUrl;
        _http = http;
    }

    public sealed record Reply(int Status, string ContentType, string Body);
    public sealed record Cached(DateTime AtUtc, string Body);

    public async Task<Reply?> CallAsync(OfflineCabinet cab, string method, string path,
        JsonNode? body, DateTime nowUtc, CancellationToken ct = default)
    {
        // A locked cabinet or empty key id gives the same null as a failed request.
        if (!cab.Unlocked || cab.KeyId.Length == 0) return null;
        JsonObject env = new()
        {
            ["keyId"] = cab.KeyId,
            ["ts"] = nowUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
            ["nonce"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            ["method"] = method,
            ["path"] = path,
        };
        if (body is not null) env["body"] = body;
        // The envelope is serialized once, and that exact string is both signed and sent as the
        // payload field, so signature and payload text match byte for byte.
        string payload = env.ToJsonString();
        JsonObject wrap = new() { ["payload"] = payload, ["sig"] = cab.SignPayload(payload) };
        try
        {
            using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 15-second limit is added on top of the caller's token; cancellation by either
            // throws, and the catch below turns that into null.
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            using HttpResponseMessage resp = await _http.PostAsync(
                _baseUrl + "/api/v1/cabinet/call",
                new StringContent(wrap.ToJsonString(), Encoding.UTF8, "application/json"),
                cts.Token);
            string text = await resp.Content.ReadAsStringAsync(cts.Token);
            // A non-success HTTP status returns that status with the raw response text and an
            // empty content type.
            if (!resp.IsSuccessStatusCode) return new Reply((int)resp.StatusCode, "", text);
            // A missing field becomes 0 or an empty string; a field of the wrong type makes
            // GetValue throw, which also yields null.
            JsonNode? j = JsonNode.Parse(text);
            return new Reply(
                j?["status"]?.GetValue<int>() ?? 0,
                j?["contentType"]?.GetValue<string>() ?? "",
                j?["body"]?.GetValue<string>() ?? "");
        }
        catch { return null; }
    }

    /// <summary>
    /// Each KeyId gets its own directory, so entries under different keys never share a file.
    /// </summary>
    private static string CachePath(string appDir, OfflineCabinet cab, string name)
        => Path.Combine(appDir, "kabinet", "kesh", cab.KeyId, name + ".bin");

    /// <summary>
    /// Saves a reply to the cache, encrypted with AES-GCM (nonce, tag, ciphertext);
    /// the entry name serves as associated data. Does nothing without a cache key.
    /// </summary>
    public static void Save(string appDir, OfflineCabinet cab, string name,
        string body, DateTime nowUtc)
    {
        byte[]? secret = cab.CacheSecret();
        if (secret is null || cab.KeyId.Length == 0) return;
        try
        {
            byte[] data = Encoding.UTF8.GetBytes(new JsonObject
            {
                ["at"] = nowUtc.ToString("o"),
                ["body"] = body,
            }.ToJsonString());
            // A fresh random 12-byte nonce is drawn on every save.
            byte[] nonce = RandomNumberGenerator.GetBytes(12);
            byte[] cipher = new byte[data.Length];
            byte[] tag = new byte[16];
            using (AesGcm g = new(secret, 16))
                g.Encrypt(nonce, data, cipher, tag, Encoding.UTF8.GetBytes(name));
            string path = CachePath(appDir, cab, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // File layout: bytes 0 to 11 nonce, 12 to 27 tag, 28 onward ciphertext; Load slices it
            // in the same order.
            SafeFile.WriteBytes(path, [.. nonce, .. tag, .. cipher]);
        }
        catch { /* the cache is optional */ }
    }

    /// <summary>Reads and verifies a cache entry; returns null on any error.</summary>
    public static Cached? Load(string appDir, OfflineCabinet cab, string name)
    {
        byte[]? secret = cab.CacheSecret();
        if (secret is null || cab.KeyId.Length == 0) return null;
        try
        {
            byte[] raw = System.IO.File.ReadAllBytes(CachePath(appDir, cab, name));
            // 28 is the 12-byte nonce plus the 16-byte tag; a shorter file cannot hold that
            // header.
            if (raw.Length < 28) return null;
            byte[] nonce = raw.AsSpan(0, 12).ToArray();
            byte[] tag = raw.AsSpan(12, 16).ToArray();
            byte[] cipher = raw[28..];
            byte[] data = new byte[cipher.Length];
            using (AesGcm g = new(secret, 16))
                g.Decrypt(nonce, cipher, tag, data, Encoding.UTF8.GetBytes(name));
            JsonNode? j = JsonNode.Parse(data);
            string? at = j?["at"]?.GetValue<string>();
            string? jb = j?["body"]?.GetValue<string>();
            return at is not null && jb is not null
                ? new(DateTime.Parse(at, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind).ToUniversalTime(), jb)
                : null;
        }
        catch { return null; }
    }

    /// <summary>The error message from the reply body, otherwise the numeric status.</summary>
    public static string ErrorOf(Reply r)
    {
        try
        {
            // A body that is not JSON or lacks a string error falls back to the status, so a 404
            // gives "404".
            string? e = JsonNode.Parse(r.Body)?["error"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(e)) return e;
        }
        catch { }
        return r.Status.ToString(CultureInfo.InvariantCulture);
    }
}
