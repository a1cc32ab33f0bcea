// Stand-in for the missing parts of the NES sound library whose first pieces are in MappersAndSound.cs:
// the band-limited buffer, the oscillators and their APU.
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Output sample i is the running sum of the 16-bit deltas in buffer_field[0..i]; offset_field is
/// the current position in 16.16 samples and factor_field the samples per clock in 16.16.
/// </summary>
public unsafe struct Blip_Buffer
{
    public int factor_field;
    public int offset_field;
    public ushort* buffer_field;
    public int buffer_size_field;
    public int clock_rate_field;
    public int length_field;
    public int reader_accum_field;
    public int bass_shift_field;
    public int sample_rate_field;
    public int bass_freq_field;
}

public unsafe struct Blip_Reader { public ushort* buf; public int accum; }

public unsafe struct Blip_Impulse_
{
    public uint* impulses_field;
    public uint* buf_field;
    public int width_field;
    public int res_field;
    public int fine_bits_field;
    public int generator_pos_field;
    public int offset_field;
    public bool generator_ready_field;
    public double fine_mode_field;
}

public struct blip_eq_t { public double treble; public int cutoff; public int sample_rate; }

/// <summary>
/// Every oscillator starts with these fields: the four registers as written, a flag per register
/// written since its unit last took note, the length counter, the clocks to the timer's next tick
/// and the output level last sent to the buffer.
/// </summary>
public unsafe struct Nes_Osc { public fixed byte regs[4]; public fixed byte reg_written[4]; public int length_counter; public int delay; public int last_amp; }
public unsafe struct Nes_Envelope { public fixed byte regs[4]; public fixed byte reg_written[4]; public int length_counter; public int delay; public int last_amp; public int envelope; public int env_delay; }
public unsafe struct Nes_Square { public fixed byte regs[4]; public fixed byte reg_written[4]; public int length_counter; public int delay; public int last_amp; public int envelope; public int env_delay; public int phase; public int sweep_delay; }
public unsafe struct Nes_Noise { public fixed byte regs[4]; public fixed byte reg_written[4]; public int length_counter; public int delay; public int last_amp; public int envelope; public int env_delay; public int noise_period; public int shift; }
public unsafe struct Nes_Triangle { public fixed byte regs[4]; public fixed byte reg_written[4]; public int length_counter; public int delay; public int last_amp; public int phase; public int linear_counter; }
/// <summary>regs[1] is the 7-bit output level: $4011 sets it and playback moves it.</summary>
public unsafe struct Nes_Dmc { public fixed byte regs[4]; public fixed byte reg_written[4]; public int length_counter; public int delay; public int last_amp; public int addr; public int buf; public int bits_remain; public int bits; public byte buf_full; public byte silence; public byte irq_flag; }

/// <summary>The APU: five oscillators, the frame sequencer and the synth that puts steps into output.</summary>
public unsafe struct Nes_Apu
{
    public Nes_Square square1, square2;
    public Nes_Triangle triangle;
    public Nes_Noise noise;
    public Nes_Dmc dmc;
    public Blip_Buffer* output;
    public int last_time, frame_time, frame_step;
    public byte w4015, w4017, irq_flag;
    public Blip_Impulse_ synth;
    public fixed uint impulses[Module1.StepWidth * Module1.StepRes + Module1.StepWidth];
    /// <summary>Noise level summed over the clocks of each output sample of the frame.</summary>
    public fixed int noise_sum[Module1.BlipSize + 1];
}

/// <summary>The whole APU: registers $4000-$4013 as written ($4011 holds the DMC level), $4015,
/// $4017, the frame sequencer, the oscillators and the noise shift register.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public unsafe struct apu_snapshot_t
{
    public fixed byte w40xx[0x14];
    public byte w4015, w4017;
    public ushort delay;
    public byte step, irq_flag;
    public square_t square1, square2;
    /// <summary>Byte 3, which avu/avy leave alone, holds the triangle's phase.</summary>
    public triangle_t triangle;
    public noise_t noise;
    public dmc_t dmc;
    public ushort noise_shift;
    public struct dmc_t { public unsafe fixed byte data[12]; }
    public struct noise_t { public unsafe fixed byte data[8]; }
    public struct triangle_t { public unsafe fixed byte data[6]; }
    public struct square_t { public unsafe fixed byte data[9]; }
}

