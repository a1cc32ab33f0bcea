/*
 * Builds throwaway iNES files in which each 8 KB PRG bank and each 1 KB CHR bank begins with its
 * own index, loads them with LoadRom, writes one mapper's registers through BusWrite and reads
 * back which bank numbers sit in the CPU windows and PPU slots. Scanline IRQs are driven by
 * CartScanline and cycle IRQs by Cycles, with the shared irqLine cleared by hand before each
 * count.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>Mappers through LoadRom and the bus: every 8 KB PRG bank and 1 KB CHR bank begins with its number.</summary>
public unsafe class CartridgeTests
{
    /// <summary>
    /// The mapper number is split over two header bytes: for 66 (0x42), byte 6 gets 0x420 cut to
    /// 0x20 and byte 7 gets 0x40; flags6 fills the low bits of byte 6, bit 0 asking for vertical
    /// mirroring.
    /// </summary>
    static string Rom(int mapper, int prg16, int chr8, int flags6 = 0)
    {
        var b = new byte[16 + prg16 * 16384 + chr8 * 8192];
        Encoding.ASCII.GetBytes("NES\x1A").CopyTo(b, 0);
        b[4] = (byte)prg16; b[5] = (byte)chr8; b[6] = (byte)(mapper << 4 | flags6); b[7] = (byte)(mapper & 0xF0);
        for (int i = 0; i < prg16 * 2; i++) b[16 + i * 8192] = (byte)i;
        for (int i = 0; i < chr8 * 8; i++) b[16 + prg16 * 16384 + i * 1024] = (byte)i;
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, b);
        return path;
    }

    static bool Load(string path)
    {
        fixed (byte* p = Encoding.UTF8.GetBytes(path + "\0")) return Module1.LoadRom((sbyte*)p);
    }

    static void Load(int mapper, int prg16, int chr8, int flags6 = 0) => Assert.True(Load(Rom(mapper, prg16, chr8, flags6)));
    static void W(int address, int val) => Module1.BusWrite((ushort)address, (byte)val);
    static int R(int address) => Module1.BusRead((ushort)address);
    static string Prg() => string.Join(" ", Enumerable.Range(0, 4).Select(i => R(0x8000 + i * 0x2000)));
    static PPU.Mirroring Mirroring => (PPU.Mirroring)Module1.ps.mirroring;
    static string Chr() => string.Join(" ", Enumerable.Range(0, 8).Select(i => Module1.CartPpuRead((ushort)(i * 0x400))));
    /// <summary>
    /// Cycle-counting IRQs see the added cycles only when MapperCatchUp runs, so cycleCount is
    /// raised first.
    /// </summary>
    static void Cycles(int n) { Module1.cycleCount += n; Module1.MapperCatchUp(); }

    [Fact]
    public void NromMirrors16KbAndKeepsChrRomReadOnly()
    {
        Load(0, 1, 1, 1);
        Assert.Equal("0 1 0 1", Prg());
        Assert.Equal(PPU.Mirroring.Vertical, Mirroring);
        Module1.CartPpuWrite(0x0400, 99);
        Assert.Equal("0 1 2 3 4 5 6 7", Chr());
    }

    [Fact]
    public void RefusesBadFilesAndKeepsTheOldCartridge()
    {
        Load(2, 8, 0);
        W(0x8000, 3);
        string shortFile = Rom(0, 2, 1), badMagic = Rom(0, 1, 1);
        // The cut file is shorter than its header claims (16 + 32768 + 8192 bytes), the other
        // lacks the iNES signature, and mapper 200 must be refused; afterwards the mapper-2 board,
        // with bank 3 (banks 6 and 7) and its CHR RAM, must still be loaded.
        File.WriteAllBytes(shortFile, File.ReadAllBytes(shortFile).Take(20000).ToArray());
        File.WriteAllBytes(badMagic, Encoding.ASCII.GetBytes("NOT-AN-iNES-ROM\n"));
        foreach (string path in new[] { "/nonexistent.nes", shortFile, badMagic, Rom(200, 1, 1) })
            Assert.False(Load(path));
        Assert.Equal("6 7 14 15", Prg());
        Module1.CartPpuWrite(0x1C05, 42);
        Assert.Equal(42, Module1.CartPpuRead(0x1C05));
    }

    [Theory]
    [InlineData(2, 16, 0, 9, "18 19 30 31", 0, PPU.Mirroring.Horizontal)]
    [InlineData(3, 2, 4, 2, "0 1 2 3", 16, PPU.Mirroring.Horizontal)]
    [InlineData(7, 8, 0, 0x12, "8 9 10 11", 0, PPU.Mirroring.OneScreenHigh)]
    [InlineData(11, 8, 16, 0x52, "8 9 10 11", 40, PPU.Mirroring.Horizontal)]
    [InlineData(66, 8, 4, 0x21, "8 9 10 11", 8, PPU.Mirroring.Horizontal)]
    public void DiscreteBoardsSwitchOnOneRegister(int mapper, int prg16, int chr8, int val, string prg, int chr0, PPU.Mirroring mirroring)
    {
        // One write anywhere in $8000–$FFFF sets each board; for mapper 11, 0x52 gives 32 KB PRG
        // bank 2 (banks 8–11) and 8 KB CHR bank 5, whose first 1 KB slot is 40.
        Load(mapper, prg16, chr8);
        W(0xFFF0, val);
        Assert.Equal(prg, Prg());
        Assert.Equal(chr0, Module1.CartPpuRead(0));
        Assert.Equal(mirroring, Mirroring);
    }

    static void Mmc1(int address, int val) { for (int i = 0; i < 5; i++) W(address, val >> i); }

    [Fact]
    public void Mmc1ShiftsFiveBitsAndResetRestoresMode3()
    {
        Load(1, 16, 16);
        Assert.Equal("0 1 30 31", Prg());
        // 0x1A is 11010b: vertical mirroring, PRG mode 2 fixing bank 0 at $8000 and switching
        // $C000, and 4 KB CHR banks; PRG 6 then gives 12 13, and CHR 5 and 26 give slots 20–23 and
        // 104–107.
        Mmc1(0x8000, 0x1A);
        Mmc1(0xE000, 6);
        Mmc1(0xA000, 5);
        Mmc1(0xC000, 26);
        Assert.Equal("0 1 12 13", Prg());
        Assert.Equal("20 21 22 23 104 105 106 107", Chr());
        Assert.Equal(PPU.Mirroring.Vertical, Mirroring);
        // One bit is left in the shift register, then bit 7 must reset it and restore PRG mode 3,
        // moving 12 13 to $8000; the later five writes give banks 4 and 5 only if that stray bit
        // was dropped.
        W(0xE000, 1);
        W(0x8000, 0x80);
        Assert.Equal("12 13 30 31", Prg());
        Mmc1(0xE000, 2);
        Assert.Equal("4 5 30 31", Prg());
    }

    [Fact]
    public void Mmc3MapsAllRegistersOnModeChangeAndCountsScanlines()
    {
        Load(4, 32, 32);
        W(0x8000, 6); W(0x8001, 5); W(0x8000, 7); W(0x8001, 40);
        W(0x8000, 0); W(0x8001, 0x0A); W(0x8000, 2); W(0x8001, 0xE4);
        Assert.Equal("5 40 62 63", Prg());
        // Both mode bits at once: bank 62 moves to $8000 and bank 5 to $C000, and the 2 KB pairs
        // (10 11, 0 1) move to $1000 with the 1 KB registers below them.
        W(0x8000, 0xC0);
        Assert.Equal("62 40 5 63", Prg());
        Assert.Equal("228 0 0 0 10 11 0 1", Chr());
        W(0x6123, 77); W(0xA000, 1);
        Assert.Equal(77, R(0x6123));
        Assert.Equal(PPU.Mirroring.Horizontal, Mirroring);
        // Latch 2, reload, enable: the first scanline loads 2 and the next two count to 0, so the
        // IRQ comes on the third; writing $E000 disables it and drops the line.
        W(0xC000, 2); W(0xC001, 0); W(0xE001, 0);
        Module1.irqLine = false;
        Module1.CartScanline(); Module1.CartScanline();
        Assert.False(Module1.irqLine);
        Module1.CartScanline();
        Assert.True(Module1.irqLine);
        W(0xE000, 0);
        Assert.False(Module1.irqLine);
    }

    [Fact]
    public void Mmc5MapsBanksMultipliesAndReportsItsIrq()
    {
        Load(5, 32, 32);
        W(0x5114, 0x81); W(0x5115, 0x82); W(0x5116, 0x83); W(0x5101, 3);
        // i = 0 writes $5128 = 0x18; $5120–$5127 are written last, and the slots are expected to
        // show that set, 0x10–0x17.
        for (int i = 0; i < 12; i++) W(0x5120 + (i + 8) % 12, 0x10 + (i + 8) % 12);
        Assert.Equal("1 2 3 63", Prg());
        Assert.Equal("16 17 18 19 20 21 22 23", Chr());
        W(0x5102, 2); W(0x5103, 1); W(0x6010, 9);
        Assert.Equal(9, R(0x6010));
        W(0x5205, 0xC3); W(0x5206, 0x5A);
        Assert.Equal(0x448E, R(0x5205) | R(0x5206) << 8);
        W(0x5203, 2); W(0x5204, 0x80);
        Module1.irqLine = false;
        for (int i = 0; i < 3; i++) Module1.CartScanline();
        Assert.True(Module1.irqLine);
        // Disabling drops the line but keeps the pending flag, so re-enabling raises it again;
        // reading $5204 gives pending and in-frame bits (0xC0) and clears pending.
        W(0x5204, 0);
        Assert.False(Module1.irqLine);
        W(0x5204, 0x80);
        Assert.True(Module1.irqLine);
        Assert.Equal(0xC0, R(0x5204));
        Assert.False(Module1.irqLine);
    }

    [Theory]
    [InlineData(9, "3 13 14 15", "20 24 20")]
    [InlineData(10, "6 7 14 15", "16 24 20")]
    public void Mmc2AndMmc4LatchesFollowTilesFdAndFe(int mapper, string prg, string chr0)
    {
        Load(mapper, 8, 16);
        W(0xA000, 3); W(0xB000, 4); W(0xC000, 5); W(0xD000, 6); W(0xE000, 7); W(0xF000, 1);
        Assert.Equal(prg, Prg());
        Assert.Equal(PPU.Mirroring.Horizontal, Mirroring);
        Assert.Equal("20 28", Module1.CartPpuRead(0) + " " + Module1.CartPpuRead(0x1000));
        // Slot values are 4 KB bank × 4; $0FDA flips the $0000 latch on MMC4, which reacts to
        // $0FD8–$0FDF, but not on MMC2, which reacts to $0FD8 alone, so 16 against 20.
        Module1.CartPpuRead(0x0FDA);
        string seen = Module1.CartPpuRead(0) + " ";
        Module1.CartPpuRead(0x1FDD);
        Module1.CartPpuRead(0x0FE8);
        Assert.Equal(chr0, seen + Module1.CartPpuRead(0x1000) + " " + Module1.CartPpuRead(0));
    }

    [Fact]
    public void Vrc4DecodesBothWiringsAndCountsCpuCycles()
    {
        Load(25, 16, 32);
        // Writing 2 to $9005 turns on swap mode, putting bank 3 at $C000 and second-last bank 30
        // at $8000; 0 at $9004 must clear it, each address fitting one wiring.
        W(0x8000, 3); W(0xA000, 17); W(0x9005, 2);
        Assert.Equal("30 17 3 31", Prg());
        W(0x9004, 0);
        Assert.Equal("3 17 30 31", Prg());
        W(0xB000, 5); W(0xB002, 2); W(0xB004, 7); W(0xB00C, 1);
        Assert.Equal("37 23 0 0 0 0 0 0", Chr());
        W(0x9000, 3);
        Assert.Equal(PPU.Mirroring.OneScreenHigh, Mirroring);
        // Latch 0xFD comes from nibbles D and F; control 6 enables the IRQ in cycle mode, so the
        // counter passes FE and FF and overflows on the third cycle.
        W(0xF000, 0xD); W(0xF008, 0xF); W(0xF004, 6);
        Module1.irqLine = false;
        Cycles(2);
        Assert.False(Module1.irqLine);
        Cycles(1);
        Assert.True(Module1.irqLine);
        W(0xF00C, 0);
        Assert.False(Module1.irqLine);
    }

    [Fact]
    public void RamboMapsRegistersAndRaisesItsIrqPerLineOrEveryFourCycles()
    {
        Load(64, 8, 16);
        W(0x8000, 0x26); W(0x8001, 2); W(0x8000, 0x27); W(0x8001, 5); W(0x8000, 0x2F); W(0x8001, 9);
        W(0x8000, 0x20); W(0x8001, 5); W(0x8000, 0x28); W(0x8001, 6);
        Assert.Equal("2 5 9 15", Prg());
        Assert.Equal("5 6 2 3 4 5 6 7", Chr());
        W(0xA000, 0);
        Assert.Equal(PPU.Mirroring.Vertical, Mirroring);
        W(0xC000, 1); W(0xC001, 0); W(0xE001, 0);
        Module1.irqLine = false;
        Module1.CartScanline();
        Assert.False(Module1.irqLine);
        Module1.CartScanline();
        Assert.True(Module1.irqLine);
        W(0xE000, 0);
        Assert.False(Module1.irqLine);
        W(0xC001, 1); W(0xE001, 0);
        Cycles(4);
        Assert.False(Module1.irqLine);
        Cycles(4);
        Assert.True(Module1.irqLine);
    }

    [Fact]
    public void Fme7CommandsMapPrgChrAndRomAt6000AndCountCycles()
    {
        Load(69, 16, 32);
        int[] commands = { 9, 1, 10, 2, 11, 3, 8, 7, 0, 0x26, 12, 2, 14, 2, 15, 0, 13, 0x81 };
        for (int i = 0; i < commands.Length; i += 2) { W(0x8000, commands[i]); W(0xA000, commands[i + 1]); }
        Assert.Equal("1 2 3 31", Prg());
        Assert.Equal(7, R(0x6000));
        Assert.Equal(38, Module1.CartPpuRead(0));
        Assert.Equal(PPU.Mirroring.OneScreenLow, Mirroring);
        Module1.irqLine = false;
        Cycles(1);
        Assert.False(Module1.irqLine);
        Cycles(1);
        Assert.True(Module1.irqLine);
    }

    [Fact]
    public void SaveDataRestoresMappingRegistersAndChrRam()
    {
        Load(1, 16, 0);
        Mmc1(0xE000, 5);
        Module1.CartPpuWrite(0x0010, 55);
        MAPPER.SaveData d;
        Module1.CartSave(&d);
        // After saving, the bank changes, a stray bit sits in the shift register and the CHR byte
        // is cleared; the final five writes give 12 13 only if CartLoad also restored the empty
        // shift register.
        Mmc1(0xE000, 2);
        W(0xE000, 1);
        Module1.CartPpuWrite(0x0010, 0);
        Module1.CartLoad(&d);
        Assert.Equal("10 11 30 31", Prg());
        Assert.Equal(55, Module1.CartPpuRead(0x0010));
        Mmc1(0xE000, 6);
        Assert.Equal("12 13 30 31", Prg());
    }
}
