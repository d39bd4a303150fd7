/*
 * Round-trips servers and preferences through Settings' JSON files, exercises CredentialStore, and
 * checks Updater's version parsing and display. The assembly attribute runs all test classes in
 * this project one at a time, so tests sharing the settings folder, the key folder and the local
 * server never overlap.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalkTerm.Tests;

public class SettingsTests
{
    [Fact]
    public void ServersSavedAsTheWindowDoesComeBack_AndADamagedFileGivesNone()
    {
        var servers = new List<ServerProfile> { new() { Name = "Web", Host = "web.example", Port = 2200, User = "ann", KeyFile = "/k" } };
        Settings.SaveServers(servers);
        var back = Settings.LoadServers();
        // A profile's ToString gives its Name.
        Assert.Equal("Web", Assert.Single(back).ToString());
        Assert.Equal(("web.example", 2200, "ann", "/k"), (back[0].Host, back[0].Port, back[0].User, back[0].KeyFile));

        // A cut-off servers.json loads as an empty list rather than throwing.
        File.WriteAllText(Path.Combine(Settings.Dir, "servers.json"), "[{\"Name\": ");
        Assert.Empty(Settings.LoadServers());
    }

    [Fact]
    public void PreferencesRoundTripWithEnumNamesAsText()
    {
        var prefs = new Preferences { Reading = ReadingMode.LastLine, CloseButton = CloseAction.Tray, EditCommand = EditCommandTarget.Nano, SoundVolume = 40 };
        Settings.SavePreferences(prefs);
        string text = File.ReadAllText(Path.Combine(Settings.Dir, "preferences.json"));
        // Enum values are stored by name, not by number.
        Assert.Contains("\"LastLine\"", text);
        Assert.Contains("\"Tray\"", text);
        var back = Settings.LoadPreferences();
        Assert.Equal((ReadingMode.LastLine, CloseAction.Tray, EditCommandTarget.Nano, 40),
            (back.Reading, back.CloseButton, back.EditCommand, back.SoundVolume));
    }

    [Fact]
    public void CredentialStoreSavesReadsAndDeletes()
    {
        var target = new ServerProfile { Host = "h", User = "u" }.CredentialTarget;
        Assert.Null(CredentialStore.Read(target));
        // The password includes a non-ASCII letter and a space, and it must come back unchanged.
        CredentialStore.Save(target, "u", "pä55 word");
        Assert.Equal("pä55 word", CredentialStore.Read(target));
        // Saving again for the same target replaces the password.
        CredentialStore.Save(target, "u", "second");
        Assert.Equal("second", CredentialStore.Read(target));
        // Delete reports whether a credential was there, so the second call returns false.
        Assert.True(CredentialStore.Delete(target));
        Assert.False(CredentialStore.Exists(target));
        Assert.False(CredentialStore.Delete(target));
    }

    [Fact]
    public void UpdaterParsesAndShowsVersions()
    {
        // A leading v and a trailing .0 are dropped for display. Parts compare as numbers, so 1.9
        // is below 1.10.
        Assert.Equal("1.2", Updater.Display(Updater.Parse("v1.2.0")));
        Assert.Equal("1.10.3", Updater.Display(Updater.Parse("1.10.3")));
        Assert.True(Updater.Parse("1.9") < Updater.Parse("1.10"));
    }
}
