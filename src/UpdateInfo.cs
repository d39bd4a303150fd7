using System.Text.Json.Serialization;

namespace TalkTerm;

/// <summary>
/// What the website's update.json says.
/// </summary>
public sealed class UpdateInfo
{
    /// <summary>
    /// Missing fields keep these defaults: empty strings, zero size and an empty notes list.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    /// <summary>
    /// 0 when absent, and the install dialog then omits the size.
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("released")]
    public string Released { get; set; } = "";

    /// <summary>
    /// An empty list makes the install dialog show its fallback text instead of notes.
    /// </summary>
    [JsonPropertyName("notes")]
    public List<string> Notes { get; set; } = new();

    /// <summary>Version with "v" and the ".0" patch trimmed for display.</summary>
    [JsonIgnore]
    public string DisplayVersion => Updater.Display(Updater.Parse(Version));
}
