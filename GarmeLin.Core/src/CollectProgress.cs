/*
 * Progress value: Done out of Total steps, plus the current Stage label.
 */
namespace GarmeLin.Core;

public sealed record CollectProgress(int Done, int Total, string Stage);
