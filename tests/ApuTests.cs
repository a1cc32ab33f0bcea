using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

public unsafe class ApuTests
{
    /// <summary>Sets the APU up once as the program does (SDL's audio, then ApuInit), for every test that runs it.</summary>
    internal static void SetUp()
    {
        if (Module1.apu != null)
            return;
        Module1.SDL_Init(Module1.SDL_INIT_AUDIO);
        Module1.ApuInit();
    }

    /// <summary>Resets the APU, writes (address, value) pairs at time 0, runs frames through ApuEndFrame
    /// and returns the samples of all frames but the first.</summary>
    static short[] Play(int frames, params int[] writes)
    {
        SetUp();
        Module1.ApuReset();
        Module1.irqLine = false;
        for (int i = 0; i < writes.Length; i += 2)
            Module1.ApuWrite(0, (ushort)writes[i], (byte)writes[i + 1]);
        return Frames(frames);
    }

    static short[] Frames(int frames)
    {
        var samples = new List<short>();
        for (int f = 0; f < frames; f++)
        {
            Module1.ApuEndFrame(29781);
            for (int i = 0; f > 0 && i < Module1.apuSampleCount; i++)
                samples.Add(Module1.apuSamples[i]);
        }
        return samples.ToArray();
    }

    [Theory]
    [InlineData(0x4000, 0xBF, 253, 16)] // square 1, duty 50 %, volume 15: 440 Hz
    [InlineData(0x4008, 0xFF, 200, 32)] // triangle, linear counter held: 32 steps a cycle
    public void ToneHasItsPeriod(int reg, int control, int period, int steps)
    {
        var s = Play(20, 0x4015, 0x0F, reg, control, reg + 2, period & 0xFF, reg + 3, 0x08 | period >> 8);
        int up = 0;
        for (int i = 1; i < s.Length; i++)
            up += s[i - 1] < 0 && s[i] >= 0 ? 1 : 0;
        double expected = 1789773.0 / (steps * (period + 1));
        Assert.InRange(up * 44100.0 / s.Length, expected * 0.99, expected * 1.01);
        Assert.True(s.Max() > 1000);
    }

    [Theory]
    [InlineData(0x1F, false)] // length 2 counts down in two half frames
    [InlineData(0x3F, true)]  // the halt bit holds it
    public void LengthCounterSilences(int control, bool sounding)
    {
        var s = Play(4, 0x4015, 1, 0x4000, control, 0x4002, 253, 0x4003, 0x18);
        Assert.Equal(sounding, s.Skip(s.Length - 300).Any(v => Math.Abs(v) > 100));
        Assert.Equal(sounding ? 1 : 0, Module1.ApuRead(0) & 1);
    }

    [Fact]
    public void StatusReportsLengthsAndClearsFrameIrq()
    {
        Play(2, 0x4015, 0x0F, 0x4003, 0x08, 0x400F, 0x08);
        Assert.True(Module1.irqLine);
        Assert.Equal(0x49, Module1.ApuRead(0));
        Assert.Equal(0x09, Module1.ApuRead(0));
        Assert.False(Module1.irqLine);
        Module1.ApuWrite(0, 0x4015, 0x01);
        Assert.Equal(0x01, Module1.ApuRead(0));
        Play(2, 0x4017, 0x40); // IRQ inhibited
        Assert.Equal(0, Module1.ApuRead(0));
        Play(2, 0x4017, 0x80); // 5 steps: no IRQ
        Assert.False(Module1.irqLine);
    }

    [Theory]
    [InlineData(0x88, true)]  // short mode: 93 shifts of 202 clocks repeat every 463 samples
    [InlineData(0x08, false)] // long mode does not
    public void NoiseRepeatsInShortMode(int mode, bool repeats)
    {
        var s = Play(8, 0x4015, 8, 0x400C, 0x3F, 0x400E, mode, 0x400F, 0x08);
        double same = 0, a = 0, b = 0;
        for (int i = 0; i + 463 < s.Length; i++)
        {
            same += s[i] * s[i + 463];
            a += s[i] * s[i];
            b += s[i + 463] * s[i + 463];
        }
        Assert.True(a > 100.0 * 100 * s.Length / 2);
        Assert.Equal(repeats, same / Math.Sqrt(a * b) > 0.8);
    }

    [Fact]
    public void SweepNegatesInOnesComplementOnSquare1()
    {
        Play(0, 0x4001, 0x89, 0x4005, 0x89, 0x4002, 0, 0x4006, 0, 0x4003, 1, 0x4007, 1, 0x4017, 0x80);
        Assert.Equal(0x7F, Module1.apu->square1.regs[2]);
        Assert.Equal(0x80, Module1.apu->square2.regs[2]);
    }

    /// <summary>A reset APU loaded with the snapshot plays on as the saved one did.</summary>
    [Fact]
    public void SnapshotLoadsWhatWasSaved()
    {
        Play(3, 0x4015, 0x0F, 0x4000, 0xBF, 0x4002, 0xFD, 0x4003, 0x08, 0x4008, 0x81, 0x400A, 0xC8, 0x400B, 0x08,
            0x400C, 0x3F, 0x400E, 0x84, 0x400F, 0x08);
        apu_snapshot_t saved = default;
        Module1.ApuSave(&saved);
        short[] played = Frames(3);
        Module1.ApuReset();
        Module1.ApuLoad(&saved);
        short[] restored = Frames(3);
        Assert.True(played.Max() > 1000);
        Assert.Equal(played.Length, restored.Length);
        double same = 0, a = 0, b = 0;
        for (int i = 0; i < played.Length; i++)
        {
            same += played[i] * restored[i];
            a += played[i] * played[i];
            b += restored[i] * restored[i];
        }
        Assert.True(same / Math.Sqrt(a * b) > 0.95);
    }
}
