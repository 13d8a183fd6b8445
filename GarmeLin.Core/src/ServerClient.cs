/*
 * Talks to the program's server in JSON: each public method builds a body, posts it through Call
 * to one /api/v1 path and turns the reply into an enum, a bool, a typed value or null. Master
 * calls go through AsMaster, which adds the license text and medium; client calls go through
 * AsClient, which stamps, signs and wraps the body; the rest call Call directly. Replies are read
 * by Get, As and Reply, so no connection, a timeout, a refusal and an unreadable body mostly end
 * in the same null, false or fallback value. Only the update download bypasses Call, fetching raw
 * bytes with a longer limit and checking them before SafeFile writes them.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarmeLin.Core;

/// <summary>
/// Клиент сервера программы: отправка данных, лицензия, пробный период, обновления,
/// связь клиента с мастером и биржа. Каждый вызов — один запрос JSON → JSON;
/// нет ответа — null (или Offline).
/// </summary>
public sealed class ServerClient
{
    /// <summary>
    /// Web defaults match JSON keys ignoring case and use camelCase, so a key such as "radiusKm"
    /// fills RadiusKm in the classes below; numbers sent as strings are read as well.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private readonly string _baseUrl;
    private readonly HttpClient _http;

    /// <summary>
    /// A passed HttpClient is used with its own settings; the per-call limits come from
    /// cancellation tokens, not from the client.
    /// </summary>
    public ServerClient(string baseUrl, HttpClient? http)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        // Each call sets its own time limit, so the shared client has none.
        _http = http ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// Reply fills these by matching the server's "error" text to a member name ignoring case, e.g.
    /// "expired" gives Expired; Offline covers no answer and any refusal whose text names no
    /// member.
    /// </summary>
    public enum LicenseReply { Ok, BadCode, Revoked, Expired, WrongMedium, Ended, Moved, NotSeat, Invalid, Offline }
    /// <summary>
    /// Same matching: "limit" gives Limit; "ok" sent as an error, or an unknown name, falls back to
    /// Offline, and Unknown comes only when the server says "unknown".
    /// </summary>
    public enum ClientReply { Ok, Limit, Unknown, Offline }

    /// <summary>Ответ по лицензии. Reason — причина отзыва или дата окончания (Ended).</summary>
    public sealed record LicenseResult(LicenseReply Reply, string LicenseJson = "", string? RenewalJson = null,
        string? Reason = null, Dictionary<string, string>? RevokedKeys = null, string? SeatsRejected = null);

    /// <summary>Сообщение переписки клиента с мастером. From — "client" или "master"; Closed — с прежним мастером.</summary>
    public sealed class ChatMessage
    {
        public string From { get; set; } = "";
        public DateTime At { get; set; }
        public string? Kind { get; set; }
        public string Text { get; set; } = "";
        public bool Closed { get; set; }
    }

    public sealed class MasterCheck
    {
        public DateTime At { get; set; }
        public JsonNode? Summary { get; set; }
        public string? Id { get; set; }
    }

    public sealed class MasterClient
    {
        public string Number { get; set; } = "";
        public int Unread { get; set; }
        public DateTime Since { get; set; }
        public DateTime LastSeen { get; set; }
        public string Version { get; set; } = "";
        public bool Notify { get; set; }
        public List<MasterCheck> Checks { get; set; } = [];
    }

    /// <summary>Скрыто после жалобы: когда и почему.</summary>
    public sealed class HiddenWhy
    {
        public DateTime At { get; set; }
        public string Reason { get; set; } = "";
    }

    /// <summary>Сообщение по заявке биржи. From — "client" или "tech"; Warn — просят предоплату или ссылку.</summary>
    public sealed class MarketNote
    {
        public string From { get; set; } = "";
        public string Text { get; set; } = "";
        public bool Warn { get; set; }
    }

    /// <summary>
    /// Filled by the Web options, so JSON keys such as "km" and "reviews" map to Km and Reviews.
    /// </summary>
    public sealed class MarketTech
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Place { get; set; } = "";
        public int Km { get; set; }
        /// <summary>
        /// Nullable, so a missing or null rating stays null instead of reading as zero.
        /// </summary>
        public double? Stars { get; set; }
        public int Reviews { get; set; }
        public List<string> Services { get; set; } = [];
        public bool Business { get; set; }
        public string? Impressum { get; set; }
    }

    public sealed class MarketOffer
    {
        public string Id { get; set; } = "";
        public string TechId { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Not nullable: a missing "price" reads as 0 here, while MarketOpenAsk keeps a missing
        /// price as null.
        /// </summary>
        public decimal Price { get; set; }
        public int Days { get; set; }
        public string Text { get; set; } = "";
        public bool Business { get; set; }
        public string? Impressum { get; set; }
    }

    public sealed class MarketAsk
    {
        public string Id { get; set; } = "";
        public string Service { get; set; } = "";
        public string Status { get; set; } = "";
        public string Text { get; set; } = "";
        public HiddenWhy? Hidden { get; set; }
        public HiddenWhy? ReviewHidden { get; set; }
        public List<MarketOffer> Offers { get; set; } = [];
    }

    public sealed class MarketProfile
    {
        public string Name { get; set; } = "";
        public string PostalCode { get; set; } = "";
        public int RadiusKm { get; set; }
        public bool Business { get; set; }
        public string? Impressum { get; set; }
        public bool Visible { get; set; }
        public List<string> Services { get; set; } = [];
        public HiddenWhy? Hidden { get; set; }
    }

    public sealed class MarketOpenAsk
    {
        public string Id { get; set; } = "";
        public string Service { get; set; } = "";
        public string Place { get; set; } = "";
        public int Km { get; set; }
        public string Text { get; set; } = "";
        public decimal? Price { get; set; }
        public string Until { get; set; } = "";
    }

    public sealed class MarketMyOffer
    {
        public string Request { get; set; } = "";
        public string Service { get; set; } = "";
        public string Place { get; set; } = "";
        public string Status { get; set; } = "";
        public bool Accepted { get; set; }
        public string Text { get; set; } = "";
        public decimal Price { get; set; }
        public int Days { get; set; }
    }

    /// <summary>Ответ сервера: Ok — код 2xx; Error — поле "error" тела отказа.</summary>
    private sealed record Answer(bool Ok, string? Error, JsonNode? Body);

    /// <summary>Один запрос POST /api/v1/{path}; null — нет связи или время вышло.</summary>
    private async Task<Answer?> Call(string path, JsonObject body, CancellationToken ct = default)
    {
        // A timeout, network error or any other failure returns null; the exception reaches the
        // caller only when the caller's own token is cancelled.
        try
        {
            // The linked source ends the request after 30 seconds or when the caller's token
            // fires, whichever comes first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            // PostAsync does not throw for 4xx or 5xx, so a refusal still reaches the body parse
            // and keeps its "error" text.
            using var r = await _http.PostAsync($"{_baseUrl}/api/v1/{path}",
                new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), cts.Token);
            var text = await r.Content.ReadAsStringAsync(cts.Token);
            JsonNode? j = null;
            // An empty or non-JSON body leaves j null, so the answer carries only the status, with
            // Error and Body null.
            try { j = JsonNode.Parse(text); } catch (JsonException) { }
            // Error is read only from an object body; an "error" value that is not a string makes
            // GetValue throw, and the catch turns that into null like a lost connection.
            return new(r.IsSuccessStatusCode, (j as JsonObject)?["error"]?.GetValue<string>(), j);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return null; }
    }

    /// <summary>Вызов мастера: ключ входа — текст лицензии и носитель.</summary>
    private Task<Answer?> AsMaster(string path, string lic, string medium, JsonObject? body = null)
    {
        // An empty object is made when no body is given; license and medium overwrite any fields
        // of those names already in it.
        body ??= [];
        body["license"] = lic;
        body["medium"] = medium;
        // No token is passed, so master calls are bounded only by Call's 30 seconds.
        return Call(path, body);
    }

    /// <summary>Вызов клиента: тело подписано ключом его паспорта и уходит строкой, как подписано.</summary>
    private Task<Answer?> AsClient(string path, ClientPassport p, JsonObject? body = null, CancellationToken ct = default)
    {
        // The caller's body is changed in place: client number, time and nonce are added to it
        // before signing.
        body ??= [];
        body["client"] = p.Number;
        // The round-trip "o" format of a UTC time gives ISO 8601 text ending in Z.
        body["ts"] = DateTime.UtcNow.ToString("o");
        // 16 random bytes become 32 lowercase hex characters, so two otherwise equal calls never
        // produce the same signed text.
        body["nonce"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // The body is serialized once and that same string is both signed as UTF-8 and sent;
        // sending the object itself could yield text differing from the signed bytes.
        var payload = body.ToJsonString();
        return Call(path, new() { ["payload"] = payload, ["sig"] = p.Sign(Encoding.UTF8.GetBytes(payload)) }, ct);
    }

    /// <summary>
    /// A null answer counts as failure, so methods returning bool cannot tell a refusal from no
    /// connection.
    /// </summary>
    private static bool Ok(Answer? a) => a?.Ok == true;

    /// <summary>Поле тела ответа (или всё тело) в нужном виде, удачен ответ или нет; иначе default.</summary>
    private static T? Get<T>(Answer? a, string? field = null)
    {
        // A null field reads the whole body; a named field is read only from an object body, and a
        // missing field or JSON null gives default. Conversion errors give default instead of
        // throwing, and failed answers are read too, which License uses for the reason and revoked
        // keys.
        try { return (field == null ? a?.Body : (a?.Body as JsonObject)?[field]) is { } n ? n.Deserialize<T>(Web) : default; }
        catch (Exception e) when (e is JsonException or InvalidOperationException or NotSupportedException) { return default; }
    }

    /// <summary>То же, только из удачного ответа.</summary>
    private static T? As<T>(Answer? a, string? field = null) => Ok(a) ? Get<T>(a, field) : default;

    /// <summary>Отказ сервера — по имени в поле "error" (без учёта регистра); нет связи или непонятный отказ — none.</summary>
    private static T Reply<T>(Answer? a, T ok, T none) where T : struct, Enum
        => a == null ? none : a.Ok ? ok : Enum.TryParse<T>(a.Error, true, out var r) && !r.Equals(ok) ? r : none;

    /// <summary>Списки отозванных ключей и отклонённых мест и причина приходят и с отказом.</summary>
    private static LicenseResult License(Answer? a) => new(Reply(a, LicenseReply.Ok, LicenseReply.Offline),
        As<string>(a, "license") ?? "", As<string>(a, "renewal"), Get<string>(a, "reason"),
        Get<Dictionary<string, string>>(a, "revokedKeys"), Get<string>(a, "seatsRejected"));

    // ---------------------------------------------------------------- отправка и лицензия

    /// <summary>Отправляет очередь по одному; принятое сервером удаляется, отказ остаётся в очереди,
    /// без связи отправка прекращается.</summary>
    public async Task SendOutboxAsync(Outbox box, string? licenseJson, CancellationToken ct)
    {
        // Files are sent one at a time in the order Files returns them, each waiting for the
        // previous reply.
        foreach (var f in box.Files())
        {
            // A file whose JSON is not an object is skipped and stays on disk.
            if (JsonNode.Parse(File.ReadAllText(f)) is not JsonObject item) continue;
            // The current license replaces any license field the item held; a null license is sent
            // as JSON null.
            item["license"] = licenseJson;
            var a = await Call("outbox", item, ct);
            // No answer stops the run, leaving this file and the later ones for the next call; a
            // refusal only moves on to the next file.
            if (a == null) return;
            // Only a 2xx deletes the file, so a refused item is sent again on every later run.
            if (a.Ok) File.Delete(f);
        }
    }

    /// <summary>
    /// License reads the answer: Reply picks the status, license and renewal come only from a 2xx,
    /// and reason, revokedKeys and seatsRejected are read from refusals too; no answer gives
    /// Offline with empty license text. A null medium or removable goes as JSON null.
    /// </summary>
    public async Task<LicenseResult> CheckinAsync(string licenseText, string deviceId, string version, string? mediumId,
        long counter, bool? removable, CancellationToken ct = default, bool weak = false)
        => License(await Call("license/checkin", new()
        {
            ["license"] = licenseText, ["device"] = deviceId, ["version"] = version, ["medium"] = mediumId,
            ["counter"] = counter, ["removable"] = removable, ["weak"] = weak,
        }, ct));

    /// <summary>
    /// Read the same way as CheckinAsync, so a refusal such as "moved" becomes Moved and no answer
    /// becomes Offline.
    /// </summary>
    public async Task<LicenseResult> PickupAsync(string mediumId, string deviceId, string version, CancellationToken ct)
        => License(await Call("license/pickup", new() { ["medium"] = mediumId, ["device"] = deviceId, ["version"] = version }, ct));

    /// <summary>
    /// Sends the code instead of license text; the reply is read by License exactly as for
    /// check-in.
    /// </summary>
    public async Task<LicenseResult> ActivateAsync(string code, string deviceId, string version, string? mediumId,
        bool? removable, CancellationToken ct = default, bool weak = false)
        => License(await Call("license/activate", new()
        {
            ["code"] = code, ["device"] = deviceId, ["version"] = version, ["medium"] = mediumId,
            ["removable"] = removable, ["weak"] = weak,
        }, ct));

    /// <summary>Начало пробного периода по данным сервера; null — нет ответа.</summary>
    public async Task<DateTime?> TrialAsync(string mediumId, string? machineId, string version, CancellationToken ct)
        => As<DateTime?>(await Call("trial", new() { ["medium"] = mediumId, ["machine"] = machineId, ["version"] = version }, ct), "start");

    public Task ForgetMachineAsync(string machineId, CancellationToken ct)
        => Call("trial/forget", new() { ["machine"] = machineId }, ct);

    /// <summary>
    /// No cancellation token here, so only Call's 30-second limit applies.
    /// </summary>
    public async Task<(string Url, string Token)?> GoogleStartAsync(string mediumId)
    {
        var a = await Call("google/start", new() { ["medium"] = mediumId });
        // Both url and token must be strings in a 2xx answer; if either is missing the whole
        // result is null.
        return As<string>(a, "url") is { } url && As<string>(a, "token") is { } token ? (url, token) : null;
    }

    /// <summary>"pending", "bound", "none" или "limit"; null — нет ответа.</summary>
    public async Task<string?> GooglePollAsync(string token)
        => As<string>(await Call("google/poll", new() { ["token"] = token }), "state");

    // ---------------------------------------------------------------- обновления

    public async Task<UpdateManifest?> LatestAsync(CancellationToken ct)
        => As<UpdateManifest>(await Call("update/latest", [], ct));

    /// <summary>
    /// Скачивает обновление в папку программы. Файл остаётся, только если совпали размер,
    /// SHA-256 и подпись описания корневым ключом; иначе null.
    /// </summary>
    public async Task<string?> DownloadAsync(UpdateManifest m, string appDir, CancellationToken ct)
    {
        // HTTP failures, including a non-success status, the time limit and file errors give null;
        // cancellation by the caller is rethrown.
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A separate ten-minute limit replaces Call's 30 seconds, since this request bypasses
            // Call and reads the whole file into memory.
            cts.CancelAfter(TimeSpan.FromMinutes(10));
            // m.File is escaped as one path segment, so a slash inside it becomes %2F and adds no
            // path level.
            var data = await _http.GetByteArrayAsync($"{_baseUrl}/api/v1/update/file/{Uri.EscapeDataString(m.File)}", cts.Token);
            // All three checks must pass: exact length, SHA-256 hex compared ignoring case because
            // ToHexString gives upper case, and the manifest signature against the root public
            // key.
            if (data.Length != m.Size
                || !string.Equals(Convert.ToHexString(SHA256.HashData(data)), m.Sha256, StringComparison.OrdinalIgnoreCase)
                || !Licensing.VerifySig(Updates.Bytes(m), m.Signature, Licensing.PublicKey))
                return null;
            // Written through SafeFile, so an earlier file at this path is replaced only after the
            // checked bytes are fully flushed.
            var path = Path.Combine(appDir, Updates.FileName);
            SafeFile.WriteBytes(path, data);
            return path;
        }
        catch (Exception e) when (!ct.IsCancellationRequested && e is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // ---------------------------------------------------------------- клиент и мастер

    public async Task<ClientReply> ClientRegisterAsync(ClientPassport p, string version, string lang)
        => Reply(await AsClient("client/register", p, new() { ["publicKey"] = p.PublicKey, ["version"] = version, ["lang"] = lang }), ClientReply.Ok, ClientReply.Offline);

    /// <summary>
    /// summaryJson is embedded as a JSON node, not a string, so invalid JSON throws here before any
    /// request; the gzip snapshot travels as base64.
    /// </summary>
    public async Task<ClientReply> ClientCheckAsync(ClientPassport p, string version, string summaryJson, byte[] snapshotGz, bool notifyMaster)
        => Reply(await AsClient("client/check", p, new()
        {
            ["version"] = version, ["summary"] = JsonNode.Parse(summaryJson), ["snapshot"] = Convert.ToBase64String(snapshotGz), ["notify"] = notifyMaster,
        }), ClientReply.Ok, ClientReply.Offline);

    /// <summary>Имя мастера по коду приглашения; null — не найден или нет связи.</summary>
    public async Task<string?> InviteInfoAsync(string code) => As<string>(await Call("client/invite", new() { ["code"] = code }), "master");

    /// <summary>
    /// Returns the master's name from a 2xx answer; a refusal and no connection both give null.
    /// </summary>
    public async Task<string?> ClientLinkAsync(ClientPassport p, string code) => As<string>(await AsClient("client/link", p, new() { ["code"] = code }), "master");

    public async Task<bool> ClientNotifyAsync(ClientPassport p, bool on) => Ok(await AsClient("client/notify", p, new() { ["on"] = on }));

    public async Task<List<ChatMessage>?> ClientMessagesAsync(ClientPassport p) => As<List<ChatMessage>>(await AsClient("client/messages", p), "messages");

    public async Task<ClientReply> ClientMessageAsync(ClientPassport p, string text, string? kind)
        => Reply(await AsClient("client/message", p, new() { ["text"] = text, ["kind"] = kind }), ClientReply.Ok, ClientReply.Offline);

    public async Task<bool> ClientForgetAsync(ClientPassport p) => Ok(await AsClient("client/forget", p));

    /// <summary>
    /// The only client call given a token; cancelling it rethrows from Call instead of returning
    /// null.
    /// </summary>
    public async Task<int?> ClientUnreadAsync(ClientPassport p, CancellationToken ct) => As<int?>(await AsClient("client/unread", p, null, ct), "unread");

    /// <summary>
    /// The invitation code comes back in "code"; null on refusal or no answer.
    /// </summary>
    public async Task<string?> MasterInviteAsync(string licenseText, string mediumId) => As<string>(await AsMaster("master/invite", licenseText, mediumId), "code");

    public async Task<List<MasterClient>?> MasterClientsAsync(string licenseText, string mediumId) => As<List<MasterClient>>(await AsMaster("master/clients", licenseText, mediumId), "clients");

    /// <summary>Снимок проверки клиента, сжатый gzip.</summary>
    public async Task<byte[]?> MasterCheckAsync(string licenseText, string mediumId, string checkId)
        => As<byte[]>(await AsMaster("master/check", licenseText, mediumId, new() { ["check"] = checkId }), "snapshot");

    /// <summary>
    /// The client number goes in the "client" field, beside the license and medium that AsMaster
    /// adds.
    /// </summary>
    public async Task<List<ChatMessage>?> MasterMessagesAsync(string lic, string medium, string clientNumber)
        => As<List<ChatMessage>>(await AsMaster("master/messages", lic, medium, new() { ["client"] = clientNumber }), "messages");

    public async Task<bool> MasterMessageAsync(string lic, string medium, string clientNumber, string text)
        => Ok(await AsMaster("master/message", lic, medium, new() { ["client"] = clientNumber, ["text"] = text }));

    // ---------------------------------------------------------------- биржа

    /// <summary>Место по индексу и мастера рядом; список null — индекс не найден или нет связи.</summary>
    public async Task<(string? Place, List<MarketTech>? List)> MarketNearbyAsync(string postcode, string? service)
    {
        // One answer feeds both parts and both are read only from a 2xx, so no answer or a refusal
        // gives (null, null).
        var a = await Call("market/nearby", new() { ["postcode"] = postcode, ["service"] = service });
        return (As<string>(a, "place"), As<List<MarketTech>>(a, "list"));
    }

    /// <summary>Номер поданной заявки; null — плохой индекс, нет связи или дневной предел.</summary>
    public async Task<string?> MarketRequestAsync(ClientPassport p, string service, string text, decimal? price, string postcode, string untilYmd)
        => As<string>(await AsClient("market/request", p, new()
        {
            ["service"] = service, ["text"] = text, ["price"] = price, ["postcode"] = postcode, ["until"] = untilYmd,
        }), "id");

    public async Task<List<MarketAsk>?> MarketMineAsync(ClientPassport p) => As<List<MarketAsk>>(await AsClient("market/mine", p), "requests");

    public async Task<List<MarketNote>?> MarketNotesClientAsync(ClientPassport p, string request, string techId)
        => As<List<MarketNote>>(await AsClient("market/notes", p, new() { ["request"] = request, ["tech"] = techId }), "notes");

    /// <summary>null — нет связи; иначе принял ли сервер сообщение.</summary>
    public async Task<bool?> MarketNoteClientAsync(ClientPassport p, string request, string techId, string text)
        => (await AsClient("market/note", p, new() { ["request"] = request, ["tech"] = techId, ["text"] = text }))?.Ok;

    /// <summary>decision — "accept" (с откликом offerId) или "done".</summary>
    public async Task<bool> MarketDecideAsync(ClientPassport p, string request, string decision, string offerId)
        => Ok(await AsClient("market/decide", p, new() { ["request"] = request, ["decision"] = decision, ["offer"] = offerId }));

    /// <summary>
    /// stars is sent as given, with no range check here.
    /// </summary>
    public async Task<bool> MarketReviewAsync(ClientPassport p, string request, int stars, string text)
        => Ok(await AsClient("market/review", p, new() { ["request"] = request, ["stars"] = stars, ["text"] = text }));

    /// <summary>Жалоба без имени автора; target — "profile" или "request".</summary>
    public async Task<bool> MarketComplaintAsync(string target, string id, string reason)
        => Ok(await Call("market/complaint", new() { ["target"] = target, ["id"] = id, ["reason"] = reason }));

    /// <summary>
    /// Services become a JSON array of strings; a null impressum is sent as JSON null.
    /// </summary>
    public async Task<bool> MarketProfileAsync(string lic, string medium, string name, bool business, string? impressum,
        string postcode, int radiusKm, List<string> services, bool visible)
        => Ok(await AsMaster("market/profile", lic, medium, new()
        {
            ["name"] = name, ["business"] = business, ["impressum"] = impressum, ["postalCode"] = postcode,
            ["radiusKm"] = radiusKm, ["services"] = new JsonArray([.. services.Select(s => (JsonNode)s)]), ["visible"] = visible,
        }));

    public async Task<MarketProfile?> MarketMyProfileAsync(string lic, string medium) => As<MarketProfile>(await AsMaster("market/profile/mine", lic, medium), "profile");

    public async Task<List<MarketOpenAsk>?> MarketOpenAsync(string lic, string medium) => As<List<MarketOpenAsk>>(await AsMaster("market/open", lic, medium), "requests");

    /// <summary>
    /// price is sent as a JSON number from the decimal, days as an integer.
    /// </summary>
    public async Task<bool> MarketRespondAsync(string lic, string medium, string request, decimal price, int days, string text)
        => Ok(await AsMaster("market/respond", lic, medium, new() { ["request"] = request, ["price"] = price, ["days"] = days, ["text"] = text }));

    public async Task<List<MarketMyOffer>?> MarketMyOffersAsync(string lic, string medium) => As<List<MarketMyOffer>>(await AsMaster("market/offers", lic, medium), "offers");

    public async Task<List<MarketNote>?> MarketNotesTechAsync(string lic, string medium, string request)
        => As<List<MarketNote>>(await AsMaster("market/tech/notes", lic, medium, new() { ["request"] = request }), "notes");

    /// <summary>
    /// ?.Ok gives three outcomes: null for no answer, false for a refusal, true when the server
    /// accepts the message.
    /// </summary>
    public async Task<bool?> MarketNoteTechAsync(string lic, string medium, string request, string text)
        => (await AsMaster("market/tech/note", lic, medium, new() { ["request"] = request, ["text"] = text }))?.Ok;
}
