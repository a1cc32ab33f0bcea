using System;
using System.Runtime.InteropServices;

namespace MAPPER
{
    /// <summary>A mapper's state in a save block.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 20592)]
    public unsafe struct SaveData { public fixed byte data[20592]; }
}

/// <summary>
/// The cartridge base: +0 mapper number, +4 PRG 8 KB page offsets, +20 CHR 1 KB page offsets,
/// +52 the ROM image, +60 PRG 16 KB units, +64 CHR 8 KB units, +68 PRG size, +72 CHR size,
/// +80 CHR is RAM, +81 battery.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 84)]
public unsafe struct Mapper
{
    [FieldOffset(0)] public int number;
    [FieldOffset(4)] public fixed uint prgMap[4];
    [FieldOffset(20)] public fixed uint chrMap[8];
    [FieldOffset(52)] public byte* rom;
    [FieldOffset(60)] public int prgUnits;
    [FieldOffset(64)] public int chrUnits;
    [FieldOffset(68)] public uint prgSize;
    [FieldOffset(72)] public uint chrSize;
    [FieldOffset(80)] public byte chrIsRam;
    [FieldOffset(81)] public byte battery;
}

[StructLayout(LayoutKind.Explicit, Size = 88)] public struct Mapper1 { [FieldOffset(0)] public Mapper b; }
[StructLayout(LayoutKind.Explicit, Size = 85)] public struct Mapper2 { [FieldOffset(0)] public Mapper b; }
[StructLayout(LayoutKind.Explicit, Size = 85)] public struct Mapper3 { [FieldOffset(0)] public Mapper b; }
[StructLayout(LayoutKind.Explicit, Size = 4194)] public struct Mapper4 { [FieldOffset(0)] public Mapper b; }
[StructLayout(LayoutKind.Explicit, Size = 94)] public struct Mapper10 { [FieldOffset(0)] public Mapper b; }
[StructLayout(LayoutKind.Explicit, Size = 85)] public struct Mapper11 { [FieldOffset(0)] public Mapper b; }
[StructLayout(LayoutKind.Explicit, Size = 112)] public struct Mapper25 { [FieldOffset(0)] public Mapper b; }

[StructLayout(LayoutKind.Explicit, Size = 85)]
public struct Mapper7 { [FieldOffset(0)] public Mapper b; [FieldOffset(84)] public byte bank_num; }

[StructLayout(LayoutKind.Explicit, Size = 85)]
public struct Mapper66 { [FieldOffset(0)] public Mapper b; [FieldOffset(84)] public byte bank_num; }

[StructLayout(LayoutKind.Explicit, Size = 94)]
public unsafe struct Mapper9
{
    [FieldOffset(0)] public Mapper b;
    [FieldOffset(84)] public byte PRG_reg_0;
    [FieldOffset(85)] public fixed byte CHR_regs_0[2];
    [FieldOffset(87)] public fixed byte CHR_regs_1[2];
    [FieldOffset(89)] public byte latch_0;
    [FieldOffset(90)] public byte latch_1;
    [FieldOffset(91)] public byte CHR_bank_0;
    [FieldOffset(92)] public byte CHR_bank_1;
    [FieldOffset(93)] public byte mirror_hori;
}

[StructLayout(LayoutKind.Explicit, Size = 96)]
public struct Mapper64
{
    [FieldOffset(0)] public Mapper b;
    [FieldOffset(84)] public byte bank_control;
    [FieldOffset(85)] public byte bank_data;
    [FieldOffset(86)] public byte IRQ_latch;
    [FieldOffset(87)] public byte mirror_horiz;
    [FieldOffset(88)] public byte IRQ_mode;
    [FieldOffset(89)] public byte IRQ_reload;
    [FieldOffset(90)] public byte IRQ_enabled;
    [FieldOffset(91)] public byte IRQ_pending;
    [FieldOffset(92)] public int IRQ_cnt;
}

