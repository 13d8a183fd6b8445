/*
 * Pushes a cabinet's queued events to the cloud in signed batches and applies what each reply
 * sends back. RunAsync takes up to Batch pending events and has Payload render them to a JSON
 * string. It signs that exact string with the cabinet key, posts both, and passes the accepted
 * ids, the rejected ids with reasons and the revoked flag to MarkSynced. Any delegation or state
 * object in the reply is handed to the cabinet. The loop stops on a short batch, a failure or 50
 * rounds, and the Result sums the counts over all rounds.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarmeLin.Core;

/// <summary>
/// Код кабинета шлёт накопленное в облако — сюда же приходят его
/// действия и его отзывы.
/// </summary>
public static class CabinetSync
{
    private static readonly JsonSerializerOptions Camel =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Events per request; a batch smaller than this also tells RunAsync that the queue is drained.
    /// </summary>
    public const int Batch = 200;

    /// <summary>
    /// Тело к подписи, ровно те строки, что уйдут в облако.  Casing
    /// не трогается: data ключи клиент задал сам.
    /// </summary>
    public static string Payload(OfflineCabinet cab, IReadOnlyList<CabinetEvent> events, DateTime nowUtc) =>
        new JsonObject
        {
            ["keyId"] = cab.KeyId,
            ["ts"] = nowUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
            ["events"] = new JsonArray([..events.Select(e => (JsonNode)new JsonObject
            {
                ["id"] = e.Id,
                ["keyId"] = e.KeyId,
                ["seq"] = e.Seq,
                ["at"] = e.At,
                ["type"] = e.Type,
                ["licenseId"] = e.LicenseId,
                ["medium"] = e.Medium,
                ["data"] = JsonSerializer.SerializeToNode(e.Data),
                ["signature"] = e.Signature
            })])
        }.ToJsonString();

    public sealed record Result(
        bool Ok,
        string? Error,
        int Accepted,
        int Rejected,
        bool Revoked,
        bool KeyRenewed,
        IReadOnlyList<string> Violations);

    /// <summary>
    /// Отправляет пачками по 200 до опустошения очереди, но не больше
    /// 50 раз за вызов: остаток доберёт следующий запуск.
    /// </summary>
    public static async Task<Result> RunAsync(
        OfflineCabinet cab, string baseUrl, HttpClient http, DateTime nowUtc,
        string? rootKey = null, CancellationToken ct = default)
    {
        // Nothing is signed or sent without a key and an unlocked cabinet; Revoked is then
        // reported from the cabinet's own flag.
        if (!cab.HasKey || !cab.Unlocked)
        {
            return new Result(false, "locked", 0, 0, cab.Revoked, false, []);
        }
        int acceptedCount = 0, rejectedCount = 0;
        bool keyRenewed = false;
        bool revoked = false;
        IReadOnlyList<string> violations = new List<string>();
        // 50 rounds of 200 events cap a single call at 10,000 events.
        for (int round = 0; round < 50; round++)
        {
            // An empty queue still produces a request with an empty events array, so state and
            // delegation are fetched even when there is nothing to send.
            var pending = cab.Pending(Batch);
            var payload = Payload(cab, pending, nowUtc);
            JsonNode? body;
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each round gets its own 30-second limit on top of the caller's token.
                cts.CancelAfter(TimeSpan.FromSeconds(30));
                using var r = await http.PostAsync(
                    $"{baseUrl}/api/v1/cabinet/sync",
                    new StringContent(
                        new JsonObject { ["payload"] = payload, ["sig"] = cab.SignPayload(payload) }.ToJsonString(),
                        Encoding.UTF8, "application/json"),
                    cts.Token);
                var text = await r.Content.ReadAsStringAsync(cts.Token);
                body = JsonNode.Parse(text);
                // On an error status the message is the reply's error field, or else the numeric
                // code such as "403"; counts from earlier rounds are kept.
                if (!r.IsSuccessStatusCode)
                {
                    return new(false, body?["error"]?.GetValue<string>() ?? ((int)r.StatusCode).ToString(CultureInfo.InvariantCulture), acceptedCount, rejectedCount, revoked, keyRenewed, violations);
                }
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // Timeouts, network errors and unparsable replies all end here as "offline"; only
                // cancellation through the caller's own token propagates.
                return new(false, "offline", acceptedCount, rejectedCount, revoked, keyRenewed, violations);
            }
            var accepted = body?["accepted"]?.AsArray().Select(x => x!.GetValue<string>()).ToList() ?? [];
            var rejected = body?["rejected"]?.AsArray().Select(x => (id: x!["id"]!.GetValue<string>(), reason: x["reason"]!.GetValue<string>())).ToList() ?? [];
            // This is overwritten each round, so the result reports the last reply's flag.
            revoked = body?["revoked"]?.GetValue<bool>() ?? false;
            cab.MarkSynced(accepted, rejected, revoked);
            acceptedCount += accepted.Count;
            rejectedCount += rejected.Count;
            if (body?["delegation"] is JsonObject delegNode)
            {
                var newDeleg = JsonSerializer.Deserialize<Delegation>(delegNode.ToJsonString());
                // KeyRenewed becomes true only when SetDelegation returns true for the new
                // delegation, given the current time and rootKey.
                if (newDeleg is not null && cab.SetDelegation(newDeleg, nowUtc, rootKey))
                {
                    keyRenewed = true;
                }
            }
            if (body?["state"] is JsonObject stateNode)
            {
                var st = JsonSerializer.Deserialize<CabinetState>(stateNode.ToJsonString());
                if (st is not null)
                {
                    // Violations keep their previous value when a reply carries no state.
                    cab.SetState(st); violations = st.Violations;
                }
            }
            // Exactly 200 pending events cause one more round, which sends an empty batch and then
            // stops.
            if (pending.Count < Batch)
            {
                break;
            }
        }
        return new(true, null, acceptedCount, rejectedCount, revoked, keyRenewed, violations);
    }
}
