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
