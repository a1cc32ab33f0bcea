using System;
using System.Runtime.InteropServices;

namespace PPU
{
    /// <summary>
    /// SingleScreenA and SingleScreenB are aliases with the same values as OneScreenLow and
    /// OneScreenHigh, so either name selects the same page in NametableIndex.
    /// </summary>
    public enum Mirroring { Horizontal, Vertical, OneScreenLow, OneScreenHigh, FourScreen, SingleScreenA = OneScreenLow, SingleScreenB = OneScreenHigh }

    /// <summary>The picture state: registers, the scroll registers v/t/x/w, line and dot, OAM, palette, nametable RAM.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct SaveData
    {
        /// <summary>
        /// Save files are the raw bytes of CPU.SaveData, which embeds this struct, so adding,
        /// removing or reordering fields changes the file size and LoadStateCommand then rejects
        /// older saves. w is the write toggle shared by $2005 and $2006, and a $2002 read clears
        /// it.
        /// </summary>
        public byte ctrl, mask, status, oamAddr, buffer, x, w, mirroring, odd, bus;
        public ushort v, t;
        /// <summary>The line, the dot, and the CPU cycle (cycleCount) the PPU has caught up to.</summary>
        public int line, dot, cycle;
        /// <summary>
        /// 64 sprites of four bytes each: Y, tile, attributes, X.
        /// </summary>
        public fixed byte oam[256];
        public fixed byte palette[32];
        /// <summary>
        /// Four 1 KB nametable pages; NametableIndex reaches pages 2 and 3 only through its default
        /// case, which FourScreen takes.
        /// </summary>
        public fixed byte vram[4096];
    }
}

/// <summary>
/// The picture processor: 262 lines of 341 dots, three dots per CPU cycle. Each visible line is drawn
/// at dot 257 from the scroll register v, fetching as the hardware does (per tile the nametable byte,
/// the attribute byte and two pattern bytes, left to right; then the line's sprite patterns).
/// </summary>
unsafe partial class Module1
{
    internal static PPU.SaveData ps;
    /// <summary>
    /// Both buffers hold ARGB pixels and start zeroed. viewerBuffer is shared by the nametable and
    /// pattern viewers, so each viewer fills it and uploads it before the other overwrites it.
    /// </summary>
    internal static uint* frameBuffer = (uint*)calloc(1, 256 * 240 * 4), viewerBuffer = (uint*)calloc(1, 512 * 480 * 4);
    internal static readonly uint[] colours = new uint[64];
    /// <summary>The 2C02's 64 colours as 0xRRGGBB.</summary>
    static readonly int[] nesRgb = {
        0x666666, 0x002A88, 0x1412A7, 0x3B00A4, 0x5C007E, 0x6E0040, 0x6C0600, 0x561D00, 0x333500, 0x0B4800, 0x005200, 0x004F08, 0x00404D, 0, 0, 0,
        0xADADAD, 0x155FD9, 0x4240FF, 0x7527FE, 0xA01ACC, 0xB71E7B, 0xB53120, 0x994E00, 0x6B6D00, 0x388700, 0x0C9300, 0x008F32, 0x007C8D, 0, 0, 0,
        0xFFFEFF, 0x64B0FF, 0x9290FF, 0xC676FF, 0xF36AFF, 0xFE6ECC, 0xFE8170, 0xEA9E22, 0xBCBE00, 0x88D800, 0x5CE430, 0x45E082, 0x48CDDE, 0x4F4F4F, 0, 0,
        0xFFFEFF, 0xC0DFFF, 0xD3D2FF, 0xE8C8FF, 0xFBC2FF, 0xFEC4EA, 0xFECCC5, 0xF7D8A5, 0xE4E594, 0xCFEF96, 0xBDF4AB, 0xB3F3CC, 0xB5EBF2, 0xB8B8B8, 0, 0 };

    /// <summary>Runs the dots of the CPU cycles since the last call, stopping at each dot where something happens.</summary>
    internal static void PpuCatchUp()
    {
        int left = unchecked(cycleCount - ps.cycle) * 3;
        ps.cycle = cycleCount;
        while (left > 0)
        {
            // On odd frames with rendering on, the pre-render line is a dot short, so the event
            // that closes the line fires at dot 340.
            int end = ps.line == 261 && ps.odd != 0 && RenderingEnabled() ? 340 : 341;
            int next = ps.dot < 1 ? 1 : ps.dot < 257 ? 257 : ps.dot < 260 ? 260 : end;
            int step = Math.Min(next - ps.dot, left);
            ps.dot += step;
            left -= step;
            if (ps.dot == next)
                PpuEvent();
        }
    }

