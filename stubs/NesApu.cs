// Stand-in for the missing parts of the NES sound library whose first pieces are in Module1.2.cs:
// the band-limited buffer, the oscillators and their APU.
using System;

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

public unsafe struct Nes_Envelope { public fixed byte reg_written[4]; public int envelope; public int env_delay; }
public unsafe struct Nes_Square { public fixed byte reg_written[4]; public int envelope; public int env_delay; public int delay; public int length_counter; public int phase; public int sweep_delay; }
public unsafe struct Nes_Noise { public fixed byte reg_written[4]; public int envelope; public int env_delay; public int delay; public int length_counter; public int noise_period; }
public unsafe struct Nes_Triangle { public fixed byte reg_written[4]; public int delay; public int length_counter; public int linear_counter; }
public unsafe struct Nes_Dmc { public int delay; public int length_counter; public int addr; public int buf; public int bits_remain; public int bits; public byte buf_full; public byte silence; public byte irq_flag; }

public unsafe struct apu_snapshot_t
{
    public fixed byte data[128];
    public struct dmc_t { public unsafe fixed byte data[12]; }
    public struct noise_t { public unsafe fixed byte data[8]; }
    public struct triangle_t { public unsafe fixed byte data[6]; }
    public struct square_t { public unsafe fixed byte data[9]; }
}

public struct nes_apu_stuff_t { public struct env_t { public unsafe fixed byte data[3]; } }