public struct nes_apu_stuff_t { public struct env_t { public unsafe fixed byte data[3]; } }

unsafe partial class Module1
{
    internal const int BlipSize = 4096, BlipExtra = 16, StepWidth = 8, StepRes = 32, FramePeriod = 7457;
    /// <summary>Output per level step: the mixer's linear weights (.00752, .00851, .00494, .00335) times 36000.</summary>
    const int SquareUnit = 271, TriangleUnit = 306, NoiseUnit = 178, DmcUnit = 121;
    static readonly byte[] LengthTable = { 10, 254, 20, 2, 40, 4, 80, 6, 160, 8, 60, 10, 14, 12, 26, 14, 12, 16, 24, 18, 48, 20, 96, 22, 192, 24, 72, 26, 16, 28, 32, 30 };
    static readonly short[] NoisePeriods = { 4, 8, 16, 32, 64, 96, 128, 160, 202, 254, 380, 508, 762, 1016, 2034, 4068 };
    static readonly short[] DmcRates = { 428, 380, 340, 320, 286, 254, 226, 214, 190, 160, 142, 128, 106, 84, 72, 54 };
    static readonly byte[] DutySteps = { 1, 2, 4, 6 };

    /// <summary>Sets the rates, frees the old samples (awk) and takes a cleared buffer of BlipSize.</summary>
    internal static void BlipSetRates(Blip_Buffer* b, int sampleRate, int clockRate)
    {
        awk(b);
        b->sample_rate_field = sampleRate;
        b->clock_rate_field = clockRate;
        // The buffer always holds BlipSize samples, and length_field is worked back from that size
        // (at 44100 Hz, 4096 * 1000 / 44100 gives 92 ms). The library's set_sample_rate instead
        // takes the length in milliseconds, sizes the buffer from it and returns an error when
        // allocation fails; nothing here reports a failure.
        b->buffer_size_field = BlipSize;
        b->length_field = BlipSize * 1000 / sampleRate;
        b->factor_field = (int)(65536.0 * sampleRate / clockRate + 0.5);
        b->buffer_field = (ushort*)calloc(1, (BlipSize + BlipExtra) * 2);
        awl(b, b->bass_freq_field);
        BlipClear(b);
    }

    internal static void BlipClear(Blip_Buffer* b)
    {
        b->offset_field = 0;
        b->reader_accum_field = 0;
        for (int i = 0; i < BlipSize + BlipExtra; i++)
            b->buffer_field[i] = 0;
    }

    /// <summary>
    /// Fills the synth's table: for each of res_field phases, width_field running values of a step
    /// shaped by a Hann-windowed sinc, in 1/32768ths, the last one exactly 32768.
    /// </summary>
    internal static void BlipMakeSteps(Blip_Impulse_* imp)
    {
        int width = imp->width_field, res = imp->res_field, half = width / 2;
        for (int p = 0; p < res; p++)
        {
            for (int i = 0; i < width; i++)
            {
                double x = i - (half - 1) - (double)p / res, sum = 0, total = 0;
                for (double u = -half + 1.0 / 64; u < half; u += 1.0 / 32)
                {
                    double h = (0.5 + 0.5 * Math.Cos(Math.PI * u / half)) * Math.Sin(Math.PI * 0.9 * u) / u;
                    total += h;
                    sum += u < x ? h : 0;
                }
                imp->impulses_field[p * width + i] = (uint)(int)(i == width - 1 ? 32768 : Math.Round(32768 * sum / total));
            }
        }
    }

