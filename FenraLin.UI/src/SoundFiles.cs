using System.Collections.Generic;
using System.IO;
using System.Linq;
using NLayer;
using NVorbis;

namespace FenraLin.UI;

/// <summary>Samples read from a sound file: interleaved, -1 to 1.</summary>
internal sealed record Pcm(float[] Samples, int Rate, int Channels)
{
    public double Seconds => Samples.Length / (double)(Rate * Channels);
}

/// <summary>
/// The sound files themselves: reading WAV, MP3 and OGG (MP3 through NLayer, OGG through NVorbis),
/// writing 16-bit WAV, a level change, and the user's own sounds kept in <see cref="Sounds.CustomDir"/>.
/// </summary>
internal static class SoundFiles
{
    /// <summary>The kinds of file a sound of your own may be.</summary>
    public static readonly string[] Extensions = { ".wav", ".mp3", ".ogg" };

    /// <summary>References to the user's own sounds, by name.</summary>
    public static List<string> Custom() =>
        !Directory.Exists(Sounds.CustomDir) ? new()
        : Directory.GetFiles(Sounds.CustomDir, "*.wav").Select(f => "file:" + Path.GetFileName(f))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>A name made fit for a file or folder: characters no file system takes become _.</summary>
    public static string SafeName(string name)
    {
        var safe = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '/' or '\\' or ':' ? '_' : c).ToArray()).Trim().Trim('.');
        return safe.Length > 0 ? safe : "sound";
    }

    /// <summary>Keeps a copy of a sound file as a WAV of at most ten seconds, and returns its reference.</summary>
    public static string Import(string path)
    {
        var pcm = Decode(path);
        if (pcm.Seconds > 10) pcm = pcm with { Samples = pcm.Samples[..((int)(10 * pcm.Rate) * pcm.Channels)] };
        Directory.CreateDirectory(Sounds.CustomDir);
        var name = SafeName(Path.GetFileNameWithoutExtension(path)) + ".wav";
        File.WriteAllBytes(Path.Combine(Sounds.CustomDir, name), Encode(pcm, 1));
        return "file:" + name;
    }

    /// <summary>Reads a WAV, MP3 or OGG file; anything else is InvalidDataException.</summary>
    public static Pcm Decode(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        try
        {
            if (ext == ".mp3")
            {
                using var mp3 = new MpegFile(path);
                return new Pcm(ReadAll((b, n) => mp3.ReadSamples(b, 0, n)), mp3.SampleRate, mp3.Channels);
            }
            if (ext == ".ogg")
            {
                using var ogg = new VorbisReader(path);
                return new Pcm(ReadAll((b, n) => ogg.ReadSamples(b, 0, n)), ogg.SampleRate, ogg.Channels);
            }
        }
        catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException)
        {
            throw new InvalidDataException($"Can't read {Path.GetFileName(path)}: {ex.Message}");
        }
        return ReadWav(File.ReadAllBytes(path));
    }

    static float[] ReadAll(Func<float[], int, int> read)
    {
        var all = new List<float>();
        var buffer = new float[8192];
        int n;
        while ((n = read(buffer, buffer.Length)) > 0) all.AddRange(buffer.AsSpan(0, n).ToArray());
        if (all.Count == 0) throw new InvalidDataException("The file holds no sound.");
        return all.ToArray();
    }

    /// <summary>Reads a PCM (8, 16, 24 or 32 bit) or 32-bit float WAV.</summary>
    static Pcm ReadWav(byte[] wav)
    {
        if (wav.Length < 12 || System.Text.Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
            throw new InvalidDataException("Not a WAV, MP3 or OGG file.");
        int format = 0, channels = 0, rate = 0, bits = 0;
        for (var at = 12; at + 8 <= wav.Length;)
        {
            var id = System.Text.Encoding.ASCII.GetString(wav, at, 4);
            var size = BitConverter.ToInt32(wav, at + 4);
            var body = at + 8;
            if (size < 0 || body + size > wav.Length) size = wav.Length - body;
            if (id == "fmt " && size >= 16)
            {
                format = BitConverter.ToUInt16(wav, body);
                channels = BitConverter.ToUInt16(wav, body + 2);
                rate = BitConverter.ToInt32(wav, body + 4);
                bits = BitConverter.ToUInt16(wav, body + 14);
                // WAVE_FORMAT_EXTENSIBLE keeps the real format in its sub-format.
                if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(wav, body + 24);
            }
            else if (id == "data")
            {
                if (channels == 0 || rate == 0 || !(format == 1 && bits is 8 or 16 or 24 or 32 || format == 3 && bits == 32))
                    throw new InvalidDataException("Only PCM and float WAV files can be read.");
                var step = bits / 8;
                var samples = new float[size / step];
                for (var i = 0; i < samples.Length; i++)
                {
                    var p = body + i * step;
                    samples[i] = format == 3 ? BitConverter.ToSingle(wav, p) : bits switch
                    {
                        8 => (wav[p] - 128) / 128f,
                        16 => BitConverter.ToInt16(wav, p) / 32768f,
                        24 => (wav[p] | wav[p + 1] << 8 | (sbyte)wav[p + 2] << 16) / 8388608f,
                        _ => BitConverter.ToInt32(wav, p) / 2147483648f,
                    };
                }
                return new Pcm(samples, rate, channels);
            }
            // Chunks are padded to an even length.
            at = body + size + (size & 1);
        }
        throw new InvalidDataException("The WAV file has no sound data.");
    }

    /// <summary>A 16-bit PCM WAV of the samples, each multiplied by gain.</summary>
    public static byte[] Encode(Pcm pcm, double gain)
    {
        var data = pcm.Samples.Length * 2;
        using var ms = new MemoryStream(44 + data);
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + data); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)pcm.Channels); w.Write(pcm.Rate);
        w.Write(pcm.Rate * pcm.Channels * 2); w.Write((short)(pcm.Channels * 2)); w.Write((short)16);
        w.Write("data"u8); w.Write(data);
        foreach (var s in pcm.Samples) w.Write((short)Math.Clamp(s * gain * 32767, -32768, 32767));
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>A WAV brought to a level from 0 to 100 (100 leaves it as it is).</summary>
    public static byte[] AtVolume(byte[] wav, int volume) => volume >= 100 ? wav : Encode(ReadWav(wav), volume / 100.0);
}
