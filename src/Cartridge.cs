using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MAPPER
{
    /// <summary>
    /// A mapper's state in a save block: +0 CHR units, +4 PRG units, +8 battery, +12 PRG page
    /// table, +28 CHR page table, +60 the CPU cycle the mapper clock has caught up with, +64 the
    /// 8 KB CHR RAM (when CHR is RAM), +8256 the mapper's bytes after its base (MMC5: registers,
    /// the first 8 KB of PRG RAM, ExRAM and nametables; the other 56 KB of PRG RAM do not fit).
    /// </summary>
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

/// <summary>MMC1 adds +88 the shift register and +89 its count of bits.</summary>
[StructLayout(LayoutKind.Explicit, Size = 90)] public struct Mapper1 { [FieldOffset(0)] public Mapper b; }
[StructLayout(LayoutKind.Explicit, Size = 85)] public struct Mapper2 { [FieldOffset(0)] public Mapper b; }
[StructLayout(LayoutKind.Explicit, Size = 85)] public struct Mapper3 { [FieldOffset(0)] public Mapper b; }
[StructLayout(LayoutKind.Explicit, Size = 4194)] public struct Mapper4 { [FieldOffset(0)] public Mapper b; }
/// <summary>MMC4: +87..+90 the CHR registers ($FD low, $FE low, $FD high, $FE high), +91/+92 the latches.</summary>
[StructLayout(LayoutKind.Explicit, Size = 94)] public struct Mapper10 { [FieldOffset(0)] public Mapper b; }
[StructLayout(LayoutKind.Explicit, Size = 85)] public struct Mapper11 { [FieldOffset(0)] public Mapper b; }
/// <summary>VRC4 keeps the IRQ control's enable-after-acknowledge bit at +105.</summary>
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

[StructLayout(LayoutKind.Explicit, Size = 97)]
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
    /// <summary>CPU cycles counted in cycle mode, which clocks the counter every 4.</summary>
    [FieldOffset(96)] public byte IRQ_prescaler;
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
    /// <summary>1 when $5128-$512B were written after $5120-$5127.</summary>
    [FieldOffset(124)] public byte chr_upper_last;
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
    internal static Mapper* loadedMapper;
    /// <summary>cycleCount at MapperCatchUp's last call.</summary>
    static int mapperClockCycle;

    /// <summary>The struct size for a mapper number, 0 when it is not supported.</summary>
    static int MapperSize(int number)
    {
        switch (number) {
            case 0: return sizeof(Mapper);
            case 1: return sizeof(Mapper1);
            case 2: return sizeof(Mapper2);
            case 3: return sizeof(Mapper3);
            case 4: return sizeof(Mapper4);
            case 5: return sizeof(Mapper5);
            case 7: return sizeof(Mapper7);
            case 9: return sizeof(Mapper9);
            case 10: return sizeof(Mapper10);
            case 11: return sizeof(Mapper11);
            case 25: return sizeof(Mapper25);
            case 64: return sizeof(Mapper64);
            case 66: return sizeof(Mapper66);
            case 69: return sizeof(Mapper69);
        }
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool LoadRom(sbyte* romPath)
    {
        string path = new string(romPath);
        if (!File.Exists(path)) { return false; }
        byte[] file = File.ReadAllBytes(path);
        if (file.Length < 16 || file[0] != 'N' || file[1] != 'E' || file[2] != 'S' || file[3] != 0x1A) { return false; }
        int number = file[6] >> 4 | file[7] & 0xF0;
        int start = (file[6] & 4) != 0 ? 528 : 16;
        int prgSize = file[4] * 16384, chrRomSize = file[5] * 8192, size = MapperSize(number);
        if (size == 0 || prgSize == 0 || file.Length < start + prgSize + chrRomSize) { return false; }
        Mapper* m = (Mapper*)@new((uint)size);
        // CHR (ROM, or 8 KB of RAM) follows PRG in the one ROM block.
        int chrSize = chrRomSize == 0 ? 8192 : chrRomSize;
        m->rom = (byte*)calloc(1, (uint)(prgSize + chrSize));
        Marshal.Copy(file, start, (IntPtr)m->rom, prgSize + chrRomSize);
        m->number = number;
        m->prgUnits = file[4];
        m->chrUnits = file[5];
        m->prgSize = (uint)prgSize;
        m->chrSize = (uint)chrSize;
        m->chrIsRam = (byte)(chrRomSize == 0 ? 1 : 0);
        m->battery = (byte)(file[6] >> 1 & 1);
        if (loadedMapper != null) { DestroyMapper(loadedMapper, 1); }
        loadedMapper = m;
        loadedRomPath = path;
        mapperClockCycle = cycleCount;
        MapPrg(m, 16, 0, 0);
        MapPrg(m, 16, 1, -1);
        MapChr(m, 8, 0, 0);
        SetMirroring((file[6] & 8) != 0 ? PPU.Mirroring.FourScreen : (file[6] & 1) != 0 ? PPU.Mirroring.Vertical : PPU.Mirroring.Horizontal);
        byte* fields = (byte*)m;
        byte horizontal = (byte)(~file[6] & 1);
        switch (number) {
            case 1:
                fields[84] = 12;
                break;
            case 5:
                fields[84] = 3;
                *(uint*)(fields + 97) = 0xFFFFFFFF;
                break;
            case 9:
            case 10:
                // The latches start on $FE; MMC2 fixes the last three 8 KB banks.
                fields[number == 9 ? 89 : 91] = 0xFE;
                fields[number == 9 ? 90 : 92] = 0xFE;
                fields[93] = horizontal;
                MapPrg(m, 8, 1, -3);
                break;
            case 4:
                fields[93] = horizontal;
                break;
            case 25:
            case 64:
                fields[87] = horizontal;
                break;
        }
        CartApply(m);
        return true;
    }

    /// <summary>Maps the banks and mirroring the mapper's registers select.</summary>
    static void CartApply(Mapper* m)
    {
        switch (m->number) {
            case 1: Mapper1Apply((Mapper1*)m); break;
            case 2: Mapper2Apply((Mapper2*)m); break;
            case 3: Mapper3Apply((Mapper3*)m); break;
            case 4: Mapper4Apply((Mapper4*)m); break;
            case 5: Mapper5Apply((Mapper5*)m); break;
            case 7: Mapper7Apply((Mapper7*)m); break;
            case 9: Mapper9Apply((Mapper9*)m); break;
            case 10: Mapper10Apply((Mapper10*)m); break;
            case 11: Mapper11Apply((Mapper11*)m); break;
            case 25: Mapper25Apply((Mapper25*)m); break;
            case 66: Mapper66Apply((Mapper66*)m); break;
            case 69: Mapper69Apply((Mapper69*)m); break;
        }
    }

    internal static void FreeMapperRom(Mapper* m) => free(m->rom);

    internal static MAPPER.SaveData* InitMapperSaveData(MAPPER.SaveData* d)
    {
        *d = default;
        return d;
    }

    internal static MAPPER.SaveData* InitMapperSaveData(MAPPER.SaveData* d, int a, int b, [MarshalAs(UnmanagedType.U1)] bool flag, uint* prgMap, uint* chrMap)
    {
        byte* data = d->data;
        *(int*)data = a;
        *(int*)(data + 4) = b;
        data[8] = (byte)(flag ? 1 : 0);
        Buffer.MemoryCopy(prgMap, data + 12, 16, 16);
        Buffer.MemoryCopy(chrMap, data + 28, 32, 32);
        return d;
    }

    /// <summary>Takes the save block by reference: Mono passes no struct of 10000 bytes or more by value.</summary>
    internal static void LoadSaveData(Mapper* m, in MAPPER.SaveData data)
    {
        fixed (byte* saved = data.data)
        {
            m->chrUnits = *(int*)saved;
            m->prgUnits = *(int*)(saved + 4);
            m->battery = saved[8];
            Buffer.MemoryCopy(saved + 12, m->prgMap, 16, 16);
            Buffer.MemoryCopy(saved + 28, m->chrMap, 32, 32);
        }
    }

    /// <summary>Copies the mapper's bytes after its base to or from a save block (see MAPPER.SaveData).</summary>
    static void CopyMapperState(Mapper* m, byte* save, bool toSave)
    {
        byte* fields = (byte*)m;
        int size = MapperSize(m->number);
        int ramEnd = m->number == 5 ? 154 + 8192 : size, tailStart = m->number == 5 ? 65690 : size;
        for (int i = 84; i < size; i++)
        {
            if (i < ramEnd || i >= tailStart) {
                if (toSave) { *save++ = fields[i]; } else { fields[i] = *save++; }
            }
        }
    }

    internal static void CartSave(MAPPER.SaveData* d)
    {
        GetSaveData(loadedMapper, d);
        *(int*)(d->data + 60) = mapperClockCycle;
        if (loadedMapper->chrIsRam != 0) { Buffer.MemoryCopy(loadedMapper->rom + loadedMapper->prgSize, d->data + 64, 8192, 8192); }
        CopyMapperState(loadedMapper, d->data + 8256, true);
    }

    /// <summary>Restores a save block of the loaded cartridge.</summary>
    internal static void CartLoad(MAPPER.SaveData* d)
    {
        if (loadedMapper->chrIsRam != 0) { Buffer.MemoryCopy(d->data + 64, loadedMapper->rom + loadedMapper->prgSize, 8192, 8192); }
        CopyMapperState(loadedMapper, d->data + 8256, false);
        mapperClockCycle = *(int*)(d->data + 60);
        // The Apply methods set the mirroring; LoadSaveData then puts back the exact page tables.
        CartApply(loadedMapper);
        if (loadedMapper->number == 64) { Mapper64Load((Mapper64*)loadedMapper, *d); } else { LoadSaveData(loadedMapper, *d); }
    }

    /// <summary>Clocks the mapper once per CPU cycle run since the last call.</summary>
    internal static void MapperCatchUp()
    {
        Mapper* m = loadedMapper;
        int cycles = unchecked(cycleCount - mapperClockCycle);
        mapperClockCycle = cycleCount;
        for (int i = 0; i < cycles; i++)
        {
            switch (m->number) {
                case 25: Mapper25ClockCpu((Mapper25*)m); break;
                case 69: Mapper69ClockCpu((Mapper69*)m); break;
                case 64:
                    if (((Mapper64*)m)->IRQ_mode != 0 && (++((Mapper64*)m)->IRQ_prescaler & 3) == 0) { RamboClock((Mapper64*)m); }
                    break;
                default: DefaultCpuClock(m); break;
            }
        }
        if (m->number == 5) { Mapper5UpdateInFrame((Mapper5*)m); }
    }

    static void RamboClock(Mapper64* m)
    {
        Mapper64ClockIrq(m);
        if (m->IRQ_pending != 0) { RaiseIrq(); }
    }

    /// <summary>CPU read of $4020-$FFFF.</summary>
    internal static byte CartCpuRead(ushort address)
    {
        Mapper* m = loadedMapper;
        if (address >= 0x8000) { return m->rom[m->prgMap[address >> 13 & 3] + (address & 0x1FFF)]; }
        if (address >= 0x6000) {
            Mapper69* fme7 = (Mapper69*)m;
            if (m->number == 4) { return Mapper4ReadPrgRam((Mapper4*)m, address); }
            if (m->number == 5) { return ((byte*)m)[154 + address - 0x6000 + (((Mapper5*)m)->select_PRG_RAM & 7) * 8192]; }
            if (m->number == 69 && (fme7->PRG_banks[0] & 0x40) == 0) { return m->rom[(fme7->PRG_banks[0] & 63) * 8192 % m->prgSize + (address & 0x1FFF)]; }
            return DefaultPrgRamRead(m, address);
        }
        return m->number == 5 && address >= 0x5000 ? Mapper5Read((Mapper5*)m, address) : (byte)0;
    }

    /// <summary>CPU write of $4020-$FFFF.</summary>
    internal static byte CartCpuWrite(ushort address, byte val)
    {
        Mapper* m = loadedMapper;
        if (m->number == 5) { return Mapper5CpuWrite((Mapper5*)m, address, val); }
        if (address < 0x8000) {
            return address >= 0x6000 && m->number == 4 ? Mapper4WritePrgRam((Mapper4*)m, address, val) : DefaultCpuWrite(m, address, val);
        }
        switch (m->number) {
            case 1: return Mapper1Write((Mapper1*)m, address, val);
            case 2: return Mapper2Write((Mapper2*)m, address, val);
            case 3: return Mapper3Write((Mapper3*)m, address, val);
            case 4: return Mapper4Write((Mapper4*)m, address, val);
            case 7: return Mapper7Write((Mapper7*)m, address, val);
            case 9: return Mapper9Write((Mapper9*)m, address, val);
            case 10: return Mapper10Write((Mapper10*)m, address, val);
            case 11: return Mapper11Write((Mapper11*)m, address, val);
            case 25: return Mapper25Write((Mapper25*)m, address, val);
            case 64: return Mapper64Write((Mapper64*)m, address, val);
            case 66: return Mapper66Write((Mapper66*)m, address, val);
            case 69: return Mapper69Write((Mapper69*)m, address, val);
        }
        return DefaultCpuWrite(m, address, val);
    }

    /// <summary>
    /// PPU read of pattern memory $0000-$1FFF. On MMC2/MMC4 the second plane of tile $FD or $FE
    /// sets the latch of that pattern table (MMC2's low latch only at $0FD8/$0FE8).
    /// </summary>
    internal static byte CartPpuRead(ushort address)
    {
        Mapper* m = loadedMapper;
        byte val = m->rom[m->prgSize + m->chrMap[address >> 10 & 7] + (address & 0x3FF)];
        int tile = address & 0xFF8;
        if ((m->number == 9 || m->number == 10) && (tile == 0xFD8 || tile == 0xFE8) && (address >= 0x1000 || m->number == 10 || (address & 7) == 0)) {
            byte* fields = (byte*)m;
            bool mmc4 = m->number == 10;
            int half = address >> 12 & 1;
            byte latch = (byte)(tile == 0xFD8 ? 0xFD : 0xFE);
            fields[(mmc4 ? 91 : 89) + half] = latch;
            fields[(mmc4 ? 85 : 91) + half] = fields[(mmc4 ? 87 : 85) + half * 2 + latch - 0xFD];
            if (mmc4) { Mapper10Apply((Mapper10*)m); } else { Mapper9Apply((Mapper9*)m); }
        }
        return val;
    }

    /// <summary>PPU write of pattern memory $0000-$1FFF: only CHR RAM takes it.</summary>
    internal static void CartPpuWrite(ushort address, byte val)
    {
        Mapper* m = loadedMapper;
        if (m->chrIsRam != 0) { m->rom[m->prgSize + m->chrMap[address >> 10 & 7] + (address & 0x3FF)] = val; }
    }

    /// <summary>The PPU's scanline signal, once per rendered line.</summary>
    internal static void CartScanline()
    {
        Mapper* m = loadedMapper;
        switch (m->number) {
            case 4: Mapper4Scanline((Mapper4*)m); break;
            case 5: Mapper5Scanline((Mapper5*)m); break;
            case 64:
                if (((Mapper64*)m)->IRQ_mode == 0) { RamboClock((Mapper64*)m); }
                break;
            default: DefaultScanline(m); break;
        }
    }

    /// <summary>
    /// MMC1: five writes of bit 0 fill the shift register, the fifth picks the register by
    /// address ($8000 control, $A000 CHR0, $C000 CHR1, $E000 PRG); bit 7 resets it and sets PRG mode 3.
    /// </summary>
    internal static byte Mapper1Write(Mapper1* mapper, ushort address, byte val)
    {
        byte* fields = (byte*)mapper;
        if ((val & 128) != 0) {
            fields[84] = (byte)(fields[84] | 12);
            fields[88] = 0;
            fields[89] = 0;
        } else {
            fields[88] = (byte)(fields[88] | (val & 1) << fields[89]);
            fields[89]++;
            if (fields[89] == 5) {
                int register = address >> 13 & 3;
                fields[register == 0 ? 84 : register == 3 ? 85 : 85 + register] = fields[88];
                fields[88] = 0;
                fields[89] = 0;
            }
        }
        Mapper1Apply(mapper);
        return val;
    }

    internal static byte Mapper4Write(Mapper4* mapper, ushort address, byte val)
    {
        byte* fields = (byte*)mapper;
        switch (address & 0xE001) {
            case 0x8000:
                // Mapper4Apply maps only the selected register, so a new bit 6/7 remaps all eight.
                for (int register = 0; register < 8; register++)
                {
                    fields[84] = (byte)(val & 0xF8 | register);
                    Mapper4Apply(mapper);
                }
                fields[84] = val;
                break;
            case 0x8001:
                fields[85 + (fields[84] & 7)] = val;
                Mapper4Apply(mapper);
                break;
            case 0xA000:
                fields[93] = (byte)(val & 1);
                Mapper4Apply(mapper);
                break;
            case 0xC000:
                fields[94] = val;
                break;
            case 0xC001:
                fields[95] = 0;
                break;
            case 0xE000:
                fields[97] = 0;
                ClearIrq();
                break;
            case 0xE001:
                fields[97] = 1;
                break;
        }
        return val;
    }

    internal static byte Mapper10Write(Mapper10* mapper, ushort address, byte val)
    {
        byte* fields = (byte*)mapper;
        int register = (address >> 12) - 10;
        if (register == 0) {
            fields[84] = (byte)(val & 15);
        } else if (register == 5) {
            fields[93] = (byte)(val & 1);
        } else if (register > 0) {
            fields[86 + register] = (byte)(val & 31);
        }
        // The active banks follow the $FD or $FE register that each latch selects.
        fields[85] = fields[87 + fields[91] - 0xFD];
        fields[86] = fields[89 + fields[92] - 0xFD];
        Mapper10Apply(mapper);
        return val;
    }

    /// <summary>
    /// VRC4: register r (0-3) of each $x000 group is decoded from A1|A3 (bit 0) and A0|A2 (bit 1),
    /// so both the VRC4b and the VRC4d wiring work.
    /// </summary>
    internal static byte Mapper25Write(Mapper25* mapper, ushort address, byte val)
    {
        byte* fields = (byte*)mapper;
        int register = (address >> 1 | address >> 3) & 1 | (address | address >> 2) << 1 & 2;
        switch (address & 0xF000) {
            case 0x8000:
                fields[84] = (byte)(val & 31);
                break;
            case 0x9000:
                if (register == 0) { fields[87] = (byte)(val & 3); } else if (register == 2) { fields[86] = (byte)(val >> 1 & 1); }
                break;
            case 0xA000:
                fields[85] = (byte)(val & 31);
                break;
            case 0xF000:
                if (register == 0) {
                    fields[104] = (byte)(fields[104] & 0xF0 | val & 15);
                } else if (register == 1) {
                    fields[104] = (byte)(fields[104] & 15 | val << 4);
                } else {
                    if (register == 2) {
                        fields[105] = (byte)(val & 1);
                        fields[106] = (byte)(val >> 1 & 1);
                        fields[107] = (byte)(val >> 2 & 1);
                        if (fields[106] != 0) {
                            *(short*)(fields + 110) = fields[104];
                            *(short*)(fields + 108) = 341;
                        }
                    } else {
                        fields[106] = fields[105];
                    }
                    ClearIrq();
                }
                break;
            default:
                Mapper25SetChrBank(mapper, val, (register & 1) != 0, (byte)(((address >> 12) - 11) * 2 + (register >> 1)));
                break;
        }
        Mapper25Apply(mapper);
        return val;
    }

    internal static byte Mapper69Write(Mapper69* mapper, ushort address, byte val)
    {
        if (address <= 0x9FFF) {
            mapper->reg_num = val & 15;
        } else if (address <= 0xBFFF) {
            mapper->reg_value = val;
            Mapper69SetRegister(mapper);
            Mapper69Apply(mapper);
        }
        return val;
    }
}