    /// <summary>A band-limited step of delta at clock time, centred 11 samples on like awu's samples.</summary>
    internal static void BlipStep(Nes_Apu* apu, int time, int delta)
    {
        uint pos = awc(apu->output, time);
        ushort* @out = apu->output->buffer_field + (pos >> 16) + 8;
        int width = apu->synth.width_field;
        uint* step = apu->synth.impulses_field + ((pos >> 11) & (StepRes - 1)) * width;
        int prev = 0;
        for (int i = 0; i < width; i++)
        {
            int cur = delta * (int)step[i] >> 15;
            @out[i] = (ushort)(@out[i] + cur - prev);
            prev = cur;
        }
    }

    /// <summary>Reads up to max finished samples into dest and removes them; returns the count.</summary>
    internal static int BlipReadSamples(Blip_Buffer* b, short* dest, int max)
    {
        // Output here is mono only, with count samples written one after another into dest. The
        // library's read_samples also takes a stereo flag that writes to every second slot of
        // dest.
        int count = Math.Min(awe(b), max);
        Blip_Reader reader;
        int bass = awv(&reader, b);
        for (int i = 0; i < count; i++)
        {
            reader.accum += (short)*reader.buf++ << 15;
            int s = aww(&reader);
            dest[i] = (short)(s > 32767 ? 32767 : s < -32768 ? -32768 : s);
            reader.accum -= reader.accum >> bass;
        }
        awy(&reader, b);
        ushort* buf = b->buffer_field;
        for (int i = count; i < BlipSize + BlipExtra; i++)
            buf[i - count] = buf[i];
        for (int i = BlipSize + BlipExtra - count; i < BlipSize + BlipExtra; i++)
            buf[i] = 0;
        b->offset_field -= count << 16;
        return count;
    }

    internal static void NesApuSetup(Nes_Apu* apu, Blip_Buffer* output)
    {
        apu->output = output;
        awn(&apu->synth, apu->impulses, StepWidth, StepRes, 0);
        BlipMakeSteps(&apu->synth);
    }

    internal static void NesApuReset(Nes_Apu* apu)
    {
        apu->square1 = default;
        apu->square2 = default;
        apu->triangle = default;
        apu->noise = default;
        // The DMC output level in regs[1] always restarts at 0, and there is no PAL choice. The
        // library's reset takes a PAL flag and a starting DMC level.
        apu->dmc = default;
        apu->noise.shift = 1;
        apu->noise.noise_period = NoisePeriods[0];
        apu->last_time = apu->frame_step = 0;
        apu->frame_time = FramePeriod;
        apu->w4015 = apu->w4017 = apu->irq_flag = 0;
        for (int i = 0; i <= BlipSize; i++)
            apu->noise_sum[i] = 0;
        BlipClear(apu->output);
    }

    /// <summary>Oscillator i: 0 and 1 the squares, 2 triangle, 3 noise, 4 DMC.</summary>
    internal static Nes_Osc* ApuOsc(Nes_Apu* apu, int i) => i switch
    {
        0 => (Nes_Osc*)&apu->square1,
        1 => (Nes_Osc*)&apu->square2,
        2 => (Nes_Osc*)&apu->triangle,
        3 => (Nes_Osc*)&apu->noise,
        _ => (Nes_Osc*)&apu->dmc,
    };

    static void OscSet(Nes_Apu* apu, Nes_Osc* o, int time, int amp)
    {
        if (amp != o->last_amp)
            BlipStep(apu, time, amp - o->last_amp);
        o->last_amp = amp;
    }

    static int EnvVolume(Nes_Envelope* e) => (e->regs[0] & 0x10) != 0 ? e->regs[0] & 15 : e->envelope;

    static int SquarePeriod(Nes_Square* s) => (s->regs[3] & 7) << 8 | s->regs[2];

    /// <summary>The sweep's target: square 1 negates in ones' complement (ones = 1), square 2 in two's.</summary>
    static int SquareTarget(Nes_Square* s, int ones)
    {
        int period = SquarePeriod(s), change = period >> (s->regs[1] & 7);
        return (s->regs[1] & 8) != 0 ? period - change - ones : period + change;
    }

