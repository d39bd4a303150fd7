namespace TalkTerm;

using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

public static class Sounds
{
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int mciSendString(string command, StringBuilder? returnValue,
        int returnLength, nint callback);

    private static readonly string[] Extensions = [".mp3", ".wav"];

    /// <summary>Numbers the MCI aliases; this only grows.</summary>
    private static int _playCount;

    /// <summary>
    /// One queue and one worker for every sound. The worker simply works through the
    /// queue in arrival order.
    /// </summary>
    private static readonly BlockingCollection<Action> Queue = StartPlayer();

    /// <summary>
    /// One background thread runs all sounds in order, so sounds never overlap in the queue. A job
    /// that throws ends the foreach and with it the worker, so PlayNow catches its own errors.
    /// </summary>
    private static BlockingCollection<Action> StartPlayer()
    {
        var queue = new BlockingCollection<Action>();
        new Thread(() => { foreach (var job in queue.GetConsumingEnumerable()) job(); })
        { IsBackground = true, Name = "TalkTerm sounds" }.Start();
        return queue;
    }

    public static string Dir => Path.Combine(Settings.Dir, "Sounds");
    public const string DefaultPack = "Default";

    private static string[] Names(SoundEvent e) => e == SoundEvent.Connect
        ? ["connect", "connected"]
        : ["disconnect", "disconnected"];

    public static List<string> Packs()
    {
        // Listing rebuilds the Default pack first. If reading the folder fails, only Default is
        // offered.
        EnsureDefaultPack();
        try
        {
            return [.. Directory.GetDirectories(Dir).Select(Path.GetFileName)
                .OfType<string>().Select(n => n == DefaultPack ? "" : n)   // so "Default" sorts first
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .Select(n => n == "" ? DefaultPack : n)];
        }
        catch (Exception) { return [DefaultPack]; }
    }

    /// <summary>
    /// A pack is a folder holding the event's file. Either spelling finds it, so a sound
    /// pack with files named "connect" or "connected" plays without renaming anything.
    /// </summary>
    public static string? FindFile(string pack, SoundEvent e)
    {
        var folder = Path.Combine(Dir, pack);
        // Names are tried before extensions. So connect.mp3 wins over connect.wav, which wins over
        // connected.mp3.
        foreach (string name in Names(e))
            foreach (string ext in Extensions)
            {
                string file = Path.Combine(folder, name + ext);
                if (File.Exists(file)) return file;
            }
        return null;
    }

    /// <summary>
    /// Any one event's file is enough: a folder with only disconnect.wav counts as a pack.
    /// </summary>
    private static bool HasSounds(string folder)
        => Enum.GetValues<SoundEvent>().SelectMany(Names)
               .Any(n => Extensions.Any(x => File.Exists(Path.Combine(folder, n + x))));

    public const string MissingSoundsMessage =
        "That doesn't look like a sound pack. A sound pack needs connect.mp3 or disconnect.mp3 (WAV files work too).";

