/*
 * Covers sound packs: the Default pack, how FindFile chooses a file for an event, adding packs
 * from folders and zips, and playing through the sound device. Folder writes each named file, with
 * its own name as content, into a fresh temporary directory named Beeps. Packs added from it are
 * therefore named Beeps.
 */
using System.IO.Compression;
using Xunit;

namespace TalkTerm.Tests;

public class SoundsTests
{
    static string Folder(params string[] files)
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Beeps");
        Directory.CreateDirectory(dir);
        foreach (var f in files) File.WriteAllText(Path.Combine(dir, f), f);
        return dir;
    }

    [Fact]
    public void DefaultPackIsWrittenAndListedFirst()
    {
        // A pack whose name sorts before Default is still listed after it.
        Directory.CreateDirectory(Path.Combine(Sounds.Dir, "Aardvark"));
        var packs = Sounds.Packs();
        Assert.Equal("Default", packs[0]);
        Assert.Contains("Aardvark", packs);
        Assert.EndsWith("connect.wav", Sounds.FindFile("Default", SoundEvent.Connect));
        Assert.EndsWith("disconnect.wav", Sounds.FindFile("Default", SoundEvent.Disconnect));
    }

    [Fact]
    public void FindFileTriesNamesBeforeExtensions()
    {
        // FindFile prefers connect.mp3, then connect.wav, then connected.mp3. Deleting each file
        // in turn shows that order, and with nothing matching disconnect the result is null.
        string name = Sounds.AddFromFolder(Folder("connected.mp3", "connect.wav", "connect.mp3"));
        Assert.EndsWith("connect.mp3", Sounds.FindFile(name, SoundEvent.Connect));
        File.Delete(Path.Combine(Sounds.Dir, name, "connect.mp3"));
        Assert.EndsWith("connect.wav", Sounds.FindFile(name, SoundEvent.Connect));
        File.Delete(Path.Combine(Sounds.Dir, name, "connect.wav"));
        Assert.EndsWith("connected.mp3", Sounds.FindFile(name, SoundEvent.Connect));
        Assert.Null(Sounds.FindFile(name, SoundEvent.Disconnect));
    }

    [Fact]
    public void PacksAreAddedFromFoldersAndZips_UnderUniqueNames()
    {
        // The sounds folder is cleared so that unique naming starts with no existing packs.
        if (Directory.Exists(Sounds.Dir)) Directory.Delete(Sounds.Dir, true);
        string folder = Folder("disconnect.wav", "notes.txt");
        Assert.Equal("Beeps", Sounds.AddFromFolder(folder));
        // Only sound files are copied into the pack, so notes.txt is left behind.
        Assert.Equal(["disconnect.wav"], Directory.GetFiles(Path.Combine(Sounds.Dir, "Beeps")).Select(Path.GetFileName));

        string zip = Path.Combine(Folder(), "Beeps.zip");
        // The zip holds a top folder named Beeps, so this second pack with that name becomes Beeps
        // 2.
        ZipFile.CreateFromDirectory(Path.GetDirectoryName(folder)!, zip, CompressionLevel.Fastest, includeBaseDirectory: true);
        Assert.Equal("Beeps 2", Sounds.AddFromZip(zip));
        Assert.True(File.Exists(Path.Combine(Sounds.Dir, "Beeps 2", "disconnect.wav")));

        // A folder without any sound file is refused with InvalidDataException carrying
        // Sounds.MissingSoundsMessage.
        var refused = Assert.Throws<InvalidDataException>(() => Sounds.AddFromFolder(Folder("readme.txt")));
        Assert.Equal(Sounds.MissingSoundsMessage, refused.Message);
    }

    [Fact]
    public void PlayReachesTheSoundDeviceWithTheChosenVolume()
    {
        string log = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".local/share/talkterm-stubs/sounds.log");
        Sounds.EnsureDefaultPack();
        // Volume 40 shows up in the device log as 400 next to the played file.
        Sounds.Play("Default", SoundEvent.Disconnect, 40);
        Server.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("disconnect.wav\" volume 400"));
    }
}