    static void SquareRun(Nes_Apu* apu, Nes_Square* s, int ones, int time, int end)
    {
        int period = SquarePeriod(s), duty = DutySteps[s->regs[0] >> 6];
        int volume = s->length_counter == 0 || period < 8 || SquareTarget(s, ones) > 0x7FF ? 0 : EnvVolume((Nes_Envelope*)s) * SquareUnit;
        OscSet(apu, (Nes_Osc*)s, time, s->phase < duty ? volume : 0);
        for (time += s->delay; time < end; time += (period + 1) * 2)
        {
            s->phase = (s->phase + 1) & 7;
            OscSet(apu, (Nes_Osc*)s, time, s->phase < duty ? volume : 0);
        }
        s->delay = time - end;
    }

    static void TriangleRun(Nes_Apu* apu, Nes_Triangle* t, int time, int end)
    {
        int period = (t->regs[3] & 7) << 8 | t->regs[2];
        OscSet(apu, (Nes_Osc*)t, time, (t->phase < 16 ? 15 - t->phase : t->phase - 16) * TriangleUnit);
        if (t->length_counter == 0 || t->linear_counter == 0 || period < 2)
            return;
        for (time += t->delay; time < end; time += period + 1)
        {
            t->phase = (t->phase + 1) & 31;
            OscSet(apu, (Nes_Osc*)t, time, (t->phase < 16 ? 15 - t->phase : t->phase - 16) * TriangleUnit);
        }
        t->delay = time - end;
    }

    /// <summary>Noise is summed per output sample here and mixed in with awu at the frame's end.</summary>
    static void NoiseRun(Nes_Apu* apu, Nes_Noise* n, int time, int end)
    {
        int level = n->length_counter == 0 ? 0 : EnvVolume((Nes_Envelope*)n);
        int first = (int)((uint)apu->output->offset_field >> 16);
        for (; time < end; time++)
        {
            if (--n->delay < 0)
            {
                n->delay = n->noise_period - 1;
                int feedback = (n->shift ^ n->shift >> ((n->regs[2] & 0x80) != 0 ? 6 : 1)) & 1;
                n->shift = n->shift >> 1 | feedback << 14;
            }
            if ((n->shift & 1) == 0)
                apu->noise_sum[(int)(awc(apu->output, time) >> 16) - first] += level;
        }
    }

    static void DmcRestart(Nes_Dmc* d)
    {
        d->addr = 0x4000 + d->regs[2] * 64;
        d->length_counter = d->regs[3] * 16 + 1;
    }

    /// <summary>Fetches the next sample byte through the CPU bus when the buffer is empty.</summary>
    static void DmcFill(Nes_Dmc* d)
    {
        if (d->buf_full != 0 || d->length_counter == 0)
            return;
        d->buf = CpuPeek((ushort)(0x8000 + d->addr));
        d->addr = (d->addr + 1) & 0x7FFF;
        d->buf_full = 1;
        if (--d->length_counter != 0)
            return;
        if ((d->regs[0] & 0x40) != 0)
            DmcRestart(d);
        else if ((d->regs[0] & 0x80) != 0)
        {
            d->irq_flag = 1;
            RaiseIrq();
        }
    }

    static void DmcRun(Nes_Apu* apu, Nes_Dmc* d, int time, int end)
    {
        OscSet(apu, (Nes_Osc*)d, time, d->regs[1] * DmcUnit);
        for (time += d->delay; time < end; time += DmcRates[d->regs[0] & 15])
        {
            if (d->silence == 0 && ((d->bits & 1) != 0 ? d->regs[1] <= 125 : d->regs[1] >= 2))
                d->regs[1] = (byte)(d->regs[1] + ((d->bits & 1) != 0 ? 2 : -2));
            d->bits >>= 1;
            if (--d->bits_remain <= 0)
            {
                d->bits_remain = 8;
                d->silence = (byte)(d->buf_full ^ 1);
                d->bits = d->buf;
                d->buf_full = 0;
                DmcFill(d);
            }
            OscSet(apu, (Nes_Osc*)d, time, d->regs[1] * DmcUnit);
        }
        d->delay = time - end;
    }