    /// <summary>
    /// Adds a pack from a folder the user picked: its sound files are copied into a new
    /// folder under its own name, made unique. Returns the pack's name.
    /// </summary>
    public static string AddFromFolder(string source)
    {
        if (!HasSounds(source))
            throw new InvalidDataException(MissingSoundsMessage);
        // Trimming the separator matters: for "C:\Packs\Beeps\" GetFileName would return "" and
        // not "Beeps".
        string name = UniqueName(Path.GetFileName(source.TrimEnd('\\', '/')));
        string folder = Path.Combine(Dir, name);
        Directory.CreateDirectory(folder);
        // Only top-level files are copied, and only .mp3 and .wav in any letter case. The target
        // folder is new, so File.Copy never meets an existing file.
        foreach (string file in Directory.GetFiles(source).Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        return name;
    }

    /// <summary>Extracts a .zip pack and adds it like a folder would.</summary>
    public static string AddFromZip(string zip)
    {
        // A fresh folder per call keeps two imports from mixing their files.
        string temp = Path.Combine(Path.GetTempPath(), "TalkTerm-pack-" + Guid.NewGuid().ToString("N"));
        try
        {
            System.IO.Compression.ZipFile.ExtractToDirectory(zip, temp);
            // A zip usually wraps its files in a folder; accept either layout.
            string root = HasSounds(temp) ? temp
                : Directory.GetDirectories(temp, "*", SearchOption.AllDirectories).FirstOrDefault(HasSounds)
                  ?? throw new InvalidDataException(MissingSoundsMessage);
            string name = UniqueName(Path.GetFileNameWithoutExtension(zip));
            string folder = Path.Combine(Dir, name);
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(root).Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            return name;
        }
        finally { try { Directory.Delete(temp, recursive: true); } catch (Exception) { } }
    }

    private static string UniqueName(string wanted)
    {
        Directory.CreateDirectory(Dir);
        // Characters that are not allowed in file names are dropped: "My:Pack" becomes "MyPack".
        string name = string.Concat(wanted.Split(Path.GetInvalidFileNameChars())).Trim();
        if (name.Length == 0) name = "Sound pack";
        string candidate = name;
        // Numbering starts at 2: "Beeps", then "Beeps 2", "Beeps 3".
        for (int n = 2; Directory.Exists(Path.Combine(Dir, candidate)); n++) candidate = $"{name} {n}";
        return candidate;
    }

    /// <summary>
    /// Plays on a worker thread, always: a sound must never stall the UI thread.
    /// Silent when the pack has no file for the event.
    /// </summary>
    public static void Play(string pack, SoundEvent e, int volume)
    {
        // Nothing is queued when the volume is zero or less, or when there is no pack.
        if (volume <= 0 || string.IsNullOrEmpty(pack)) return;
        Queue.Add(() => PlayNow(pack, e, volume));
    }

    /// <summary>Queued and played one at a time; see Queue.</summary>
    private static void PlayNow(string pack, SoundEvent e, int volume)
    {
        string? file = FindFile(pack, e);
        if (file is null) return;
        try
        {
            // _playCount is only touched on the worker thread, so it needs no lock. Closing the
            // previous alias keeps at most one open. On the first play tt0 was never opened, and
            // the result is ignored.
            mciSendString($"close tt{_playCount}", null, 0, 0);   // finished background sounds
            string alias = $"tt{++_playCount}";
            // The mpegvideo type lets one command open both MP3 and WAV. The quotes allow spaces
            // in the path. The alias number is used up even when opening fails.
            if (mciSendString($"open \"{file}\" type mpegvideo alias {alias}", null, 0, 0) != 0)
                return;
            // MCI volume runs 0 to 1000: a setting of 75 becomes 750.
            mciSendString($"setaudio {alias} volume to {Math.Clamp(volume, 0, 100) * 10}", null, 0, 0);
            mciSendString($"play {alias}", null, 0, 0);
        }
        catch (Exception ex) { Log.Error(ex, "PlayNow"); }
    }

    // ---- Making our own ----------------------------------------------------

    /// <summary>
    /// The default sounds, written into the Default folder whenever the packs are listed,
    /// so they can never be missing. A file is written only when it is missing or is
    /// still the old quiet version. Failures are ignored: a sound pack being hard to
    /// write is no reason to stop people connecting.
    /// </summary>
    public static void EnsureDefaultPack()
    {
        try
        {
            string folder = Path.Combine(Dir, DefaultPack);
            Directory.CreateDirectory(folder);
            WriteChime(Path.Combine(folder, "connect.wav"), RisingNotes);
            WriteChime(Path.Combine(folder, "disconnect.wav"), FallingNotes);
        }
        catch (Exception ex) { Log.Error(ex, "EnsureDefaultPack"); }
    }

    private static void WriteChime(string path, double[] notes)
    {
        // A file that is not our old quiet version is left alone: it is either
        // current already or one the user put there.
        if (File.Exists(path) && !File.ReadAllBytes(path).AsSpan().SequenceEqual(Chime(notes, loud: false))) return;
        byte[] beep = Chime(notes, loud: true);
        // A quiet version we made in the past still counts as ours to update.
        if (!File.Exists(path) || !File.ReadAllBytes(path).AsSpan().SequenceEqual(beep))
            File.WriteAllBytes(path, beep);
    }

    private static readonly double[] RisingNotes = [523.25, 659.25, 783.99];
    private static readonly double[] FallingNotes = [783.99, 659.25, 523.25];

    /// <summary>Small 16-bit WAV of a quick rising or falling three-note chime.</summary>
    private static byte[] Chime(double[] notes, bool loud)
    {
        if (loud) return ChimeLoud(notes);
        const int sample = 3969;   // 0.09s at 44.1 kHz
        // For three notes, n = 3 × 3969 + 5292 = 17199 samples, about 0.39 s. The last note rings
        // on through the 5292-sample tail.
        int n = sample * notes.Length + 5292;
        // Summed in, not overwritten: each note overlaps the next one.
        short[] data = new short[n];
        for (int i = 0; i < notes.Length; i++)
        {
            int start = i * sample;
            // Earlier notes last 7938 samples and overlap the next by 3969. The last runs to the
            // end: 17199 - 7938 = 9261 samples.
            int len = i == notes.Length - 1 ? n - start : sample * 2;   // each fades out on its own
            for (int t = 0; t < len && start + t < n; t++)
            {
                double x = t / 44100.0;
                // The envelope rises over 220.5 samples (5 ms), then decays.
                double env = Math.Min(1, t / 220.5) * Math.Exp(-x * 9);   // quick fade in/out, little click
                double v = Math.Sin(2 * Math.PI * notes[i] * x) * env * 0.35;
                // The clamp guards the sum of overlapping notes against leaving the short range.
                data[start + t] = (short)Math.Clamp(data[start + t] + v * 32767, short.MinValue, short.MaxValue);
            }
        }
        return Wav(data, n);
    }

    /// <summary>Mixes the notes and scales the mix to a peak of 0.95.</summary>
    private static byte[] ChimeLoud(double[] notes)
    {
        const int sample = 3969;   // 0.09s at 44.1 kHz
        int n = sample * notes.Length + 5292;
        // Overlapping notes are summed, then the mix is scaled to its peak.
        var mix = new double[n];
        for (int i = 0; i < notes.Length; i++)
        {
            int start = i * sample;
            int len = i == notes.Length - 1 ? n - start : sample * 2;   // each fades out on its own
            for (int t = 0; t < len && start + t < n; t++)
            {
                double x = t / 44100.0;
                double env = Math.Min(1, t / 220.5) * Math.Exp(-x * 6);   // quick fade in/out, little click
                mix[start + t] += Math.Sin(2 * Math.PI * notes[i] * x) * env;
            }
        }
        // mix has at least 5292 samples, so Max never sees an empty array. Without notes the peak
        // is 0 and the output is silence, not a division by zero.
        double peak = mix.Max(Math.Abs);
        double scale = peak > 0 ? 0.95 / peak : 0;
        var data = new short[n];
        // The largest sample is 0.95 × 32767 ≈ 31129, so no clamp is needed.
        for (int t = 0; t < n; t++) data[t] = (short)Math.Round(mix[t] * scale * 32767);
        return Wav(data, n);
    }

    /// <summary>The canonical 44-byte header plus 16-bit mono PCM.</summary>
    private static byte[] Wav(short[] data, int n)
    {
        using var mem = new MemoryStream();
        // The writer must be disposed (flushed) before ToArray. ToArray still works on the closed
        // stream.
        using (var w = new BinaryWriter(mem))
        {
            // The RIFF size is the file length minus 8: for 17199 samples, 36 + 34398 = 34434.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n * 2);
            w.Write(Encoding.ASCII.GetBytes("WAVE"));
            w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16);
            // PCM, mono, 44100 Hz, 88200 bytes per second.
            w.Write((short)1); w.Write((short)1); w.Write(44100); w.Write(44100 * 2);
            w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n * 2);
            foreach (short s in data) w.Write(s);
        }
        return mem.ToArray();
    }
}

/// <summary>The moments TalkTerm plays a sound for.</summary>
public enum SoundEvent
{
    Connect,
    Disconnect,
}