    static void PpuEvent()
    {
        // Scroll updates happen only on visible lines and the pre-render line, and only while
        // background or sprites are enabled.
        bool on = RenderingEnabled() && (ps.line < 240 || ps.line == 261);
        if (ps.dot == 1)
        {
            if (ps.line == 241)
            {
                ps.status |= 0x80;
                if ((ps.ctrl & 0x80) != 0)
                    RaiseNmi();
            }
            else if (ps.line == 261)
            {
                ps.status = 0;
                ClearNmi();
            }
        }
        else if (ps.dot == 257)
        {
            // The line is drawn before v changes, so it uses the scroll as it stood for this line.
            if (ps.line < 240)
                RenderLine();
            int v = ps.v;
            if (on && ps.line < 240)
            {
                // The vertical increment of dot 256.
                if ((v & 0x7000) != 0x7000)
                    v += 0x1000;
                else
                {
                    int y = v >> 5 & 31;
                    // When fine Y rolls over into coarse Y, row 29 (the last tile row of a
                    // nametable) wraps to 0 and flips the vertical nametable bit, while row 31
                    // wraps to 0 without the flip.
                    v = (v & 0x0FFF & ~0x3E0) | (y == 29 || y == 31 ? 0 : y + 1) << 5;
                    if (y == 29)
                        v ^= 0x800;
                }
            }
            // Coarse X and the horizontal nametable bit come back from t, so the next line starts
            // at the last written horizontal scroll.
            if (on)
                v = (v & ~0x41F) | (ps.t & 0x41F);
            if (on && ps.line == 261)
                v = (v & ~0x7BE0) | (ps.t & 0x7BE0);
            ps.v = (ushort)v;
        }
        else if (ps.dot == 260)
        {
            if (on)
                CartScanline();
        }
        else
        {
            ps.dot = 0;
            if (++ps.line == 240)
                EndFrame();
            else if (ps.line == 262)
            {
                ps.line = 0;
                ps.odd ^= 1;
            }
        }
    }

