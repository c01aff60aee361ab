using System.Text.Json.Serialization;

namespace Quaravio.Updater;

/// <summary>
/// The update server's manifest.json: the patch version and the files of the client.
/// </summary>
internal sealed class ManifestDto
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    // A missing or null list reads as empty, which RunUpdateAsync reports as "no files".
    [JsonPropertyName("files")]
    public List<ManifestFileDto> Files { get; set => field = value ?? []; } = [];
}