    static void ApuRunOscs(Nes_Apu* apu, int end)
    {
        SquareRun(apu, &apu->square1, 1, apu->last_time, end);
        SquareRun(apu, &apu->square2, 0, apu->last_time, end);
        TriangleRun(apu, &apu->triangle, apu->last_time, end);
        NoiseRun(apu, &apu->noise, apu->last_time, end);
        DmcRun(apu, &apu->dmc, apu->last_time, end);
        apu->last_time = end;
    }

    static void EnvelopeClock(Nes_Envelope* e)
    {
        if (e->reg_written[3] != 0)
        {
            e->reg_written[3] = 0;
            e->envelope = 15;
            e->env_delay = e->regs[0] & 15;
        }
        else if (--e->env_delay < 0)
        {
            e->env_delay = e->regs[0] & 15;
            if (e->envelope != 0 || (e->regs[0] & 0x20) != 0)
                e->envelope = (e->envelope - 1) & 15;
        }
    }

    static void SweepClock(Nes_Square* s, int ones)
    {
        int target = SquareTarget(s, ones);
        if (s->sweep_delay == 0 && (s->regs[1] & 0x87) > 0x80 && SquarePeriod(s) >= 8 && target <= 0x7FF)
        {
            s->regs[2] = (byte)target;
            s->regs[3] = (byte)((s->regs[3] & 0xF8) | target >> 8);
        }
        if (s->sweep_delay == 0 || s->reg_written[1] != 0)
        {
            s->sweep_delay = s->regs[1] >> 4 & 7;
            s->reg_written[1] = 0;
        }
        else
            s->sweep_delay--;
    }

    /// <summary>Quarter frame: envelopes and the linear counter; half frame also lengths and sweeps.</summary>
    static void ApuClockUnits(Nes_Apu* apu, bool half)
    {
        EnvelopeClock((Nes_Envelope*)&apu->square1);
        EnvelopeClock((Nes_Envelope*)&apu->square2);
        EnvelopeClock((Nes_Envelope*)&apu->noise);
        Nes_Triangle* t = &apu->triangle;
        if (t->reg_written[3] != 0)
            t->linear_counter = t->regs[0] & 0x7F;
        else if (t->linear_counter > 0)
            t->linear_counter--;
        if ((t->regs[0] & 0x80) == 0)
            t->reg_written[3] = 0;
        if (!half)
            return;
        for (int i = 0; i < 4; i++)
        {
            Nes_Osc* o = ApuOsc(apu, i);
            if (o->length_counter != 0 && (o->regs[0] & (i == 2 ? 0x80 : 0x20)) == 0)
                o->length_counter--;
        }
        SweepClock(&apu->square1, 1);
        SweepClock(&apu->square2, 0);
    }

    /// <summary>4-step mode: Q, Q+H, Q, Q+H+IRQ; 5-step mode ($4017 bit 7): Q, Q+H, Q, -, Q+H.</summary>
    static void ApuFrameStep(Nes_Apu* apu)
    {
        bool five = (apu->w4017 & 0x80) != 0;
        int step = apu->frame_step;
        if (step != 3 || !five)
            ApuClockUnits(apu, step == 1 || step == (five ? 4 : 3));
        if (step == 3 && (apu->w4017 & 0xC0) == 0)
        {
            // The CPU's IRQ line is raised directly from here and from DmcFill. The library's APU
            // instead reports when its next IRQ falls, through earliest_irq and an optional
            // notifier that the host sets.
            apu->irq_flag = 1;
            RaiseIrq();
        }
        apu->frame_step = (step + 1) % (five ? 5 : 4);
    }