[StructLayout(LayoutKind.Explicit, Size = 108)]
public unsafe struct Mapper69
{
    [FieldOffset(0)] public Mapper b;
    [FieldOffset(84)] public int reg_num;
    [FieldOffset(88)] public byte reg_value;
    [FieldOffset(89)] public fixed byte PRG_banks[4];
    [FieldOffset(93)] public fixed byte CHR_banks[8];
    [FieldOffset(101)] public byte reg_9;
    [FieldOffset(102)] public byte IRQ_counter_enabled;
    [FieldOffset(103)] public byte IRQ_enabled;
    [FieldOffset(104)] public int IRQ_counter;
}

/// <summary>MMC5: the named fields sit at the raw offsets Mapper5Apply and Mapper5WritePrgRam use.</summary>
[StructLayout(LayoutKind.Explicit, Size = 68768)]
public unsafe struct Mapper5
{
    [FieldOffset(0)] public Mapper b;
    [FieldOffset(20)] public fixed int page_ptr[8];
    [FieldOffset(72)] public uint chr_size;
    [FieldOffset(84)] public byte prg_mode;
    [FieldOffset(85)] public byte chr_mode;
    [FieldOffset(86)] public byte nametable_mode;
    [FieldOffset(87)] public byte fill_tile;
    [FieldOffset(88)] public byte fill_attr;
    [FieldOffset(89)] public byte upper_CHR_bits;
    [FieldOffset(90)] public byte split_mode;
    [FieldOffset(91)] public byte split_scroll;
    [FieldOffset(92)] public byte split_bank;
    [FieldOffset(93)] public byte irq_scanline;
    [FieldOffset(94)] public byte irq_enabled;
    [FieldOffset(95)] public byte irq_pending;
    [FieldOffset(96)] public byte multiplicand;
    [FieldOffset(97)] public fixed byte bank_PRG[4];
    [FieldOffset(101)] public fixed byte bank_CHR[12];
    [FieldOffset(113)] public byte multiplier;
    [FieldOffset(114)] public byte ppu_in_frame;
    [FieldOffset(115)] public byte extended_attr;
    [FieldOffset(116)] public int scanline_counter;
    [FieldOffset(120)] public fixed byte is_ROM_PRG[4];
    [FieldOffset(154)] public fixed byte prg_ram[65536];
    [FieldOffset(65690)] public fixed byte internal_exram[1024];
    [FieldOffset(66714)] public fixed byte internal_nametable0[1024];
    [FieldOffset(67738)] public fixed byte internal_nametable1[1024];
    [FieldOffset(68762)] public byte exram_mode;
    [FieldOffset(68763)] public byte select_PRG_RAM;
    [FieldOffset(68765)] public byte extended_attr_return;
    [FieldOffset(68766)] public byte wram_protect_A;
    [FieldOffset(68767)] public byte wram_protect_B;
}

/// <summary>
/// Loading a ROM, the current mapper and the dispatch the CPU bus and the PPU call.
/// </summary>
unsafe partial class Module1
{
    internal static Mapper* xu;

    internal static bool ben(sbyte* romPath) => throw new NotImplementedException();
    internal static void apc(Mapper* m) => throw new NotImplementedException();
    internal static void api(Mapper* m, MAPPER.SaveData data) => throw new NotImplementedException();
    internal static MAPPER.SaveData* aou(MAPPER.SaveData* d) => throw new NotImplementedException();
    internal static MAPPER.SaveData* aou(MAPPER.SaveData* d, int a, int b, bool flag, uint* prgMap, uint* chrMap) => throw new NotImplementedException();
    /// <summary>Clocks the mapper once per CPU cycle run since the last call.</summary>
    internal static void beg() { }
    /// <summary>CPU read of $4020-$FFFF.</summary>
    internal static byte CartCpuRead(ushort address) => throw new NotImplementedException();
    /// <summary>CPU write of $4020-$FFFF.</summary>
    internal static byte CartCpuWrite(ushort address, byte val) => throw new NotImplementedException();
    /// <summary>PPU read of pattern memory $0000-$1FFF.</summary>
    internal static byte CartPpuRead(ushort address) => throw new NotImplementedException();
    /// <summary>PPU write of pattern memory $0000-$1FFF.</summary>
    internal static void CartPpuWrite(ushort address, byte val) => throw new NotImplementedException();
    /// <summary>The PPU's scanline signal, once per rendered line.</summary>
    internal static void CartScanline() { }
}
