/*
 * Exception type that carries only a message, with no extra data.
 */
namespace GarmeLin.Core;

public sealed class Problem : Exception
{
    public Problem(string message) : base(message) { }
}