    static void NesApuRun(Nes_Apu* apu, int time)
    {
        for (; apu->frame_time <= time; apu->frame_time += FramePeriod)
        {
            ApuRunOscs(apu, apu->frame_time);
            ApuFrameStep(apu);
        }
        ApuRunOscs(apu, time);
    }

    /// <summary>Clears an APU IRQ flag; the IRQ line drops once neither frame nor DMC flag is set.</summary>
    static void ApuIrqClear(Nes_Apu* apu, byte* flag)
    {
        if (*flag == 0)
            return;
        *flag = 0;
        if (apu->irq_flag == 0 && apu->dmc.irq_flag == 0)
            ClearIrq();
    }

    internal static void NesApuWrite(Nes_Apu* apu, int time, int addr, int data)
    {
        NesApuRun(apu, time);
        if (addr < 0x4014)
        {
            int index = (addr - 0x4000) >> 2, reg = addr & 3;
            Nes_Osc* o = ApuOsc(apu, index);
            o->regs[reg] = (byte)(addr == 0x4011 ? data & 0x7F : data);
            o->reg_written[reg] = 1;
            if (addr == 0x4010 && (data & 0x80) == 0)
                ApuIrqClear(apu, &apu->dmc.irq_flag);
            else if (addr == 0x400E)
                apu->noise.noise_period = NoisePeriods[data & 15];
            else if (reg == 3 && index < 4)
            {
                if ((apu->w4015 >> index & 1) != 0)
                    o->length_counter = LengthTable[data >> 3];
                if (index < 2)
                    ((Nes_Square*)o)->phase = 0;
            }
        }
        else if (addr == 0x4015)
        {
            apu->w4015 = (byte)data;
            for (int i = 0; i < 4; i++)
                if ((data >> i & 1) == 0)
                    ApuOsc(apu, i)->length_counter = 0;
            if ((data & 0x10) == 0)
                apu->dmc.length_counter = 0;
            else if (apu->dmc.length_counter == 0)
            {
                DmcRestart(&apu->dmc);
                DmcFill(&apu->dmc);
            }
            ApuIrqClear(apu, &apu->dmc.irq_flag);
        }
        else if (addr == 0x4017)
        {
            apu->w4017 = (byte)data;
            if ((data & 0x40) != 0)
                ApuIrqClear(apu, &apu->irq_flag);
            apu->frame_step = 0;
            apu->frame_time = time + FramePeriod;
            if ((data & 0x80) != 0)
                ApuClockUnits(apu, true);
        }
    }

    /// <summary>$4015: lengths non-zero in bits 0-4, frame IRQ bit 6, DMC IRQ bit 7; clears the frame IRQ.</summary>
    internal static byte NesApuRead(Nes_Apu* apu, int time)
    {
        NesApuRun(apu, time);
        int status = (apu->dmc.length_counter != 0 ? 0x10 : 0) | apu->irq_flag << 6 | apu->dmc.irq_flag << 7;
        for (int i = 0; i < 4; i++)
            status |= ApuOsc(apu, i)->length_counter != 0 ? 1 << i : 0;
        ApuIrqClear(apu, &apu->irq_flag);
        return (byte)status;
    }

    /// <summary>Runs to time, mixes the frame's noise samples in (awu) and starts the next frame there.</summary>
    internal static void NesApuEndFrame(Nes_Apu* apu, int time)
    {
        NesApuRun(apu, time);
        Blip_Buffer* b = apu->output;
        int count = awm(b, time);
        short* noise = stackalloc short[count + 1];
        for (int i = 0; i < count; i++)
            noise[i] = (short)(apu->noise_sum[i] * NoiseUnit * b->factor_field >> 16);
        awu(b, noise, count);
        apu->noise_sum[0] = apu->noise_sum[count];
        for (int i = 1; i <= count; i++)
            apu->noise_sum[i] = 0;
        b->offset_field = (int)awc(b, time);
        apu->last_time = 0;
        apu->frame_time -= time;
    }
}
