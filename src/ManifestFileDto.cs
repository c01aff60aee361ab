using System.Text.Json.Serialization;

namespace Quaravio.Updater;

/// <summary>
/// One manifest entry: the path relative to the client folder, its size in bytes and its
/// SHA-256 in lowercase hex.
/// </summary>
internal sealed class ManifestFileDto
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";
}
