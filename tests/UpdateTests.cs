/*
 * Runs Updater and Feedback against the local HTTPS site started by Site: the update check, the
 * verified download, plain-language errors and feedback sending. Each test starts its own Site and
 * disposes it before it ends. The last feedback call therefore runs with no site listening.
 */
using System.Net.Http;
using System.Security.Cryptography;
using Xunit;

namespace TalkTerm.Tests;

public class UpdateTests
{
    /// <summary>
    /// Report adds each value to the list as soon as it is called, so seen holds every percentage
    /// the download reported.
    /// </summary>
    sealed class Progress(List<int> seen) : IProgress<int>
    {
        public void Report(int value) => seen.Add(value);
    }

    [Fact]
    public async Task TheCheckOffersANewerVersion_NotTheSameOrASkippedOne()
    {
        using var site = new Site("9.9.0");
        var info = await Updater.CheckAsync();
        // Version 9.9.0 displays as 9.9. Skipping exactly that version gives null, and v1.0.0 is
        // not reported as newer.
        Assert.Equal(("9.9.0", "9.9", "https://nordatia.net/talkterm/TalkTerm-setup.exe"), (info!.Version, info.DisplayVersion, info.Url));
        Assert.Null(await Updater.CheckAsync(skippedVersion: "9.9.0"));
        Assert.False(Updater.IsNewer(new UpdateInfo { Version = "v1.0.0" }));
    }

    [Fact]
    public async Task DownloadIsCheckedAgainstSizeAndSha256_AndCanBeCancelled()
    {
        using var site = new Site();
        var info = (await Updater.CheckAsync())!;
        var seen = new List<int>();
        string path = await Updater.DownloadAsync(info, new Progress(seen), CancellationToken.None);
        Assert.Equal(100, seen[^1]);
        // The last report is 100, and the file's SHA-256 in lowercase hex matches info.Sha256.
        Assert.Equal(info.Sha256, string.Concat(SHA256.Create().ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2"))));
        File.Delete(path);

        info.Sha256 = new string('0', 64);
        // With a hash that can't match, the download throws InvalidDataException mentioning damage
        // and removes its file.
        var damaged = await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(info, new Progress([]), CancellationToken.None));
        Assert.Contains("damaged", damaged.Message);
        Assert.False(File.Exists(path));

        using var cancel = new CancellationTokenSource();
        cancel.Cancel();
        // An already-cancelled token throws and leaves no file behind.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Updater.DownloadAsync(info, new Progress([]), cancel.Token));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task AMissingUpdateFileIsExplainedInPlainWords()
    {
        using var site = new Site();
        var missing = new UpdateInfo { Version = "9.9.0", Url = "https://nordatia.net/talkterm/missing.exe" };
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => Updater.DownloadAsync(missing, new Progress([]), CancellationToken.None));
        // Friendly turns the failed request for a missing file into a message for the user.
        Assert.Equal("The update isn't on the website yet. Try again later.", UpdateErrors.Friendly(ex));
    }

    [Fact]
    public async Task FeedbackIsSentOrItsFailureExplained()
    {
        using (var site = new Site())
        {
            // Null means the feedback was sent, and the site appends the message as JSON to
            // feedback.jsonl in its data folder. An empty email returns a message naming the
            // missing field.
            Assert.Null(await Feedback.SendAsync(FeedbackKind.Problem, "Ann", "ann@example.com", "It broke.", "the log", "the error"));
            Assert.Contains("\"message\": \"It broke.\"", File.ReadAllText(Path.Combine(Site.Data, "feedback.jsonl")));
            Assert.Equal("Please fill in: email.", await Feedback.SendAsync(FeedbackKind.Comment, "Ann", "", "Hi", "", ""));
        }
        using (var site = new Site(noFeedback: true))
            Assert.Equal("Feedback can't be received on the website yet. Please try again later.",
                await Feedback.SendAsync(FeedbackKind.Comment, "Ann", "ann@example.com", "Hi", "", ""));
        // By now no site is listening, so the send returns a message saying the host couldn't be
        // reached.
        Assert.Equal("TalkTerm couldn't reach dougoliver.example. Check your internet connection and try again.",
            await Feedback.SendAsync(FeedbackKind.Comment, "Ann", "ann@example.com", "Hi", "", ""));
    }
}
