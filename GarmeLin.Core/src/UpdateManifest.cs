/*
 * Holds one update's version, file, size, SHA-256 digest, notes and signature. Its text properties
 * default to empty strings.
 */
namespace GarmeLin.Core;

public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string File { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Signature { get; set; } = "";
}
