namespace GarmeLin.Core;

/// <summary>Сводка о цепочке делегации.</summary>
public sealed record ChainInfo(string Role, string AgentId, string KeyId, string PublicKey, string ValidUntil, int MaxUnconfirmed);
