using System.Security.Cryptography;
using System.Text.Json;

namespace TalkTerm;

/// <summary>
/// Checks nordatia.net for a newer TalkTerm and downloads it. update.json there describes the
/// newest version (UpdateInfo).
/// </summary>
public static class Updater
{
    public const string InfoUrl = "https://nordatia.net/talkterm/update.json";

    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        HttpClient client = new() { Timeout = TimeSpan.FromSeconds(60) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("TalkTerm/" + CurrentDisplay);
        return client;
    }

    /// <summary>What update.json offers when it is newer than this program and not the skipped version, else null.</summary>
    public static async Task<UpdateInfo?> CheckAsync(string skippedVersion = "")
    {
        using var resp = await Http.GetAsync(InfoUrl);
        EnsureSuccess(resp);
        var info = JsonSerializer.Deserialize<UpdateInfo>(await resp.Content.ReadAsStringAsync())
                   ?? throw new JsonException("update.json is empty.");
        return IsNewer(info, skippedVersion) ? info : null;
    }

    public static bool IsNewer(UpdateInfo info, string skippedVersion = "") =>
        Parse(info.Version) > Parse(CurrentDisplay) && info.Version != skippedVersion;

    /// <summary>
    /// Downloads info.Url into the temp folder, reporting 0-100 percent, and checks it against
    /// info.Size and info.Sha256. Returns the file's path; a damaged or cancelled download leaves
    /// no file behind.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<int> progress, CancellationToken token)
    {
        using var resp = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, token);
        EnsureSuccess(resp);
        long total = resp.Content.Headers.ContentLength ?? info.Size;
        string name = Path.GetFileName(new Uri(info.Url).LocalPath);
        string path = Path.Combine(Path.GetTempPath(), name.Length > 0 ? name : "TalkTerm-setup.exe");
        try
        {
            long done = 0;
            byte[] hash;
            using (var source = await resp.Content.ReadAsStreamAsync())
            using (var file = File.Create(path))
            using (var sha = SHA256.Create())
            {
                var buffer = new byte[81920];
                int n;
                while ((n = await source.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    await file.WriteAsync(buffer, 0, n, token);
                    sha.TransformBlock(buffer, 0, n, null, 0);
                    done += n;
                    if (total > 0) progress.Report((int)Math.Min(100, done * 100 / total));
                }
                sha.TransformFinalBlock(buffer, 0, 0);
                hash = sha.Hash!;
            }
            string hex = string.Concat(hash.Select(b => b.ToString("x2")));
            if ((info.Size > 0 && done != info.Size) ||
                (info.Sha256.Length > 0 && !hex.Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("The downloaded update was damaged. Nothing was installed; try again later.");
            progress.Report(100);
            return path;
        }
        catch (Exception)
        {
            try { File.Delete(path); } catch (Exception) { }
            throw;
        }
    }

    /// <summary>Like EnsureSuccessStatusCode, and records the status for UpdateErrors.</summary>
    private static void EnsureSuccess(HttpResponseMessage resp)
    {
        if (resp.IsSuccessStatusCode) return;
        var ex = new HttpRequestException($"The website answered {(int)resp.StatusCode} {resp.ReasonPhrase}.");
        ex.Data["StatusCode"] = resp.StatusCode;
        throw ex;
    }

    /// <summary>
    /// "v1.2.0" or "1.10.3" as a Version, with a missing patch as 0 so that 1.2 and 1.2.0 are equal;
    /// text that isn't a version gives 0.0.0.
    /// </summary>
    public static Version Parse(string text) =>
        Version.TryParse(text.Trim().TrimStart('v', 'V'), out var v) ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0)) : new Version(0, 0, 0);

    /// <summary>Major.minor, with the patch only when it isn't 0: 1.2.0 shows as 1.2.</summary>
    public static string Display(Version v) => v.Build > 0 ? $"{v.Major}.{v.Minor}.{v.Build}" : $"{v.Major}.{v.Minor}";

    /// <summary>This program's own version, for showing.</summary>
    public static string CurrentDisplay => Display(typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0));
}

/// <summary>
/// net48's HttpRequestException has no StatusCode. Updater records the status that failed in the
/// exception's Data, and this reads it back for UpdateErrors.
/// </summary>
internal static class HttpRequestExceptionStatus
{
    extension(HttpRequestException ex)
    {
        public System.Net.HttpStatusCode? StatusCode => ex.Data["StatusCode"] as System.Net.HttpStatusCode?;
    }
}
