/*
 * Implements bank switching, nametable handling and interrupt counters for several cartridge
 * mappers, plus copying of sound oscillator state to and from packed snapshot bytes and some setup
 * and read helpers for a band-limited sample buffer. Most write handlers store register values in
 * a state struct and then call an Apply routine, which turns those values into MapPrg, MapChr and
 * SetMirroring calls. Mapper5MapChr instead fills its own table of 1 KB CHR page offsets.
 * Interrupt state goes to the CPU through RaiseIrq and ClearIrq, and the counters advance only
 * when Mapper5Scanline, Mapper64ClockIrq and Mapper69ClockCpu are called. avs through avv load
 * oscillators from snapshot bytes, avw through avz write the same offsets back, and awa and awb
 * handle the shared envelope bytes in both directions.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.IO.Compression;

internal static partial class Module1
{
    /// <summary>
    /// Routes a CPU write by address. Writes to 0x6000-0x7FFF go to Mapper5WritePrgRam and writes
    /// to 0x5000-0x5015 go to Mapper5Write, and their results are returned. Any other address
    /// updates a register field, then calls Mapper5Apply and returns the written value.
    /// </summary>
    internal static unsafe byte Mapper5CpuWrite(Mapper5* e, ushort address, byte val)
    {
        byte result;
        if (address >= 0x6000 & address <= 0x7FFF)
        {
            result = Mapper5WritePrgRam(e, address, val);
        }
        else if (address >= 0x5000 & address <= 0x5015)
        {
            result = Mapper5Write(e, address, val);
        }
        else
        {
            switch (address)
            {
                case 0x5100:
                    {
                        // Only the low two bits are kept, so prg_mode ranges 0-3; writing 0xFF
                        // stores 3.
                        e->prg_mode = (byte)(val & 3);
                        break;
                    }

                case 0x5101:
                    {
                        e->chr_mode = (byte)(val & 3);
                        break;
                    }

                case 0x5102:
                    {
                        // This is stored as a 0/1 flag that is set only when the low two bits
                        // equal 2. Example: 0x06 gives 1 and 0x03 gives 0.
                        e->wram_protect_A = (byte)((val & 3) == 2 ? 1 : 0);
                        break;
                    }

                case 0x5103:
                    {
                        // The flag is set only when the low two bits equal 1. Each protect flag is
                        // recomputed only by a write to its own register.
                        e->wram_protect_B = (byte)((val & 3) == 1 ? 1 : 0);
                        break;
                    }

                case 0x5104:
                    {
                        e->exram_mode = (byte)(val & 3);
                        break;
                    }

                case 0x5105:
                    {
                        // All eight bits are kept, because Mapper5ReadNametable and
                        // Mapper5WriteNametable take a separate 2-bit selector for each of the
                        // four nametables from this byte.
                        e->nametable_mode = val;
                        break;
                    }

                case 0x5106:
                    {
                        e->fill_tile = val;
                        break;
                    }

                case 0x5107:
                    {
                        e->fill_attr = val;
                        break;
                    }

                case 0x5113:
                    {
                        e->select_PRG_RAM = (byte)(val & 7);
                        break;
                    }

                case 0x5114:
                    {
                        // Bit 7 is split off into is_ROM_PRG and the low seven bits are the bank.
                        // Example: 0x85 gives bank 5 with is_ROM_PRG set.
                        e->bank_PRG[0] = (byte)(val & 127);
                        e->is_ROM_PRG[0] = (byte)((val & 128) != 0 ? 1 : 0);
                        break;
                    }

                case 0x5115:
                    {
                        e->bank_PRG[1] = (byte)(val & 127);
                        e->is_ROM_PRG[1] = (byte)((val & 128) != 0 ? 1 : 0);
                        break;
                    }

                case 0x5116:
                    {
                        e->bank_PRG[2] = (byte)(val & 127);
                        e->is_ROM_PRG[2] = (byte)((val & 128) != 0 ? 1 : 0);
                        break;
                    }

                case 0x5117:
                    {
                        // Only the bank number is stored for the fourth slot; is_ROM_PRG[3] keeps
                        // its previous value.
                        e->bank_PRG[3] = (byte)(val & 127);
                        break;
                    }

                case 0x5120:
                case 0x5121:
                case 0x5122:
                case 0x5123:
                case 0x5124:
                case 0x5125:
                case 0x5126:
                case 0x5127:
                case 0x5128:
                case 0x5129:
                case 0x512A:
                case 0x512B:
                    {
                        byte index;
                        // The low nibble of 0x5120-0x512B gives an index from 0 to 11. Example:
                        // 0x512A gives 10.
                        index = (byte)(address & 15);
                        // upper_CHR_bits from the last 0x5130 write is ORed in at this point. So
                        // 0x5130 has to be written before the bank register it should affect.
                        e->bank_CHR[index] = (byte)(val | e->upper_CHR_bits);
                        // This becomes 0 for indexes 0-7 and 1 for indexes 8-11, recording which
                        // register group was written last.
                        e->chr_upper_last = (byte)(index >> 3);
                        break;
                    }

                case 0x5130:
                    {
                        // Bits 0-1 move to bits 6-7, above the 6-bit extended attribute bank used
                        // in Mapper5ReadNametable.
                        e->upper_CHR_bits = (byte)((val & 3) << 6);
                        break;
                    }

                case 0x5200:
                    {
                        e->split_mode = val;
                        break;
                    }

                case 0x5201:
                    {
                        e->split_scroll = val;
                        break;
                    }

                case 0x5202:
                    {
                        e->split_bank = val;
                        break;
                    }

                case 0x5203:
                    {
                        // This value is compared against scanline_counter in Mapper5Scanline.
                        e->irq_scanline = val;
                        break;
                    }

                case 0x5204:
                    {
                        e->irq_enabled = (byte)((val & 128) != 0 ? 1 : 0);
                        // Enabling while an interrupt is already pending raises it at once instead
                        // of waiting for the next match; disabling lowers it and keeps it pending.
                        if (e->irq_enabled != 0 && e->irq_pending != 0)
                        {
                            RaiseIrq();
                        }
                        else
                        {
                            ClearIrq();
                        }
                        break;
                    }

                case 0x5205:
                    {
                        e->multiplicand = val;
                        break;
                    }

                case 0x5206:
                    {
                        e->multiplier = val;
                        break;
                    }
            }

            // The check runs after the switch on the raw address and covers the 1 KB window
            // 0x5C00-0x5FFF. The offset from 0x5C00 gives an index of 0-1023 into internal_exram.
            if (address >= 0x5C00 & address <= 0x5FFF)
            {
                if (e->exram_mode == 0 | e->exram_mode == 1)
                {
                    // In modes 0 and 1 the byte is stored only while ppu_in_frame is set; outside
                    // a frame, 0 is written instead. Mode 3 leaves exram unchanged.
                    e->internal_exram[address - 0x5C00] = (byte)(e->ppu_in_frame != 0 ? val : 0);
                }
                else if (e->exram_mode == 2)
                {
                    // Mode 2 stores the byte whatever the frame state.
                    e->internal_exram[address - 0x5C00] = val;
                }
            }
            // Mapper5Apply runs after every write not routed above, including addresses that no
            // case matches.
            Mapper5Apply(e);
            result = val;
        }
        return result;
    }

    /// <summary>
    /// Maps a CHR bank of pageSize KB into a slot by writing byte offsets into page_ptr, one entry
    /// per 1 KB. Mapper5ReadNametable calls it with pageSize 4 for slots 0 and 1.
    /// </summary>
    internal static unsafe void Mapper5MapChr(Mapper5* e, int pageSize, int slot, int bank)
    {
        int i;
        if (bank < 0)
        {
            byte totalPageCount;
            // A negative bank counts back from the end. Example: a 256 KB CHR with 8 KB pages has
            // 32 pages, so bank -1 becomes 31.
            totalPageCount = (byte)((uint)e->chr_size / (uint)(pageSize * 1024));
            bank = bank + totalPageCount;
        }

        // Fills pageSize consecutive 1 KB entries starting at pageSize * slot. Offsets wrap modulo
        // chr_size, so banks past the end mirror. Example: pageSize 8, slot 2, bank 3 sets entries
        // 16-23 to 24576, 25600 and so on.
        for (i = 0; i <= pageSize - 1; i++)
        {
            byte pageIndex;
            // The entry index is pageSize * slot + i. With pageSize 4 and slot 1, entries 4-7 are
            // written.
            pageIndex = (byte)(pageSize * slot + i);
            // The modulo divides by chr_size, so chr_size has to be nonzero before any mapping is
            // done.
            e->page_ptr[pageIndex] = (int)((uint)(pageSize * 1024 * bank + i * 1024) % (uint)e->chr_size);
        }
    }

    /// <summary>
    /// Returns the byte a PPU read sees in nametable space. In exram_mode 1, a tile fetch first
    /// remaps CHR from exram, and an attribute fetch returns a byte built from the saved
    /// extended_attr. Otherwise, and after that remap, the 2-bit selector from nametable_mode picks
    /// the source.
    /// </summary>
    internal static unsafe byte Mapper5ReadNametable(Mapper5* e, ushort address)
    {
        byte returnValue = default(byte);
        if (e->exram_mode == 1)
        {
            // extended attribute mode
            if ((address & 0x3C0) != 0x3C0)
            {
                // Addresses with bits 6-9 all set (offsets 0x3C0-0x3FF within each 1 KB table)
                // take the attribute branch; all other addresses take this tile branch.
                byte exramAddress;
                byte attr6Bits;
                // The low 5 bits and the next 5 bits give a column and a row, and row * 32 +
                // column indexes 0-1023 of internal_exram. Example: 0x2045 gives column 5, row 2
                // and index 69.
                exramAddress = (byte)(address & 31);
                attr6Bits = (byte)(address >> 5 & 31);
                // The byte is kept in extended_attr because the next attribute fetch reads its top
                // two bits.
                e->extended_attr = e->internal_exram[exramAddress + attr6Bits * 32];
                // The low 6 bits of the exram byte and the two bits from 0x5130 form the bank that
                // Mapper5MapChr maps into both 4 KB slots.
                e->extended_attr_return = (byte)((e->extended_attr & 63) | e->upper_CHR_bits);
                Mapper5MapChr(e, 4, 0, e->extended_attr_return);
                Mapper5MapChr(e, 4, 1, e->extended_attr_return);
            }
            else
            {
                byte attr;
                // The top two bits of the last tile fetch's exram byte are copied into all four
                // 2-bit fields. Example: extended_attr 0x80 gives attr 2 and a return value of
                // 0xAA.
                attr = (byte)(e->extended_attr >> 6);
                returnValue = (byte)((attr << 6) | (attr << 4) | (attr << 2) | attr);
                // Attribute fetches return here and never reach the nametable_mode selection
                // below.
                return returnValue;
            }
        }

        byte selectPageBits;
        byte exram_nametable;
        byte internal_nametable;
        // Address bits 10-11 pick one of four tables. Shifting right by 9 and masking with 6 gives
        // twice that table number, which is the shift into nametable_mode. Example: 0x2800 gives
        // 4, so bits 4-5 of nametable_mode choose the source.
        selectPageBits = (byte)((address >> 9) & 6);
        // The 2-bit result chooses the source: 0 and 1 are the internal tables, 2 is exram and 3
        // is the fill tile and attribute.
        exram_nametable = (byte)(e->nametable_mode >> (int)selectPageBits & 3);
        switch (exram_nametable)
        {
            case 0:
                {
                    // nametable 0
                    returnValue = e->internal_nametable0[address % 1024];
                    break;
                }

            case 1:
                {
                    // nametable 1
                    returnValue = e->internal_nametable1[address % 1024];
                    break;
                }

            case 2:
                {
                    // exram
                    if (e->exram_mode == 0 | e->exram_mode == 1)
                    {
                        // In modes 0 and 1, exram serves as a nametable; in modes 2 and 3, reads
                        // return 0.
                        returnValue = e->internal_exram[address % 1024];
                    }
                    else
                    {
                        returnValue = 0;
                    }

                    break;
                }

            case 3:
                {
                    // fill mode tile
                    if ((address & 0x3C0) != 0x3C0)
                    {
                        // except attribute address
                        internal_nametable = e->fill_tile;
                    }
                    else
                    {
                        // attribute
                        internal_nametable = e->fill_attr;
                    }

                    returnValue = internal_nametable;
                    break;
                }
        }

        return returnValue;
    }

    /// <summary>
    /// Stores a PPU nametable write using the same per-table selector as Mapper5ReadNametable. A
    /// selector of 3 (fill), or exram in modes 2 and 3, drops the write and returns 0; the other
    /// cases return the value written.
    /// </summary>
    internal static unsafe byte Mapper5WriteNametable(Mapper5* e, ushort address, byte val)
    {
        byte returnValue = default(byte);
        byte selectPageBits;
        byte exram_nametable;
        selectPageBits = (byte)((address >> 9) & 6);
        exram_nametable = (byte)(e->nametable_mode >> (int)selectPageBits & 3);
        // what happens on write to internal NT RAM
        switch (exram_nametable)
        {
            case 0:
                {
                    // nametable 0
                    e->internal_nametable0[address % 1024] = val;
                    returnValue = val;
                    break;
                }

            case 1:
                {
                    // nametable 1
                    e->internal_nametable1[address % 1024] = val;
                    returnValue = val;
                    break;
                }

            case 2:
                {
                    // exram
                    if (e->exram_mode == 0 | e->exram_mode == 1)
                    {
                        // Unlike CPU writes to 0x5C00-0x5FFF, this store does not depend on
                        // ppu_in_frame.
                        e->internal_exram[address % 1024] = val;
                        returnValue = val;
                    }

                    break;
                }
        }

        return returnValue;
    }

    /// <summary>
    /// Clears ppu_in_frame when RenderingEnabled() is false or CurrentScanline() lies outside 0
    /// through FirstVisibleLine() + 239, so the next Mapper5Scanline call starts a new frame.
    /// </summary>
    internal static unsafe void Mapper5UpdateInFrame(Mapper5* e)
    {
        bool inVisibleLines;
        // FirstVisibleLine() + 239 is the last of 240 lines counted from the first visible one.
        inVisibleLines = CurrentScanline() >= 0 && CurrentScanline() <= FirstVisibleLine() + 239;
        if (!RenderingEnabled() | !inVisibleLines)
        {
            e->ppu_in_frame = 0;
        }
    }

    /// <summary>
    /// Per-scanline step. The first call after ppu_in_frame clears resets the counter and the
    /// pending flag and calls ClearIrq. Later calls count up and flag a match.
    /// </summary>
    internal static unsafe void Mapper5Scanline(Mapper5* e)
    {
        if (e->ppu_in_frame == 0)
        {
            e->ppu_in_frame = 1;
            e->irq_pending = 0;
            e->scanline_counter = 0;
            ClearIrq();
        }
        else
        {
            // The count restarts at 0 on the first call of each frame. With irq_scanline 5, the
            // match therefore comes on the sixth call of the frame.
            e->scanline_counter += 1;
            if (e->scanline_counter == e->irq_scanline)
            {
                // irq_pending stays set even while the interrupt is disabled, so a later write to
                // 0x5204 that enables it raises the interrupt at once.
                e->irq_pending = 1;
                if (e->irq_enabled != 0)
                {
                    RaiseIrq();
                }
            }
        }
    }

    /// <summary>
    /// Applies one bank write using bank_data, with the target chosen by the low nibble of
    /// bank_control. Bit 7 (cmdPart) swaps the CHR halves, bit 5 (use8K) decides whether registers
    /// 0 and 1 also fill the neighbouring slot, and bit 6 rotates the PRG slots. Mirroring is set
    /// again at the end of every call.
    /// </summary>
    internal static unsafe void Mapper64Apply(Mapper64* e)
    {
        bool use8K;
        int cmdPart;
        use8K = (e->bank_control & 0x20) != 0;
        cmdPart = e->bank_control & 0x80;
        // Nibble values 0xA-0xE match no case, so for them only the mirroring update runs.
        switch (e->bank_control & 0xF)
        {
            case 0x0:
                {
                    // With use8K clear, register 0 maps the same bank_data into two adjacent 1 KB
                    // slots: 0 and 1, or 4 and 5 when bit 7 is set.
                    if (cmdPart == 0)
                    {
                        MapChr((Mapper*)e, 1, 0, e->bank_data);
                        if (!use8K)
                            MapChr((Mapper*)e, 1, 1, e->bank_data);
                    }
                    else
                    {
                        MapChr((Mapper*)e, 1, 4, e->bank_data);
                        if (!use8K)
                            MapChr((Mapper*)e, 1, 5, e->bank_data);
                    }

                    break;
                }

            case 0x1:
                {
                    if (cmdPart == 0)
                    {
                        MapChr((Mapper*)e, 1, 2, e->bank_data);
                        if (!use8K)
                            MapChr((Mapper*)e, 1, 3, e->bank_data);
                    }
                    else
                    {
                        MapChr((Mapper*)e, 1, 6, e->bank_data);
                        if (!use8K)
                            MapChr((Mapper*)e, 1, 7, e->bank_data);
                    }

                    break;
                }

            case 0x2:
                {
                    // Registers 2-5 each target a single 1 KB slot: slots 4-7 normally, or slots
                    // 0-3 when bit 7 is set.
                    if (cmdPart == 0)
                    {
                        MapChr((Mapper*)e, 1, 4, e->bank_data);
                    }
                    else
                    {
                        MapChr((Mapper*)e, 1, 0, e->bank_data);
                    }

                    break;
                }

            case 0x3:
                {
                    if (cmdPart == 0)
                    {
                        MapChr((Mapper*)e, 1, 5, e->bank_data);
                    }
                    else
                    {
                        MapChr((Mapper*)e, 1, 1, e->bank_data);
                    }

                    break;
                }

            case 0x4:
                {
                    if (cmdPart == 0)
                    {
                        MapChr((Mapper*)e, 1, 6, e->bank_data);
                    }
                    else
                    {
                        MapChr((Mapper*)e, 1, 2, e->bank_data);
                    }

                    break;
                }

            case 0x5:
                {
                    if (cmdPart == 0)
                    {
                        MapChr((Mapper*)e, 1, 7, e->bank_data);
                    }
                    else
                    {
                        MapChr((Mapper*)e, 1, 3, e->bank_data);
                    }

                    break;
                }

            case 0x6:
                {
                    // Bit 6 moves register 6 from 8 KB slot 0 to slot 1, register 7 from slot 1 to
                    // slot 2, and register 0xF from slot 2 to slot 0. Example: bank_control 0x46
                    // with bank_data 3 maps PRG bank 3 at slot 1.
                    if ((e->bank_control & 0x40) == 0)
                    {
                        MapPrg((Mapper*)e, 8, 0, e->bank_data);
                    }
                    else
                    {
                        MapPrg((Mapper*)e, 8, 1, e->bank_data);
                    }

                    break;
                }

            case 0x7:
                {
                    if ((e->bank_control & 0x40) == 0)
                    {
                        MapPrg((Mapper*)e, 8, 1, e->bank_data);
                    }
                    else
                    {
                        MapPrg((Mapper*)e, 8, 2, e->bank_data);
                    }

                    break;
                }

            case 0x8:
                {
                    // Registers 8 and 9 only take effect with use8K set. They fill the slots that
                    // registers 0 and 1 leave alone in that mode: 1 and 3, or 5 and 7 when bit 7
                    // is set.
                    if (cmdPart == 0)
                    {
                        if (use8K)
                        {
                            MapChr((Mapper*)e, 1, 1, e->bank_data);
                        }
                    }
                    else if (use8K)
                    {
                        MapChr((Mapper*)e, 1, 5, e->bank_data);
                    }

                    break;
                }

            case 0x9:
                {
                    if (cmdPart == 0)
                    {
                        if (use8K)
                        {
                            MapChr((Mapper*)e, 1, 3, e->bank_data);
                        }
                    }
                    else if (use8K)
                    {
                        MapChr((Mapper*)e, 1, 7, e->bank_data);
                    }

                    break;
                }

            case 0xF:
                {
                    if ((e->bank_control & 0x40) == 0)
                    {
                        MapPrg((Mapper*)e, 8, 2, e->bank_data);
                    }
                    else
                    {
                        MapPrg((Mapper*)e, 8, 0, e->bank_data);
                    }

                    break;
                }
        }

        // Set mirroring
        PPU.Mirroring mirror;
        // Because mirroring is rebuilt from mirror_horiz here, the Mapper64Apply call in
        // Mapper64Load restores it as well.
        mirror = e->mirror_horiz != 0 ? PPU.Mirroring.Horizontal : PPU.Mirroring.Vertical;
        SetMirroring(mirror);
    }

    /// <summary>
    /// Decodes writes to 0x8000-0xFFFF in four 8 KB ranges, each with an even-address and an
    /// odd-address register chosen by bit 0 of the address. It returns val on every path.
    /// </summary>
    internal static unsafe byte Mapper64Write(Mapper64* e, ushort address, byte val)
    {
        {
            var withBlock = e;
            bool evenaddress;
            // Example: 0x8001 is odd, so it is the data register of the first range.
            evenaddress = address % 2 == 0;
            if (address >= 0x8000 & address <= 0x9FFF)
            {
                if (evenaddress)
                {
                    withBlock->bank_control = val;
                }
                else
                {
                    // Only the data write remaps banks, so bank_control must be written first.
                    withBlock->bank_data = val;
                    Mapper64Apply(e);
                }
            }
            else if (address >= 0xA000 & address <= 0xBFFF)
            {
                // Mirroring
                if (evenaddress)
                {
                    // Only bit 0 is stored, and mirroring is applied at once without
                    // Mapper64Apply. Odd addresses in this range are ignored.
                    withBlock->mirror_horiz = (byte)(val & 1);
                    SetMirroring(withBlock->mirror_horiz != 0 ? PPU.Mirroring.Horizontal : PPU.Mirroring.Vertical);
                }
            }
            else if (address >= 0xC000 & address <= 0xDFFF)
            {
                if (evenaddress)
                {
                    // Setting the latch alone leaves the running counter unchanged.
                    withBlock->IRQ_latch = val;
                }
                else
                {
                    withBlock->IRQ_mode = (byte)(val & 1);
                    // The counter takes IRQ_latch on the next Mapper64ClockIrq call.
                    withBlock->IRQ_reload = 1;
                }
            }
            else if (address >= 0xE000 & address <= 0xFFFF)
            {
                if (evenaddress)
                {
                    // An even-address write disables the interrupt and clears any pending one.
                    // Since Mapper64ClockIrq sets IRQ_pending only while enabled, nothing is
                    // flagged again until an odd-address write re-enables it.
                    withBlock->IRQ_enabled = 0;
                    if (withBlock->IRQ_pending != 0)
                    {
                        withBlock->IRQ_pending = 0;
                        ClearIrq();
                    }
                }
                else
                {
                    withBlock->IRQ_enabled = 1;
                }
            }

            return val;
        }
    }

    /// <summary>
    /// Performs one counter step. It reloads from IRQ_latch when the counter is at zero or below or
    /// a reload was requested, and otherwise decrements. Example: with latch 2 after a reload
    /// request, the calls give 2, 1, then 0, which flags pending on the third call. A latch of 0
    /// flags on the reloading call itself.
    /// </summary>
    internal static unsafe void Mapper64ClockIrq(Mapper64* e)
    {
        if (e->IRQ_cnt <= 0 || e->IRQ_reload != 0)
        {
            e->IRQ_reload = 0;
            e->IRQ_cnt = e->IRQ_latch;
        }
        else
        {
            e->IRQ_cnt -= 1;
        }

        if (e->IRQ_enabled != 0 && e->IRQ_cnt <= 0)
        {
            // Only the pending flag is set here; Mapper64ClockIrq never calls RaiseIrq.
            e->IRQ_pending = 1;
        }
    }

    internal static unsafe void Mapper64Load(Mapper64* e, in MAPPER.SaveData loadedData)
    {
        LoadSaveData((Mapper*)e, loadedData);
        // LoadSaveData restores the fields, then Mapper64Apply sets banks and mirroring from the
        // restored bank_control and bank_data.
        Mapper64Apply(e);
    }

    /// <summary>
    /// bank_num holds the PRG number in bits 4-5 and the CHR number in bits 0-1. Example: 0x21
    /// selects 32 KB PRG bank 2 and 8 KB CHR bank 1.
    /// </summary>
    internal static unsafe void Mapper66Apply(Mapper66* e)
    {
        MapPrg((Mapper*)e, 32, 0, e->bank_num >> 4);
        MapChr((Mapper*)e, 8, 0, e->bank_num & 3);
    }

    internal static unsafe byte Mapper66Write(Mapper66* e, ushort address, byte val)
    {
        {
            var withBlock = e;
            if (address >= 0x8000)
            {
                // Any write at 0x8000 or above sets the register, and the 0x33 mask drops bits 2-3
                // and 6-7. Example: 0xFF stores 0x33.
                withBlock->bank_num = (byte)(val & 0x33);
                Mapper66Apply(e);
            }
        }

        return val;
    }

    /// <summary>
    /// Maps PRG_banks 1-3 into 8 KB slots 0-2 and fixes slot 3 at bank -1. It then maps eight 1 KB
    /// CHR banks and sets mirroring from reg_9, whose values 0-3 each have a case. PRG_banks[0] is
    /// not used here.
    /// </summary>
    internal static unsafe void Mapper69Apply(Mapper69* e)
    {
        MapPrg((Mapper*)e, 8, 0, e->PRG_banks[1]);
        MapPrg((Mapper*)e, 8, 1, e->PRG_banks[2]);
        MapPrg((Mapper*)e, 8, 2, e->PRG_banks[3]);
        MapPrg((Mapper*)e, 8, 3, -1);
        for (int i = 0; i <= 7; i++)
        {
            MapChr((Mapper*)e, 1, i, e->CHR_banks[i]);
        }

        switch (e->reg_9)
        {
            case 0:
                {
                    SetMirroring(PPU.Mirroring.Vertical);
                    break;
                }

            case 1:
                {
                    SetMirroring(PPU.Mirroring.Horizontal);
                    break;
                }

            case 2:
                {
                    SetMirroring(PPU.Mirroring.SingleScreenA);
                    break;
                }

            case 3:
                {
                    SetMirroring(PPU.Mirroring.SingleScreenB);
                    break;
                }
        }
    }

    /// <summary>
    /// Stores the value for register reg_num only. Mapper69SetRegister does not call
    /// Mapper69Apply, so mapping changes need a separate Mapper69Apply call.
    /// </summary>
    internal static unsafe void Mapper69SetRegister(Mapper69* e)
    {
        // Registers 0-7 set the eight CHR banks directly. A reg_num above 15 matches no branch and
        // changes nothing.
        if (e->reg_num >= 0 & e->reg_num <= 7)
        {
            e->CHR_banks[e->reg_num] = e->reg_value;
        }
        else if (e->reg_num == 8)
        {
            e->PRG_banks[0] = e->reg_value;
        }
        else if (e->reg_num >= 9 & e->reg_num <= 11)
        {
            // Registers 9-11 land in PRG_banks 1-3 with the value masked to 6 bits. Example:
            // reg_num 10 with value 0xC5 stores 5 in PRG_banks[2].
            var index = e->reg_num - 8;
            e->PRG_banks[index] = (byte)(e->reg_value & 0x3F);
        }
        else if (e->reg_num == 12)
        {
            e->reg_9 = (byte)(e->reg_value & 3);
        }
        else if (e->reg_num == 13)
        {
            // Every write to register 13 lowers the interrupt line before the two flags are
            // updated, which acknowledges an interrupt that was already raised.
            ClearIrq();
            e->IRQ_counter_enabled = (byte)(e->reg_value & 1);
            e->IRQ_enabled = (byte)((e->reg_value & 128) != 0 ? 1 : 0);
        }
        else if (e->reg_num == 14)
        {
            // Register 14 assigns the whole counter, and register 15 then keeps only its low byte.
            // Writing 14 and then 15 therefore sets both halves.
            e->IRQ_counter = e->reg_value;
        }
        else if (e->reg_num == 15)
        {
            // Register 15 replaces the high byte. Example: a counter of 0x0034 with value 0x12
            // gives 0x1234.
            e->IRQ_counter = ((e->IRQ_counter & 0xFF) | (e->reg_value << 8));
        }
    }

    /// <summary>
    /// Runs once per call, and the counter moves only while IRQ_enabled is set. An interrupt is
    /// raised only when IRQ_counter_enabled is also set and the counter has reached zero or below,
    /// after which the counter restarts at 0xFFFF. Example: a counter of 3 raises on the third
    /// call.
    /// </summary>
    internal static unsafe void Mapper69ClockCpu(Mapper69* e)
    {
        if (e->IRQ_enabled != 0)
        {
            e->IRQ_counter -= 1;
            if (e->IRQ_counter_enabled != 0)
            {
                if (e->IRQ_counter <= 0)
                {
                    RaiseIrq();
                    e->IRQ_counter = 0xFFFF;
                }
            }
        }
    }

    /// <summary>
    /// Bits 0-2 of bank_num pick a 32 KB PRG bank and bit 4 picks the single screen, while CHR
    /// stays at bank 0. Example: 0x13 gives PRG bank 3 with SingleScreenB.
    /// </summary>
    internal static unsafe void Mapper7Apply(Mapper7* e)
    {
        MapPrg((Mapper*)e, 32, 0, e->bank_num & 7);
        MapChr((Mapper*)e, 8, 0, 0);
        PPU.Mirroring mirror;
        mirror = (e->bank_num & 0x10) != 0 ? PPU.Mirroring.SingleScreenB : PPU.Mirroring.SingleScreenA;
        SetMirroring(mirror);
    }

    internal static unsafe byte Mapper7Write(Mapper7* e, ushort address, byte val)
    {
        {
            var withBlock = e;
            if (address >= 0x8000)
            {
                // The whole byte is stored; Mapper7Apply masks out the parts it uses.
                withBlock->bank_num = val;
                Mapper7Apply(e);
            }
        }

        return val;
    }

    /// <summary>
    /// Maps one 8 KB PRG bank into slot 0 and the two 4 KB CHR banks last chosen through the
    /// latches, then sets mirroring. No other PRG slot is set here.
    /// </summary>
    internal static unsafe void Mapper9Apply(Mapper9* e)
    {
        MapPrg((Mapper*)e, 8, 0, e->PRG_reg_0);
        MapChr((Mapper*)e, 4, 0, e->CHR_bank_0);
        MapChr((Mapper*)e, 4, 1, e->CHR_bank_1);
        PPU.Mirroring mirror;
        mirror = e->mirror_hori != 0 ? PPU.Mirroring.Horizontal : PPU.Mirroring.Vertical;
        SetMirroring(mirror);
    }

    internal static unsafe byte Mapper9Write(Mapper9* e, ushort address, byte val)
    {
        // MMC2
        bool isFE;
        int writeOffset;
        // Maps 0xA000-0xF000 to cases 0-5. Lower addresses give a negative value that matches no
        // case, yet Mapper9Apply still runs.
        writeOffset = address >> 12;
        writeOffset = writeOffset - 0xA;

        switch (writeOffset)
        {
            case 0:
                {
                    // PRG-ROM bank select
                    e->PRG_reg_0 = (byte)(val & 0xF);
                    break;
                }

            case 1:
            case 2:
                {
                    // CHR-ROM bank select for the lower pattern table
                    isFE = address >> 12 == 0xC;
                    // 0xB000 writes register 0 and 0xC000 writes register 1. CHR_bank_0 changes
                    // only when latch_0 already selects the register just written, and a latch
                    // value other than 0xFD or 0xFE leaves it unchanged.
                    e->CHR_regs_0[isFE ? 1 : 0] = (byte)(val & 0x1F);
                    if (e->latch_0 == 0xFD)
                    {
                        e->CHR_bank_0 = e->CHR_regs_0[0];
                    }
                    else if (e->latch_0 == 0xFE)
                    {
                        e->CHR_bank_0 = e->CHR_regs_0[1];
                    }

                    break;
                }

            case 3:
            case 4:
                {
                    // CHR-ROM bank select for the upper pattern table
                    isFE = address >> 12 == 0xE;
                    // The upper table uses the same scheme: 0xD000 writes register 0 and 0xE000
                    // writes register 1, applied through latch_1.
                    e->CHR_regs_1[isFE ? 1 : 0] = (byte)(val & 0x1F);
                    if (e->latch_1 == 0xFD)
                    {
                        e->CHR_bank_1 = e->CHR_regs_1[0];
                    }
                    else if (e->latch_1 == 0xFE)
                    {
                        e->CHR_bank_1 = e->CHR_regs_1[1];
                    }

                    break;
                }

            case 5:
                {
                    // Mirroring
                    e->mirror_hori = (byte)(val & 1);
                    break;
                }
        }

        Mapper9Apply(e);
        return val;
    }

    /// <summary>
    /// Loads a Nes_Dmc from snapshot bytes. The 16-bit delay is at offset 0, length_counter at 2
    /// and the address at 4, with single bytes at 6-8. The flags at 9-11 are normalized to 0 or 1.
    /// avw writes the same layout back.
    /// </summary>
    internal static unsafe void avs(apu_snapshot_t.dmc_t* state, Nes_Dmc* osc)
    {
        {
            var withBlock = osc;
            withBlock->delay = *(ushort*)state;
            withBlock->length_counter = *(ushort*)((byte*)state + 2);
            withBlock->buf = *((byte*)state + 6);
            withBlock->bits_remain = *((byte*)state + 7);
            withBlock->bits = *((byte*)state + 8);
            byte cond0, cond1, cond2;
            cond0 = (byte)(*((byte*)state + 9) != 0 ? 1 : 0);
            withBlock->buf_full = cond0;
            cond1 = (byte)(*((byte*)state + 10) != 0 ? 1 : 0);
            withBlock->silence = cond1;
            cond2 = (byte)(*((byte*)state + 11) != 0 ? 1 : 0);
            withBlock->irq_flag = cond2;
            // 0x8000 is not here
            withBlock->addr = *(ushort*)((byte*)state + 4) & 0x7FFF;
        }
    }

    /// <summary>
    /// Loads a Nes_Noise. Envelope bytes 2-4 go through awa, then delay is read from offset 0,
    /// length_counter from 5 and a 16-bit noise_period from 6.
    /// </summary>
    internal static unsafe void avt(apu_snapshot_t.noise_t* state, Nes_Noise* osc)
    {
        awa((nes_apu_stuff_t.env_t*)((byte*)state + 2), (Nes_Envelope*)osc);
        {
            var withBlock = osc;
            withBlock->delay = *(ushort*)state;
            withBlock->length_counter = *((byte*)state + 5);
            withBlock->noise_period = *(ushort*)((byte*)state + 6);
        }
    }

    /// <summary>
    /// Loads a Nes_Triangle. It reads delay from offset 0, length_counter from 2 and linear_counter
    /// from 4, and turns byte 5 into a 0/1 flag in reg_written[3]; byte 3 is not read.
    /// </summary>
    internal static unsafe void avu(apu_snapshot_t.triangle_t* state, Nes_Triangle* osc)
    {
        {
            var withBlock = osc;
            withBlock->delay = *(ushort*)state;
            withBlock->length_counter = *((byte*)state + 2);
            withBlock->linear_counter = *((byte*)state + 4);
            withBlock->reg_written[3] = (byte)(*((byte*)state + 5) != 0 ? 1 : 0);
        }
    }

    /// <summary>
    /// Loads a Nes_Square. Bytes 2-4 go through awa, so the square's own fields start at offset 5,
    /// and byte 8 becomes reg_written[1] as 0 or 1.
    /// </summary>
    internal static unsafe void avv(apu_snapshot_t.square_t* state, Nes_Square* osc)
    {
        awa((nes_apu_stuff_t.env_t*)((byte*)state + 2), (Nes_Envelope*)osc);
        {
            var withBlock = osc;
            withBlock->delay = *(ushort*)state;
            withBlock->length_counter = *((byte*)state + 5);
            withBlock->phase = *((byte*)state + 6);
            withBlock->sweep_delay = *((byte*)state + 7);
            withBlock->reg_written[1] = (byte)(*((byte*)state + 8) != 0 ? 1 : 0);
        }
    }

    /// <summary>
    /// Writes the Nes_Dmc fields to the offsets avs reads, narrowing each to its slot width. Bit 15
    /// is set on the stored address and avs masks it off again. Example: address 0x4000 is stored
    /// as 0xC000 and restored as 0x4000.
    /// </summary>
    internal static unsafe void avw(apu_snapshot_t.dmc_t* state, Nes_Dmc* osc)
    {
        {
            var withBlock = osc;
            *(short*)state = (short)withBlock->delay;
            *(short*)((byte*)state + 2) = (short)withBlock->length_counter;
            *(sbyte*)((byte*)state + 6) = (sbyte)withBlock->buf;
            *(sbyte*)((byte*)state + 7) = (sbyte)withBlock->bits_remain;
            *(sbyte*)((byte*)state + 8) = (sbyte)withBlock->bits;
            *((byte*)state + 9) = withBlock->buf_full;
            *((byte*)state + 10) = withBlock->silence;
            *((byte*)state + 11) = withBlock->irq_flag;
            *(short*)((byte*)state + 4) = (short)(withBlock->addr | 0x8000);
        }
    }

    /// <summary>
    /// The inverse of avt: envelope bytes go through awb at offset 2, then delay, length_counter
    /// and noise_period are written to the offsets avt reads.
    /// </summary>
    internal static unsafe void avx(apu_snapshot_t.noise_t* state, Nes_Noise* osc)
    {
        awb((nes_apu_stuff_t.env_t*)((byte*)state + 2), (Nes_Envelope*)osc);
        {
            var withBlock = osc;
            *(short*)state = (short)withBlock->delay;
            *(sbyte*)((byte*)state + 5) = (sbyte)withBlock->length_counter;
            *(short*)((byte*)state + 6) = (short)withBlock->noise_period;
        }
    }

    /// <summary>
    /// The inverse of avu over offsets 0, 2, 4 and 5. Byte 3 is left untouched.
    /// </summary>
    internal static unsafe void avy(apu_snapshot_t.triangle_t* state, Nes_Triangle* osc)
    {
        {
            var withBlock = osc;
            *(short*)state = (short)withBlock->delay;
            *(sbyte*)((byte*)state + 2) = (sbyte)withBlock->length_counter;
            *(sbyte*)((byte*)state + 4) = (sbyte)withBlock->linear_counter;
            *((byte*)state + 5) = withBlock->reg_written[3];
        }
    }

    /// <summary>
    /// The inverse of avv: the envelope goes through awb at offset 2, then the square fields are
    /// written at offsets 5-8.
    /// </summary>
    internal static unsafe void avz(apu_snapshot_t.square_t* state, Nes_Square* osc)
    {
        awb((nes_apu_stuff_t.env_t*)((byte*)state + 2), (Nes_Envelope*)osc);
        {
            var withBlock = osc;
            *(short*)state = (short)withBlock->delay;
            *(sbyte*)((byte*)state + 5) = (sbyte)withBlock->length_counter;
            *(sbyte*)((byte*)state + 6) = (sbyte)withBlock->phase;
            *(sbyte*)((byte*)state + 7) = (sbyte)withBlock->sweep_delay;
            *((byte*)state + 8) = withBlock->reg_written[1];
        }
    }

    /// <summary>
    /// Reads three envelope bytes: env_delay at 0, envelope at 1, and byte 2 as a 0/1 flag in
    /// reg_written[3]. Callers pass the pointer already advanced by 2, so these are bytes 2-4 of
    /// the oscillator snapshot.
    /// </summary>
    internal static unsafe void awa(nes_apu_stuff_t.env_t* state, Nes_Envelope* osc)
    {
        {
            var withBlock = osc;
            withBlock->env_delay = *((byte*)state + 0);
            withBlock->envelope = *((byte*)state + 1);
            byte cond3;
            cond3 = (byte)(*((byte*)state + 2) != 0 ? 1 : 0);
            withBlock->reg_written[3] = cond3;
        }
    }

    /// <summary>
    /// The inverse of awa over the same three bytes. Each value is narrowed to 8 bits on the way
    /// out.
    /// </summary>
    internal static unsafe void awb(nes_apu_stuff_t.env_t* state, Nes_Envelope* osc)
    {
        {
            var withBlock = osc;
            *(sbyte*)((byte*)state + 0) = (sbyte)withBlock->env_delay;
            *(sbyte*)((byte*)state + 1) = (sbyte)withBlock->envelope;
            *((byte*)state + 2) = withBlock->reg_written[3];
        }
    }

    /// <summary>
    /// Resets a Blip_Buffer to empty defaults and returns the same pointer. The sample rate is
    /// 44100, there is no buffer, the factor is -1 and the bass frequency is 16. No storage is
    /// allocated here.
    /// </summary>
    internal static unsafe Blip_Buffer* awg(Blip_Buffer* e)
    {
        {
            var withBlock = e;
            withBlock->sample_rate_field = 44100;
            withBlock->buffer_field = null;
            withBlock->clock_rate_field = 0;
            withBlock->factor_field = -1;
            withBlock->offset_field = 0;
            withBlock->buffer_size_field = 0;
            withBlock->length_field = 0;
            withBlock->bass_freq_field = 16;
            return e;
        }
    }

    /// <summary>
    /// Releases buffer_field; the field keeps its old pointer value after the call.
    /// </summary>
    internal static unsafe void awk(Blip_Buffer* e)
    {
        free(e->buffer_field);
    }

    /// <summary>
    /// Stores the bass frequency and derives bass_shift_field, clamped to 0-24, with frequency 0
    /// giving 31. Multiplying by 1.442695041 turns the natural log into a base-2 log. Example: rate
    /// 44100 and frequency 16 give log2(341.775), about 8.42, so the shift is 9. The sample rate
    /// has to be set first.
    /// </summary>
    internal static unsafe void awl(Blip_Buffer* e, int frequency)
    {
        e->bass_freq_field = frequency;
        if (frequency == 0)
        {
            e->bass_shift_field = 31;
        }
        else
        {
            e->bass_shift_field = (int)Math.Floor(1.442695041 * Math.Log(0.124 * e->sample_rate_field / frequency)) + 1;
            if (e->bass_shift_field < 0)
                e->bass_shift_field = 0;
            if (e->bass_shift_field > 24)
                e->bass_shift_field = 24;
        }
    }

    /// <summary>
    /// Counts how many whole samples duration clocks will add. It takes the high 16 bits of the
    /// position awc returns and subtracts those of the current offset. Example: factor 0x8000,
    /// offset 0x18000 and duration 3 give 0x30000, so 3 minus 1 is 2.
    /// </summary>
    internal static unsafe int awm(Blip_Buffer* e, int duration)
    {
        int elapsedSamples;
        elapsedSamples = (int)(awc(e, duration) >> 16) - (int)((uint)e->offset_field >> 16);
        return elapsedSamples;
    }

    /// <summary>
    /// Converts clock time t into a buffer position: t times factor_field plus offset_field, taken
    /// as unsigned, with whole samples in the high 16 bits.
    /// </summary>
    internal static unsafe uint awc(Blip_Buffer* e, int t)
    {
        uint elapsedTime;
        elapsedTime = (uint)(t * e->factor_field + e->offset_field);
        return elapsedTime;
    }
    /// <summary>
    /// Fills an equalizer parameter struct and returns the same pointer, so it can be used inline
    /// in an argument.
    /// </summary>
    internal static unsafe blip_eq_t* awd(blip_eq_t* e, double treble, int cutoff, int sample_rate)
    {
        e->treble = treble;
        e->cutoff = cutoff;
        e->sample_rate = sample_rate;
        return e;
    }

    /// <summary>
    /// Returns the number of whole samples ready, which is the high 16 bits of offset_field.
    /// Example: 0x2A8000 gives 42.
    /// </summary>
    internal static unsafe int awe(Blip_Buffer* e)
    {
        int availableSamples;
        availableSamples = (int)((uint)e->offset_field >> 16);
        return availableSamples;
    }

    /// <summary>
    /// Sets up an impulse table over storage the caller supplies. buf_field points just past the
    /// impulse area, which spans width * res entries, doubled when fine_bits is nonzero. Example:
    /// width 16, res 32 and fine_bits 2 give 1024 entries before buf_field.
    /// </summary>
    internal static unsafe void awn(Blip_Impulse_* e, uint* impulses, int width, int res, int fine_bits)
    {
        {
            var withBlock = e;
            withBlock->fine_bits_field = fine_bits;
            withBlock->width_field = width;
            withBlock->impulses_field = impulses;
            withBlock->generator_ready_field = true;
            withBlock->fine_mode_field = -1.0;
            withBlock->res_field = res;
            withBlock->offset_field = 0;
            withBlock->buf_field = withBlock->impulses_field + withBlock->width_field * withBlock->res_field * (withBlock->fine_bits_field != 0 ? 2 : 1);
            withBlock->generator_pos_field = 0;
        }
    }

    /// <summary>
    /// Adds count samples as differences, starting at the current whole-sample position plus 11.
    /// Each cell gets the step from the previous sample, and the last cell gets minus the final
    /// sample. Example: samples 5, 7, 7 add 5, 2, 0 and then -7, so a running sum over those cells
    /// gives 5, 7, 7, 0.
    /// </summary>
    internal static unsafe void awu(Blip_Buffer* e, short* buf, int count)
    {
        ushort* @out;
        @out = e->buffer_field + (int)((uint)e->offset_field >> 16) + 11;
        int pos;
        int prev = 0;
        while (count-- != 0)
        {
            pos = *buf++;
            *@out = (ushort)(*@out + (pos - prev));
            prev = pos;
            @out++;
        }

        buf--;
        *@out = (ushort)(*@out - *buf);
    }

    /// <summary>
    /// Starts a read pass by copying the buffer pointer and the saved accumulator into the reader,
    /// and returns the bass shift for that pass. awy stores the accumulator back, so the two calls
    /// bracket one pass.
    /// </summary>
    internal static unsafe int awv(Blip_Reader* e, Blip_Buffer* blip_buf)
    {
        e->buf = blip_buf->buffer_field;
        e->accum = blip_buf->reader_accum_field;
        int result;
        result = blip_buf->bass_shift_field;
        return result;
    }

    internal static unsafe int aww(Blip_Reader* e)
    {
        int output;
        // The current sample is the accumulator shifted down 15 bits. Example: accum 0x18000 gives
        // 3.
        output = e->accum >> 15;
        return output;
    }

    /// <summary>
    /// Saves the reader's accumulator into the buffer so that the next awv call resumes from it.
    /// </summary>
    internal static unsafe void awy(Blip_Reader* e, Blip_Buffer* blip_buf)
    {
        blip_buf->reader_accum_field = e->accum;
    }
}
