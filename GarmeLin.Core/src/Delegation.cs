/*
 * Holds one link of a delegation chain, serialized as JSON: an agent key, its expiry and a
 * signature, with Parent pointing to the link above. A zero Version or MaxUnconfirmed and a null
 * Parent are left out when writing.
 */
using System.Text.Json.Serialization;

namespace GarmeLin.Core;

/// <summary>Делегация: ключ агента, его срок и подпись выше по цепочке.</summary>
public sealed class Delegation
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Version { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int MaxUnconfirmed { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Delegation? Parent { get; set; }

    public string PublicKey { get; set; } = "";
    public string ValidUntil { get; set; } = "";
    public string Signature { get; set; } = "";

    /// <summary>
    /// LicenseGate.ByRevokedKey looks this up among revoked keys, but only when Version is 2 or
    /// more.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string KeyId { get; set; } = "";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Role { get; set; } = "";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string AgentId { get; set; } = "";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Medium { get; set; } = "";
}
