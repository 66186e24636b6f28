/*
 * Feeds hand-built WAV files to BootAudio's private LoadWav through reflection and compares the
 * decoded samples, or a null refusal, with expected values. A scripted run also checks the radio's
 * on and off cues.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Examination.Tests;

public class SoundTests
{
    // A PCM WAV of the given format holding the samples as raw little-endian bytes.
    internal static byte[] Wav(int channels, int rate, int bits, byte[] data, int format = 1)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // The RIFF size counts everything after its own 8 bytes: the 36 remaining header bytes
        // plus the data.
        w.Write("RIFF".ToCharArray()); w.Write(36 + data.Length); w.Write("WAVE".ToCharArray());
        w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)format); w.Write((short)channels);
        // Byte rate and block align follow from the format. For example, 2 channels of 16 bits at
        // 1000 Hz give 4000 and 4.
        w.Write(rate); w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write((short)bits);
        w.Write("data".ToCharArray()); w.Write(data.Length); w.Write(data);
        return ms.ToArray();
    }

    static AudioClip Load(byte[] bytes)
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, bytes);
        var load = typeof(BootAudio).GetMethod("LoadWav", BindingFlags.NonPublic | BindingFlags.Static);
        // LoadWav takes a clip name and a file path. A refused file comes back as null, which the
        // cast passes through.
        return (AudioClip)load.Invoke(null, new object[] { "test", path });
    }

    static float[] Samples(AudioClip clip)
    {
        // GetData fills interleaved values, so the buffer holds samples (frames per channel) times
        // channels.
        var data = new float[clip.samples * clip.channels];
        clip.GetData(data, 0);
        return data;
    }

    [Fact]
    public void PcmOf8And16And24BitsIsReadAsSamplesBetweenMinusOneAndOne()
    {
        // 8-bit is unsigned around 128, so (b - 128) / 128 turns 0, 128, 255 and 192 into -1, 0,
        // 127/128 and 0.5. Four samples at 8000 Hz last 0.0005 s.
        var c8 = Load(Wav(1, 8000, 8, new byte[] { 0, 128, 255, 192 }));
        Assert.Equal(new[] { -1f, 0f, 127 / 128f, 0.5f }, Samples(c8));
        Assert.Equal(0.0005f, c8.length, 5);

        // Signed little-endian 16-bit values are divided by 32768, so 0x8000 gives -1 and 0x4000
        // gives 0.5. Eight bytes over 2 channels make 2 frames.
        var c16 = Load(Wav(2, 1000, 16, new byte[] { 0x00, 0x80, 0x00, 0x40, 0xFF, 0x7F, 0x00, 0x00 }));
        Assert.Equal(2, c16.channels);
        Assert.Equal(2, c16.samples);
        Assert.Equal(new[] { -1f, 0.5f, 32767 / 32768f, 0f }, Samples(c16));

        var c24 = Load(Wav(1, 1000, 24, new byte[] { 0x00, 0x00, 0x80, 0x00, 0x00, 0x40 }));
        Assert.Equal(new[] { -1f, 0.5f }, Samples(c24));
    }

    [Fact]
    public void NotRiffCompressedAndOddFormatsAreRefused()
    {
        var riff = Wav(1, 8000, 16, new byte[100]);
        var notRiff = (byte[])riff.Clone();
        notRiff[0] = (byte)'X';
        Assert.Null(Load(notRiff));
        // Format 3 is not PCM. The 120-byte bodies split evenly into frames, so the refusals come
        // from the channel count or the 12-bit depth alone.
        Assert.Null(Load(Wav(1, 8000, 16, new byte[100], format: 3)));
        Assert.Null(Load(Wav(3, 8000, 16, new byte[120])));
        Assert.Null(Load(Wav(1, 8000, 12, new byte[120])));
    }

    [Fact]
    public void TheRadioPlaysItsCuesFromTheSoundsFolder()
    {
        var run = GameRun.Play("set Examination/RADIO true\nset Examination/RADIO true\nset Examination/RADIO false\n", dir =>
        {
            GameRun.Sound(dir, "radio_on", 0.5f);
            // Saved as Radio_Off but logged as radio_off, so the cue is found regardless of case.
            GameRun.Sound(dir, "Radio_Off", 1f);
        });
        // A repeated true plays no second cue. TrimEnd drops a carriage return left by splitting
        // on '\n'.
        var plays = run.Output.Split('\n').Where(l => l.StartsWith("[Audio] play")).ToArray();
        Assert.Equal(new[] { "[Audio] play radio_on (0.50 s)", "[Audio] play radio_off (1.00 s)" }, plays.Select(l => l.TrimEnd('\r')));
    }
}