    static void RenderLine()
    {
        uint* row = frameBuffer + ps.line * 256;
        // Greyscale (mask bit 0) keeps only bits 4-5 of a colour index.
        int mask = ps.mask, ctrl = ps.ctrl, grey = (mask & 1) != 0 ? 0x30 : 0x3F;
        byte* bg = stackalloc byte[264];
        byte* sp = stackalloc byte[256];
        // With background and sprites both off, the line is the backdrop, palette entry 0.
        if ((mask & 0x18) == 0)
        {
            for (int i = 0; i < 256; i++)
                row[i] = colours[ps.palette[0] & grey];
            return;
        }
        int v = ps.v, fineY = v >> 12, table = (ctrl & 0x10) << 8;
        // 33 tiles are fetched because a fine X of up to 7 pulls pixels from a 33rd tile; bg +=
        // ps.x later skips the first ones.
        for (int tile = 0; tile < 33; tile++)
        {
            int index = PpuRead(0x2000 | (v & 0xFFF));
            int attr = PpuRead(0x23C0 | (v & 0xC00) | (v >> 4 & 0x38) | (v >> 2 & 7));
            // The shift picks the 2x2-tile quadrant: coarse Y bit 1 adds 4 and coarse X bit 1 adds
            // 2. Example: coarse X 2 and coarse Y 0 give shift 2, so bits 2-3.
            int pal = (attr >> ((v >> 4 & 4) | (v & 2)) & 3) << 2;
            int lo = CartPpuRead((ushort)(table | index << 4 | fineY)), hi = CartPpuRead((ushort)(table | index << 4 | fineY | 8));
            for (int px = 0; px < 8; px++)
            {
                int pixel = (lo >> (7 - px) & 1) | (hi >> (7 - px) & 1) << 1;
                // Pixel value 0 stays 0 whatever the palette, so it shows the backdrop and counts
                // as transparent for priority and sprite 0 hit.
                bg[tile * 8 + px] = (byte)(pixel == 0 ? 0 : pal | pixel);
            }
            // Coarse X 31 wraps to 0 and toggles the horizontal nametable bit, moving into the
            // neighbouring nametable.
            v = (v & 31) == 31 ? (v & ~31) ^ 0x400 : v + 1;
        }
        bg += ps.x;
        int height = (ctrl & 0x20) != 0 ? 16 : 8, found = 0;
        for (int i = 0; i < 64; i++)
        {
            // Sprite Y is one less than the first line the sprite shows on, so y is the row within
            // the sprite.
            int y = ps.line - 1 - ps.oam[i * 4];
            if (y < 0 || y >= height)
                continue;
            // Only the first eight in-range sprites in OAM order are drawn; a ninth sets the
            // overflow flag and ends the search.
            if (++found > 8)
            {
                ps.status |= 0x20;
                break;
            }
            int tile = ps.oam[i * 4 + 1], attr = ps.oam[i * 4 + 2], sx = ps.oam[i * 4 + 3];
            if ((attr & 0x80) != 0)
                y = height - 1 - y;
            // For 8x16 sprites, tile bit 0 picks the pattern table and rows 8-15 come from the
            // next tile. Example: tile 0x25, row 10 gives 0x1000 | 0x240 | 0x10 | 2 = 0x1252.
            int address = height == 8 ? (ctrl & 8) << 9 | tile << 4 | y : (tile & 1) << 12 | (tile & 0xFE) << 4 | (y & 8) << 1 | (y & 7);
            int lo = CartPpuRead((ushort)address), hi = CartPpuRead((ushort)(address + 8));
            // Pixels past x 255 are cut off; since only empty slots are written, a lower OAM index
            // keeps its pixel.
            for (int px = 0; px < 8 && sx + px < 256; px++)
            {
                int bit = (attr & 0x40) != 0 ? px : 7 - px;
                int pixel = (lo >> bit & 1) | (hi >> bit & 1) << 1;
                // Bits 0-4 the palette entry, bit 6 behind the background, bit 7 sprite 0.
                if (pixel != 0 && sp[sx + px] == 0)
                    sp[sx + px] = (byte)(0x10 | (attr & 3) << 2 | pixel | (attr & 0x20) << 1 | (i == 0 ? 0x80 : 0));
            }
        }
        for (int x = 0; x < 256; x++)
        {
            int b = (mask & 8) != 0 && (x >= 8 || (mask & 2) != 0) ? bg[x] : 0;
            int s = (mask & 0x10) != 0 && (x >= 8 || (mask & 4) != 0) ? sp[x] : 0;
            // Sprite 0 hit needs both pixels opaque after the left-column clipping above, and it
            // never fires at x 255.
            if ((s & 0x80) != 0 && b != 0 && x != 255)
                ps.status |= 0x40;
            // A sprite pixel wins if the background is transparent or its priority bit is clear.
            // Its index 0x10-0x1F never lands on the mirrored entries because pixel is nonzero.
            row[x] = colours[ps.palette[s != 0 && (b == 0 || (s & 0x40) == 0) ? s & 0x1F : b] & grey];
        }
    }

    /// <summary>The frame to the game screen, and the viewers' images while their windows are open.</summary>
    static void EndFrame()
    {
        PresentFrame(frameBuffer);
        if (nametableTexture != null)
        {
            for (int n = 0; n < 4; n++)
            {
                for (int i = 0; i < 960; i++)
                {
                    int nt = 0x2000 | n << 10, tx = i & 31, ty = i >> 5;
                    int attr = PpuRead(nt | 0x3C0 | ty >> 2 << 3 | tx >> 2);
                    // The four nametables form a 2x2 grid of 256x240 images of 32x30 tiles in the
                    // 512-wide buffer.
                    DrawTile(viewerBuffer + ((n >> 1) * 240 + ty * 8) * 512 + (n & 1) * 256 + tx * 8, 512, (ps.ctrl & 0x10) << 8 | PpuRead(nt | i) << 4, (attr >> ((ty & 2) << 1 | (tx & 2)) & 3) << 2);
                }
            }
            UpdateViewerTexture(viewerBuffer, true);
        }
        if (patterntableTexture != null)
        {
            for (int i = 0; i < 256 * 256; i++)
                viewerBuffer[i] = colours[0x0F];
            // The 512 tiles are laid out as two 16x16 grids side by side, 128 pixels each,
            // starting 64 rows down in a 256x256 image, using background palette 0.
            for (int i = 0; i < 512; i++)
                DrawTile(viewerBuffer + (64 + (i >> 4 & 15) * 8) * 256 + (i >> 8) * 128 + (i & 15) * 8, 256, i << 4, 0);
            UpdateViewerTexture(viewerBuffer, false);
        }
    }

