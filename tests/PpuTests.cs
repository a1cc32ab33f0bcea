/*
 * xUnit tests for the PPU. Registers are written and read through PpuRegisterWrite and
 * PpuRegisterRead, and time advances by adding CPU cycles to cycleCount and calling PpuCatchUp,
 * counted as 341/3 cycles per scanline. Reset writes a blank mapper-0 image to a temp path, loads
 * it, sets the mirroring and resets the PPU, so each test starts from the same empty memory.
 * Dispose resets the PPU again so that NMI and rendering are off for whatever runs next.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class PpuTests : IDisposable
{
    /// <summary>Mapper 0, 16 KB PRG, 8 KB CHR RAM.</summary>
    static readonly IntPtr rom = Marshal.StringToHGlobalAnsi(Path.GetTempFileName());

    static void Reset(PPU.Mirroring m = PPU.Mirroring.Vertical)
    {
        // 5 header bytes plus 16 + 16379 zeros make 16400 bytes: the 16-byte header and one 16 KB
        // bank.
        File.WriteAllBytes(Marshal.PtrToStringAnsi(rom), new byte[] { 0x4E, 0x45, 0x53, 0x1A, 1 }.Concat(new byte[16 + 16379]).ToArray());
        Assert.True(Module1.LoadRom((sbyte*)rom));
        Module1.SetMirroring(m);
        Module1.PpuReset();
    }

    /// <summary>Leaves the PPU at power-on (NMI and rendering off) for the tests that run frames.</summary>
    public void Dispose() => Module1.PpuReset();

    static void Cycles(int n) { Module1.cycleCount += n; Module1.PpuCatchUp(); }
    /// <summary>
    /// W writes register r at 0x2000 + r, while R reads at 0x2008 + r, a mirror of the same
    /// registers, so reads also exercise the mirroring.
    /// </summary>
    static void W(int r, int v) => Module1.PpuRegisterWrite((ushort)(0x2000 + r), (byte)v);
    static byte R(int r) => Module1.PpuRegisterRead((ushort)(0x2008 + r));
    /// <summary>
    /// High byte first, then the low byte, which W's byte cast truncates from a.
    /// </summary>
    static void Address(int a) { W(6, a >> 8); W(6, a); }

    [Fact]
    public void StatusReadClearsVblankAndTheToggle()
    {
        Reset();
        // 241 scanlines of 341 dots at three dots per CPU cycle, plus one cycle, lands just inside
        // vertical blank.
        Cycles(241 * 341 / 3 + 1);
        // One $2006 write leaves the toggle half-set. The status read must clear it, or the two
        // Address writes would pair up wrongly and v would not be 0x2345.
        W(6, 0x21);
        Assert.Equal(0x80, R(2) & 0x80);
        Assert.Equal(0, R(2) & 0x80);
        Address(0x2345);
        Assert.Equal(0x2345, Module1.ps.v);
    }

    [Fact]
    public void DataReadsAreBufferedAndIncrementBy1Or32()
    {
        Reset();
        Address(0x2400);
        // 1 and 2 go to 0x2400 and 0x2401 with increment 1. W(0, 4) then switches to increment 32,
        // so 5 goes to 0x2402 and 6 to 0x2422.
        W(7, 1);
        W(7, 2);
        W(0, 4);
        W(7, 5);
        W(7, 6);
        W(0, 0);
        Address(0x2400);
        // The first read only fills the buffer. Each later read returns the byte fetched by the
        // one before, giving 1, 2, 5.
        R(7);
        Assert.Equal(new byte[] { 1, 2, 5 }, new[] { R(7), R(7), R(7) });
        W(0, 4);
        Address(0x2402);
        R(7);
        // The dummy read at 0x2402 buffered 5 and moved v to 0x2422, so the reads return 5 and
        // then 6.
        Assert.Equal(5, R(7));
        Assert.Equal(6, R(7));
        // Palette reads are not buffered; the buffer takes the nametable byte beneath ($2F01).
        Address(0x2F01);
        W(7, 0x77);
        Address(0x3F01);
        W(7, 0x21);
        Address(0x3F01);
        Assert.Equal(0x21, R(7));
        Address(0x2000);
        // This read returns the buffer left by the palette read, 0x77 from 0x2F01, not the byte at
        // 0x2000.
        Assert.Equal(0x77, R(7));
    }

    [Fact]
    public void PaletteMirrors()
    {
        Reset();
        Address(0x3F00);
        for (int i = 0; i < 32; i++)
            W(7, i);
        Address(0x3F00);
        for (int i = 0; i < 32; i++)
            Assert.Equal((i & 3) == 0 ? i | 0x10 : i, R(7));
        Address(0x3F24);
        // 0x3F24 repeats 0x3F04 every 32 bytes, and 0x3F04 shares storage with 0x3F14, hence 0x14.
        Assert.Equal(0x14, R(7));
    }

    /// <summary>As the test ROMs do: $A0-$A3 to the four nametables, read back, then what page 0 holds.</summary>
    [Theory]
    [InlineData(PPU.Mirroring.Vertical, "A2A3A2A3A2")]
    [InlineData(PPU.Mirroring.Horizontal, "A1A1A3A3A1")]
    [InlineData(PPU.Mirroring.SingleScreenA, "A3A3A3A3A3")]
    [InlineData(PPU.Mirroring.SingleScreenB, "A3A3A3A300")]
    [InlineData(PPU.Mirroring.FourScreen, "A0A1A2A3A0")]
    public void MirroringMapsTheFourNametables(PPU.Mirroring m, string expected)
    {
        Reset(m);
        string seen = "";
        for (int n = 0; n < 4; n++)
        {
            // The same offset in each of the four nametables at 0x2000, 0x2400, 0x2800 and 0x2C00.
            Address(0x21E0 + n * 0x400);
            W(7, 0xA0 + n);
        }
        for (int n = 0; n < 5; n++)
        {
            // The fifth read re-reads page 0 after a switch to OneScreenLow. SingleScreenB shows
            // 00 there because its writes never reached page 0.
            if (n == 4)
                Module1.SetMirroring(PPU.Mirroring.OneScreenLow);
            Address(0x21E0 + n % 4 * 0x400);
            // Thrown away, because data reads lag one step behind.
            R(7);
            seen += R(7).ToString("X2");
        }
        Assert.Equal(expected, seen);
    }

    [Fact]
    public void OneNmiPerFrameWhenEnabled()
    {
        Reset();
        Cycles(242 * 341 / 3);
        Assert.False(Module1.nmiLine);
        W(0, 0x80);
        Assert.True(Module1.nmiLine);
        int nmis = 0;
        // 29781 cycles is about one frame. nmiLine is cleared before each cycle, so a count of 3
        // means it is set once per frame rather than held.
        for (int i = 0; i < 3 * 29781; i++)
        {
            Module1.nmiLine = false;
            Cycles(1);
            if (Module1.nmiLine)
                nmis++;
        }
        Assert.Equal(3, nmis);
    }

    /// <summary>
    /// Tile 1 (rows of colours 1 1 3 3 2 2 0 0) at column 2, row 1 with palette 1; sprite 0 is tile 1
    /// flipped, palette 1, on lines 9-16 at x, in front or behind. Line 9 from x = 16, and the hit.
    /// </summary>
    [Theory]
    [InlineData(0x41, 18, "11 11 13 13 22 22 23 23 21 21 01 01", true)]
    [InlineData(0x61, 18, "11 11 13 13 12 12 23 23 21 21 01 01", true)]
    [InlineData(0x41, 20, "11 11 13 13 12 12 22 22 23 23 21 21", false)]
    public void FramePixelsAndSprite0Hit(int attr, int x, string expected, bool hit)
    {
        Reset();
        Module1.InitPalette();
        for (int table = 0; table < 0x2000; table += 0x1000)
        {
            Address(table + 0x10);
            for (int i = 0; i < 16; i++)
                W(7, i < 8 ? 0xF0 : 0x3C);
        }
        Address(0x2022);
        W(7, 1);
        // Column 2, row 1 falls in the top-right quadrant of the first attribute byte, and 0x04
        // gives that quadrant palette 1.
        Address(0x23C0);
        W(7, 0x04);
        foreach (int[] p in new[] { new[] { 0x3F00, 0x01 }, new[] { 0x3F05, 0x11, 0x12, 0x13 }, new[] { 0x3F15, 0x21, 0x22, 0x23 } })
        {
            Address(p[0]);
            for (int i = 1; i < p.Length; i++)
                W(7, p[i]);
        }
        foreach (int b in new[] { 8, 1, attr, x })
            W(4, b);
        // Sprites come from the 0x1000 table, scroll is zeroed, and mask 0x1E shows background and
        // sprites, including the left 8 pixels.
        W(0, 0x08);
        W(5, 0);
        W(5, 0);
        W(1, 0x1E);
        Cycles((262 + 100) * 341 / 3);
        // Each pixel is mapped back to its colour value by its position in colours, so "22" is
        // colour 0x22 and "01" the backdrop.
        string seen = string.Join(" ", Enumerable.Range(16, 12).Select(i => Array.IndexOf(Module1.colours, Module1.frameBuffer[9 * 256 + i]).ToString("X2")));
        Assert.Equal(expected, seen);
        // With x 18 the flipped row 0 0 2 2 3 3 1 1 covers x 18-25. At x 20-21 both sprite and
        // background are opaque, which gives the hit. With x 20 the sprite's first opaque pixels
        // sit at x 22-23 over the tile's transparent pixels and the rest lie past the tile, so
        // there is no hit.
        Assert.Equal(hit, (R(2) & 0x40) != 0);
    }
}