    /// <summary>
    /// pitch is the row length of the target buffer in pixels.
    /// </summary>
    static void DrawTile(uint* at, int pitch, int address, int pal)
    {
        for (int y = 0; y < 8; y++)
        {
            int lo = PatternPeek(address + y), hi = PatternPeek(address + y + 8);
            for (int px = 0; px < 8; px++)
            {
                int pixel = (lo >> (7 - px) & 1) | (hi >> (7 - px) & 1) << 1;
                at[y * pitch + px] = colours[ps.palette[pixel == 0 ? 0 : pal | pixel]];
            }
        }
    }

    /// <summary>A pattern byte for the viewers, read without setting the MMC2/MMC4 latches as CartPpuRead does.</summary>
    static byte PatternPeek(int address) => loadedMapper->rom[loadedMapper->prgSize + loadedMapper->chrMap[address >> 10 & 7] + (address & 0x3FF)];

    /// <summary>$3F10/$14/$18/$1C are $3F00/$04/$08/$0C.</summary>
    static int PaletteIndex(int address) => (address & 0x13) == 0x10 ? address & 0x0F : address & 0x1F;

    static int NametableIndex(int address)
    {
        int page;
        switch ((PPU.Mirroring)ps.mirroring)
        {
            // Horizontal: $2000 and $2400 share page 0, and $2800 and $2C00 share page 1, by
            // address bit 11. Example: $2C05 gives 0x405. Bit 12 is ignored, so $3000-$3EFF mirror
            // $2000-$2EFF.
            case PPU.Mirroring.Horizontal: page = address >> 11 & 1; break;
            case PPU.Mirroring.Vertical: page = address >> 10 & 1; break;
            case PPU.Mirroring.OneScreenLow: page = 0; break;
            case PPU.Mirroring.OneScreenHigh: page = 1; break;
            default: page = address >> 10 & 3; break;
        }
        return page << 10 | (address & 0x3FF);
    }

    static byte PpuRead(int address)
    {
        // Addresses wrap at 14 bits.
        address &= 0x3FFF;
        if (address < 0x2000)
            return CartPpuRead((ushort)address);
        if (address >= 0x3F00)
            return ps.palette[PaletteIndex(address)];
        // Mapper 5 supplies its own nametables; the 0x2FFF mask first folds $3000-$3EFF down to
        // $2000-$2EFF.
        if (loadedMapper != null && loadedMapper->number == 5)
            return Mapper5ReadNametable((Mapper5*)loadedMapper, (ushort)(address & 0x2FFF));
        return ps.vram[NametableIndex(address)];
    }

    /// <summary>
    /// Writes follow PpuRead's routing; palette entries are cut to 6 bits so they always index the
    /// 64-entry colours table.
    /// </summary>
    static void PpuWrite(int address, byte val)
    {
        address &= 0x3FFF;
        if (address < 0x2000)
            CartPpuWrite((ushort)address, val);
        else if (address >= 0x3F00)
            ps.palette[PaletteIndex(address)] = (byte)(val & 0x3F);
        else if (loadedMapper != null && loadedMapper->number == 5)
            Mapper5WriteNametable((Mapper5*)loadedMapper, (ushort)(address & 0x2FFF), val);
        else
            ps.vram[NametableIndex(address)] = val;
    }

    /// <summary>Power-on state; the mirroring the cartridge set stays.</summary>
    internal static void PpuReset()
    {
        byte mirroring = ps.mirroring;
        ps = default;
        ps.mirroring = mirroring;
        // Setting cycle to the current count keeps the next catch-up from running dots for cycles
        // before the reset.
        ps.cycle = cycleCount;
    }

    internal static int CurrentScanline() => ps.line;
    /// <summary>The first visible line.</summary>
    internal static int FirstVisibleLine() => 0;
    internal static bool RenderingEnabled() => (ps.mask & 0x18) != 0;
    internal static void SetMirroring(PPU.Mirroring mirroring) => ps.mirroring = (byte)mirroring;

    /// <summary>The 64 colours as ARGB.</summary>
    internal static void InitPalette()
    {
        // colours stays all zero until this runs, so it must come before the first frame; alpha is
        // set opaque.
        for (int i = 0; i < 64; i++)
            colours[i] = 0xFF000000 | (uint)nesRgb[i];
    }

    /// <summary>CPU read of $2000-$3FFF.</summary>
    internal static byte PpuRegisterRead(ushort address)
    {
        // Catching up first makes the flags and v reflect the dot on which the CPU access happens.
        PpuCatchUp();
        switch (address & 7)
        {
            case 2:
                // The top three bits come from status and the rest from the last bus value; the
                // read clears vblank and the write toggle.
                ps.bus = (byte)((ps.status & 0xE0) | (ps.bus & 0x1F));
                ps.status &= 0x7F;
                ps.w = 0;
                break;
            case 4:
                ps.bus = ps.oam[ps.oamAddr];
                break;
            case 7:
                int a = ps.v & 0x3FFF;
                // Palette reads come at once; the buffer takes the nametable byte beneath them.
                ps.bus = a >= 0x3F00 ? PpuRead(a) : ps.buffer;
                // Reads below $3F00 return the previous buffer, one read behind. Palette reads
                // return at once and refill the buffer from the nametable byte 0x1000 below.
                ps.buffer = PpuRead(a >= 0x3F00 ? a - 0x1000 : a);
                ps.v = (ushort)(ps.v + ((ps.ctrl & 4) != 0 ? 32 : 1));
                break;
        }
        // Registers 0, 1, 3, 5 and 6 are write-only, and reading them returns the last bus value.
        return ps.bus;
    }

    /// <summary>CPU write of $2000-$3FFF.</summary>
    internal static byte PpuRegisterWrite(ushort address, byte val)
    {
        PpuCatchUp();
        ps.bus = val;
        switch (address & 7)
        {
            case 0:
                // Turning NMI on while vblank is already set raises it at once.
                if ((ps.ctrl & 0x80) == 0 && (val & 0x80) != 0 && (ps.status & 0x80) != 0)
                    RaiseNmi();
                ps.ctrl = val;
                // t bits 10-11 hold the nametable select.
                ps.t = (ushort)((ps.t & ~0xC00) | (val & 3) << 10);
                break;
            case 1:
                ps.mask = val;
                break;
            case 3:
                ps.oamAddr = val;
                break;
            case 4:
                // oamAddr is a byte, so it wraps from 255 to 0.
                ps.oam[ps.oamAddr++] = val;
                break;
            case 5:
                if (ps.w == 0)
                {
                    // The first $2005 write sets coarse X and fine X; the second puts fine Y in
                    // bits 12-14 and coarse Y in bits 5-9. Example: 0x7D gives fine Y 5 and coarse
                    // Y 15.
                    ps.t = (ushort)((ps.t & ~31) | val >> 3);
                    ps.x = (byte)(val & 7);
                }
                else
                    ps.t = (ushort)((ps.t & 0x0C1F) | (val & 7) << 12 | (val & 0xF8) << 2);
                ps.w ^= 1;
                break;
            case 6:
                // The first $2006 write sets bits 8-13 and clears bit 14; only the second write,
                // the low byte, copies t into v.
                if (ps.w == 0)
                    ps.t = (ushort)((ps.t & 0xFF) | (val & 0x3F) << 8);
                else
                    ps.v = ps.t = (ushort)((ps.t & 0xFF00) | val);
                ps.w ^= 1;
                break;
            case 7:
                PpuWrite(ps.v, val);
                ps.v = (ushort)(ps.v + ((ps.ctrl & 4) != 0 ? 32 : 1));
                break;
        }
        return val;
    }

    internal static void PpuSave(PPU.SaveData* d) => *d = ps;

    internal static void PpuLoad(PPU.SaveData* d) => ps = *d;
}
