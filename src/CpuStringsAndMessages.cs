/*
 * Emulates an 8-bit CPU bus and instruction set, and also holds std-style string and file-buffer
 * helpers, on-screen message helpers and a few emulator state flags. Every charged bus access goes
 * through bha, which adds to cycleCount and takes 1/speedFactor from frameCyclesLeft. EmulateFrame
 * spends that budget one instruction at a time, with the PPU, mapper and interrupt checks placed
 * around each instruction. The instruction helpers share programCounter, stackPointer,
 * accumulator, indexX and indexY, and read their operands through the fetch and addressing
 * helpers, which advance programCounter. The string helpers read a value block that keeps its size
 * at byte offset 16 and its capacity at offset 20.
 */
using System.Runtime.InteropServices;

internal partial class Module1
{

    /// <summary>
    /// The int is widened to double before fmin picks the smaller value, so bdh(3, 2.5) returns
    /// 2.5.
    /// </summary>
    internal static double bdh(int _Left, double _Right) => fmin(_Left, _Right);

    internal static unsafe std.fl* bdk(std.fl* _Arg) => _Arg;

    internal static unsafe std.cz* bdl(std.cz* _Arg) => _Arg;

    /// <summary>
    /// The same pointer is handed to bdt as an allocator and to arl as a string value, so both
    /// views start at the pair's address; the tag only selects this overload.
    /// </summary>
    internal static unsafe std.fc* bdm(std.fc* pair, std._Zero_then_variadic_args_t tag)
    {
        bdt((std.fl*)pair);
        arl((std.fg*)pair);
        return pair;
    }

    internal static unsafe std.fg* bdn(std.fg* _Val) => _Val;

    /// <summary>
    /// The length handed to the four-argument bds comes from bbp of _Ptr, passed through bbs.
    /// </summary>
    internal static unsafe std.cz* bds(std.cz* str, uint _Off, sbyte* _Ptr) => bds(str, _Off, _Ptr, bbs(bbp(_Ptr)));

    internal static unsafe std.fl* bdt(std.fl* allocator) => allocator;

    /// <summary>
    /// Three anw calls lay out the new buffer: _Off leading bytes, then _Count inserted bytes, then
    /// the rest of the old string with one extra byte for the terminator. For old "abcd" (size 4),
    /// _Off 1 and _Ptr "XY" (count 2), the tail is 4 - 1 + 1 = 4 bytes, "bcd" plus the terminator,
    /// giving "aXYbcd".
    /// </summary>
    internal static unsafe void bdu(std.s.__l2.km* helper, sbyte* _New_ptr, sbyte* _Old_ptr, uint _Old_size, uint _Off, sbyte* _Ptr, uint _Count)
    {
        anw(_New_ptr, _Old_ptr, _Off);
        anw(_New_ptr + _Off, _Ptr, _Count);
        anw(_New_ptr + _Off + _Count, _Old_ptr + _Off, _Old_size - _Off + 1U);
    }

    /// <summary>
    /// Compares up to _Count bytes as unsigned values and returns -1 or 1 at the first difference,
    /// or 0 when all match or _Count is 0. Because of the byte casts, 0x80 compares greater than
    /// 0x7F even though sbyte would rank it lower.
    /// </summary>
    internal static unsafe int bdw(sbyte* _First1, sbyte* _First2, uint _Count)
    {
        uint remaining = _Count;
        int result;
        sbyte* left;
        sbyte* right = _First2;
        left = _First1;
        result = 0;
        byte rightByte;
        byte leftByte;
        if (remaining != 0U)
        {
            while (true)
            {
                leftByte = *(byte*)left;
                rightByte = *(byte*)right;
                if (leftByte < rightByte)
                {
                    result = -1;
                    break;
                }
                if (leftByte > rightByte)
                {
                    result = 1;
                    break;
                }
                if (remaining == 1U)
                {
                    break;
                }
                remaining -= 1U;
                left++;
                right++;
            }
        }
        return result;
    }

    internal static unsafe Mapper* GetLoadedMapper() => loadedMapper;

    /// <summary>
    /// Bit 0 of flags decides whether the memory is also freed after FreeMapperRom. The pointer is
    /// returned either way.
    /// </summary>
    internal static unsafe void* DestroyMapper(Mapper* mapper, uint flags)
    {
        FreeMapperRom(mapper);
        if ((flags & 1U) != 0U)
        {
            delete((void*)mapper, 84U);
        }
        void* result = mapper;
        return result;
    }

    /// <summary>
    /// Searches str from _Off for _Ptr. The haystack size is the int at offset 16 of the string
    /// value, and bfm returns uint.MaxValue when there is no match.
    /// </summary>
    internal static unsafe uint bco(std.cz* str, sbyte* _Ptr, uint _Off)
    {
        std.fg* data = GetStringValConst((std.ey*)str);
        return bfm(StringPtr(data), (uint)(*(int*)((byte*)data + 16)), _Off, _Ptr, bbp(_Ptr));
    }

    internal static unsafe uint StringSize(std.cz* str) => (uint)(*(int*)((byte*)GetStringValConst((std.ey*)str) + 16));

    internal static unsafe std.cz* bda(std.cz* str, sbyte* _Ptr) => bda(str, _Ptr, bbs(bbp(_Ptr)));

    /// <summary>
    /// Appends another string's characters, taking both the pointer and the size from _Right's
    /// value block.
    /// </summary>
    internal static unsafe std.cz* bda(std.cz* str, std.cz* _Right)
    {
        std.fg* data = GetStringValConst((std.ey*)_Right);
        return bda(str, StringPtr(data), (uint)(*(int*)((byte*)data + 16)));
    }

    /// <summary>
    /// Assigning a string to itself does nothing. Otherwise the allocator is copied first and the
    /// characters second, through bcy with _Right's size.
    /// </summary>
    internal static unsafe std.cz* bff(std.cz* str, std.cz* _Right)
    {
        if (str != bfn(_Right))
        {
            CopyAssignAllocator((std.ey*)str, GetStringAllocatorConst((std.ey*)_Right));
            std.fg* data;
            data = GetStringValConst((std.ey*)_Right);
            bcy(str, StringPtr(data), (uint)(*(int*)((byte*)data + 16)));
        }
        return str;
    }

    internal static unsafe void MoveAssignAllocator(std.ey* str, std.fl* _Al) => bfp(GetStringAllocator(str), _Al);

    internal static unsafe void CopyAssignAllocator(std.ey* str, std.fl* _Al) => bfq(GetStringAllocator(str), _Al);

    internal static unsafe std.fl* bfi(std.cz* str, std.fl* allocator)
    {
        GetStringAllocatorConst((std.ey*)str);
        return allocator;
    }

    internal static unsafe std.cz* bcy(std.cz* str, sbyte* _Ptr) => bcy(str, _Ptr, bbs(bbp(_Ptr)));

    /// <summary>
    /// _Count is replaced by what bcs returns for data and _Roff, after bct has checked _Roff, and
    /// only then are characters assigned, starting _Roff bytes into _Right.
    /// </summary>
    internal static unsafe std.cz* bcy(std.cz* str, std.cz* _Right, uint _Roff, uint _Count)
    {
        std.fg* data;
        data = GetStringValConst((std.ey*)_Right);
        bct(data, _Roff);
        _Count = bcs(data, _Roff, _Count);
        std.cz* result = bcy(str, StringPtr(data) + _Roff, _Count);
        return result;
    }

    /// <summary>
    /// Returns the index of the first match at or after _Start_at, or uint.MaxValue. The first test
    /// rejects a needle longer than the haystack and any start past the last place the needle still
    /// fits. For a size-5 haystack and a size-2 needle that last place is 3, so a start of 4 fails
    /// at once. An empty needle matches at _Start_at.
    /// </summary>
    internal static unsafe uint bfm(sbyte* _Haystack, uint _Hay_size, uint _Start_at, sbyte* _Needle, uint _Needle_size)
    {
        uint result;
        if (_Needle_size > _Hay_size || _Start_at > _Hay_size - _Needle_size)
        {
            result = uint.MaxValue;
            return result;
        }
        if (_Needle_size != 0U)
        {
            // searchEnd is one past the last start position. For "abcab" with needle "ab" it is
            // _Haystack + 4, so starts 0 to 3 are tried.
            sbyte* searchEnd = _Haystack + (ulong)(_Hay_size - _Needle_size) + 1UL;
            sbyte* position = _Haystack + (ulong)_Start_at;
            while (true)
            {
                // bbq gets the span still left before searchEnd and returns a candidate or null.
                // bdw then checks the full needle, and on a mismatch the scan resumes one byte
                // further on. For "abcab", "ab" and start 1, the match is found at 3.
                position = bbq(position, (uint)((int)(searchEnd - position)), _Needle);
                if (position == null)
                {
                    result = uint.MaxValue;
                    return result;
                }
                if (bdw(position, _Needle, _Needle_size) == 0)
                {
                    break;
                }
                position++;
            }
            result = (uint)((int)(position - _Haystack));
        }
        else
        {
            result = _Start_at;
        }
        return result;
    }

    internal static unsafe std.cz* bfn(std.cz* _Val) => _Val;

    internal static unsafe std.cz* bfo(std.cz* _Val) => _Val;

    internal static unsafe void bfp(std.fl* _Left, std.fl* _Right)
    {
        std.bj tag = default;
        bfp(_Left, _Right, tag);
    }

    internal static unsafe void bfq(std.fl* _Left, std.fl* _Right)
    {
        std.hi tag = default;
        bfq(_Left, _Right, tag);
    }

    internal static unsafe std.ey* bft(std.ey* str, std.fl* _Al)
    {
        std._One_then_variadic_args_t tag = default;
        bfv((std.fc*)str, tag, bfu(_Al));
        return str;
    }

    /// <summary>
    /// With the bj tag, _Right only goes through bdk and nothing is written to _Left.
    /// </summary>
    internal static unsafe void bfp(std.fl* _Left, std.fl* _Right, std.bj _Unused) => bdk(_Right);

    internal static unsafe void bfq(std.fl* _Left, std.fl* _Right, std.hi _Unused)
    {}

    internal static unsafe std.fl* bfu(std.fl* _Arg) => _Arg;

    /// <summary>
    /// The allocator argument goes through bfu and arl prepares the string value at the pair's
    /// address; the tag selects this overload.
    /// </summary>
    internal static unsafe std.fc* bfv(std.fc* pair, std._One_then_variadic_args_t tag, std.fl* _Val1)
    {
        bfu(_Val1);
        arl((std.fg*)pair);
        return pair;
    }

    internal static unsafe PPU.SaveData* InitPpuSaveData(PPU.SaveData* data) => data;

    /// <summary>
    /// Each flag takes one byte, so index is a byte offset into the flag block.
    /// </summary>
    internal static unsafe bool* FlagAt(CPU.ProcessorFlag* flags, int index) => (bool*)((byte*)flags + index);

    /// <summary>
    /// Unpacks a status byte into six flag bytes in the order bits 0,1,2,3,6,7; bits 4 and 5 are
    /// dropped, so a round trip through PackStatus forces bit 5 on and bit 4 off.
    /// </summary>
    internal static unsafe void UnpackStatus(CPU.ProcessorFlag* flags, byte pf)
    {
        *(sbyte*)((byte*)flags + 0) = (sbyte)(pf & 1);
        *(sbyte*)((byte*)flags + 1) = (sbyte)(pf >> 1 & 1);
        *(sbyte*)((byte*)flags + 2) = (sbyte)(pf >> 2 & 1);
        *(sbyte*)((byte*)flags + 3) = (sbyte)(pf >> 3 & 1);
        *(sbyte*)((byte*)flags + 4) = (sbyte)(pf >> 6 & 1);
        *(sbyte*)((byte*)flags + 5) = (sbyte)(pf >> 7 & 1);
    }

    /// <summary>
    /// Bit 5 (32) is always set. For example, flags 1,0,1,0,0,1 pack to 1 | 4 | 32 | 128 = 165.
    /// </summary>
    internal static unsafe byte PackStatus(CPU.ProcessorFlag* flags) => (byte)(*((byte*)flags + 0) | *((byte*)flags + 1) << 1 | *((byte*)flags + 2) << 2 | *((byte*)flags + 3) << 3 | 32U | *((byte*)flags + 4) << 6 | *((byte*)flags + 5) << 7);

    /// <summary>
    /// The fields go at fixed byte offsets 2060 to 2083 of the save block, with bytes 2068 to 2071
    /// left untouched so the double lands at 2072. These offsets have to match the layout that
    /// InitSaveData uses, where the next sub-block starts at 2084.
    /// </summary>
    internal static unsafe void SaveCpuTiming(CPU.SaveData* data, int nCycle, int nWaitCycles, double nTimingCycle, [MarshalAs(UnmanagedType.U1)] bool nNmiFlag, [MarshalAs(UnmanagedType.U1)] bool nIrqFlag, [MarshalAs(UnmanagedType.U1)] bool nNmiCycled, [MarshalAs(UnmanagedType.U1)] bool nIrqCycled)
    {
        *(int*)((byte*)data + 2060) = nCycle;
        *(int*)((byte*)data + 2064) = nWaitCycles;
        *(double*)((byte*)data + 2072) = nTimingCycle;
        *(bool*)((byte*)data + 2080) = nNmiFlag;
        *(bool*)((byte*)data + 2081) = nIrqFlag;
        *(bool*)((byte*)data + 2082) = nNmiCycled;
        *(bool*)((byte*)data + 2083) = nIrqCycled;
    }

    internal static int GetLastWriteCycle() => lastWriteCycle;

    /// <summary>
    /// Setting nmiDelay together with nmiLine means EmulateFrame's check, which needs nmiDelay
    /// clear, will not take this NMI while the delay stays set.
    /// </summary>
    internal static void RaiseNmi()
    {
        nmiLine = true;
        nmiDelay = true;
    }

    /// <summary>
    /// Only the line is lowered; nmiDelay keeps its value.
    /// </summary>
    internal static void ClearNmi() =>
        nmiLine = false;

    /// <summary>
    /// Same pattern as RaiseNmi: irqDelay holds the IRQ back from EmulateFrame's check until it is
    /// cleared.
    /// </summary>
    internal static void RaiseIrq()
    {
        irqLine = true;
        irqDelay = true;
    }

    internal static void ClearIrq() =>
        irqLine = false;

    /// <summary>
    /// The CPU cycles run so far in this frame, 29781 less the budget left: 29781 when
    /// frameCyclesLeft is 0, and more as it becomes negative.
    /// </summary>
    internal static int CycleInFrame() => (int)(29781.0 - frameCyclesLeft);

    /// <summary>
    /// The ranges are 0 to 8191 for RAM, 8192 to 16383 for PPU, 16384 to 16415 for APU/IO and 16416
    /// to 65535 for EXT. For example, 16400 maps to CPU_MEMMAP_APU_IO.
    /// </summary>
    internal static CPU.CPU_MEMMAP MemoryRegion(ushort address)
    {
        return (address > 8191) ?
            ((address >= 8192 && address <= 16383) ?
                CPU.CPU_MEMMAP.CPU_MEMMAP_PPU :
                ((address >= 16384 && address <= 16415) ?
                    CPU.CPU_MEMMAP.CPU_MEMMAP_APU_IO :
                    ((address < 16416 || address > 65535) ?
                        CPU.CPU_MEMMAP.CPU_MEMMAP_ERROR :
                        CPU.CPU_MEMMAP.CPU_MEMMAP_EXT))) :
            CPU.CPU_MEMMAP.CPU_MEMMAP_RAM;
    }

    /// <summary>
    /// One step is charged before the bus write, and the result is whatever BusWrite returns.
    /// </summary>
    internal static byte CpuWrite(ushort addr, byte val)
    {
        bha();
        return BusWrite(addr, val);
    }

    /// <summary>
    /// One step is charged before the read; CpuPeek is the uncharged variant.
    /// </summary>
    internal static byte CpuRead(ushort addr)
    {
        bha();
        byte result;
        byte value = BusRead(addr);
        result = value;
        return result;
    }

    /// <summary>
    /// Reads without calling bha, so no step is charged, unlike CpuRead.
    /// </summary>
    internal static byte CpuPeek(ushort addr)
    {
        byte result;
        byte value = BusRead(addr);
        result = value;
        return result;
    }

    /// <summary>
    /// Builds a little-endian word with the low byte read first, which charges two steps. A byte of
    /// 0x34 at addrA and 0x12 at addrB gives 0x1234.
    /// </summary>
    internal static ushort bgr(ushort addrA, ushort addrB) => (ushort)(CpuRead(addrA) | CpuRead(addrB) << 8);

    /// <summary>
    /// addr + 1 is cut to 16 bits, so a word at 65535 takes its high byte from address 0.
    /// </summary>
    internal static ushort bgs(ushort addr) => bgr(addr, (ushort)(addr + 1));

    internal static byte bgt(byte val)
    {
        byte result;
        byte written;
        // The stack lives in page 0x0100. Values are stored first and stackPointer is decremented
        // afterwards; the byte wrap-around of stackPointer keeps it inside that page.
        ushort addr = (ushort)(stackPointer + 256U);
        written = CpuWrite(addr, val);
        stackPointer = (byte)(stackPointer - 1U);
        result = written;
        return result;
    }

    internal static byte bgu()
    {
        // Pop works in the opposite order to push: stackPointer is incremented first, then the
        // byte is read.
        stackPointer = (byte)(stackPointer + 1U);
        byte result = CpuRead((ushort)(stackPointer + 256));
        return result;
    }

    /// <summary>
    /// A 256-byte copy from the given page to 8212. Each CpuRead and CpuWrite also calls bha, so
    /// the loop costs 512 steps on top of one fixed step and one more when lastWriteCycle is odd.
    /// </summary>
    internal static void bgv(ushort bank)
    {
        bha();
        if ((lastWriteCycle & 1) != 0)
        {
            bha();
        }
        for (int i = 0; i < 256; i++)
        {
            byte val = CpuRead((ushort)(bank + i));
            CpuWrite(8212, val);
        }
    }

    /// <summary>
    /// 16404 starts a 256-byte copy from page val, so val 2 copies addresses 512 to 767. 16406
    /// passes bit 0 of val to brm. Every other address, 16407 included, goes to ApuWrite stamped
    /// with CycleInFrame. The 16404 and 16406 paths return 0.
    /// </summary>
    internal static byte bgw(ushort address, byte val)
    {
        byte result = default;
        if (address == 16404)
        {
            ushort bank = (ushort)(val * 256U);
            bgv(bank);
        }
        else if (address == 16406)
        {
            brm(((val & 1) != 0));
        }
        else if (address == 16407)
        {
            result = ApuWrite(CycleInFrame(), address, val);
        }
        else
        {
            result = ApuWrite(CycleInFrame(), address, val);
        }
        return result;
    }

    /// <summary>
    /// 16406 and 16407 read brp ports 0 and 1, 16405 reads ApuRead at the current cycle in the
    /// frame, and any other address reads 0.
    /// </summary>
    internal static byte bgx(ushort address)
    {
        byte result;
        if (address == 16406)
        {
            result = brp(0);
        }
        else if (address == 16407)
        {
            result = brp(1);
        }
        else if (address == 16405)
        {
            result = ApuRead(CycleInFrame());
        }
        else
        {
            result = 0;
        }
        return result;
    }

    internal static void bha()
    {
        // For example, with speedFactor 2 each step removes 0.5, so one 29781 budget lasts about
        // 59562 steps.
        cycleCount++;
        // Each step counts once in cycleCount and takes 1/speedFactor away from frameCyclesLeft.
        // speedFactor must not be zero.
        frameCyclesLeft -= 1.0 / speedFactor;
    }

    /// <summary>
    /// True when adding i changes the high byte. 0x12F0 + 0x20 = 0x1310 crosses a page, and 0xFFF0
    /// + 0x20 masks to 0x0000, which also crosses.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool bhc(ushort address, byte i) => ((address + i & 65280) != (address & 65280)) ? true : false;

    /// <summary>
    /// Copies stackPointer into indexX and passes the result to UpdateNZ, at a cost of one step.
    /// </summary>
    internal static void bhf()
    {
        bha();
        indexX = stackPointer;
        UpdateNZ(indexX);
    }

    /// <summary>
    /// The reverse copy does not call UpdateNZ.
    /// </summary>
    internal static void bhg()
    {
        bha();
        stackPointer = indexX;
    }

    /// <summary>
    /// Two explicit steps plus the charged read inside bgu make three steps.
    /// </summary>
    internal static void bhh()
    {
        bha();
        bha();
        accumulator = bgu();
        UpdateNZ(accumulator);
    }

    /// <summary>
    /// One step, plus the step charged by the push write.
    /// </summary>
    internal static void bhi()
    {
        bha();
        bgt(accumulator);
    }

    internal static void bhl()
    {
        bha();
        indexX = accumulator;
        UpdateNZ(indexX);
    }

    internal static void bhm()
    {
        bha();
        accumulator = indexX;
        UpdateNZ(accumulator);
    }

    /// <summary>
    /// The decrement wraps as a byte, so indexX 0 becomes 255; bht does the same for indexY.
    /// </summary>
    internal static void bhp()
    {
        indexX = (byte)(indexX - 1U);
        UpdateNZ(indexX);
        bha();
    }

    internal static void bhq()
    {
        indexX = (byte)(indexX + 1U);
        UpdateNZ(indexX);
        bha();
    }

    internal static void bhr()
    {
        indexY = accumulator;
        UpdateNZ(indexY);
        bha();
    }

    internal static void bhs()
    {
        accumulator = indexY;
        UpdateNZ(accumulator);
        bha();
    }

    internal static void bht()
    {
        indexY = (byte)(indexY - 1U);
        UpdateNZ(indexY);
        bha();
    }

    internal static void bhu()
    {
        indexY = (byte)(indexY + 1U);
        UpdateNZ(indexY);
        bha();
    }

    /// <summary>
    /// Post-increment: returns the old programCounter, and the new one wraps from 65535 to 0.
    /// </summary>
    internal static ushort bhv()
    {
        ushort result;
        ushort previous = programCounter;
        programCounter = (ushort)(programCounter + 1U);
        result = previous;
        return result;
    }

    /// <summary>
    /// Returns the old programCounter and moves past a two-byte operand.
    /// </summary>
    internal static ushort bhw()
    {
        programCounter = (ushort)(programCounter + 2U);
        ushort result = (ushort)(programCounter - 2U);
        return result;
    }

    /// <summary>
    /// Fetches the next operand byte, advances programCounter by one and charges one read.
    /// </summary>
    internal static ushort bhx()
    {
        ushort result = CpuRead(bhv());
        return result;
    }

    /// <summary>
    /// Zero-page indexing: one extra step, and the sum wraps within 256. An operand of 0xF0 with
    /// indexX 0x20 gives 0x110 % 256 = 0x10.
    /// </summary>
    internal static ushort bhy()
    {
        bha();
        ushort result = (ushort)((bhx() + indexX) % 256);
        return result;
    }

    /// <summary>
    /// Same as bhy with indexY.
    /// </summary>
    internal static ushort bhz()
    {
        bha();
        ushort result = (ushort)((bhx() + indexY) % 256);
        return result;
    }

    /// <summary>
    /// bhw has already moved programCounter past both bytes, and the word is read from the old
    /// position and the byte after it.
    /// </summary>
    internal static ushort bia()
    {
        ushort result = bgs(bhw());
        return result;
    }

    /// <summary>
    /// Always charges one extra step, whether or not a page is crossed; the sum wraps at 16 bits.
    /// </summary>
    internal static ushort bib()
    {
        bha();
        ushort result = (ushort)(bia() + indexX);
        return result;
    }

    /// <summary>
    /// The extra step is charged only on a page cross. For a base of 0x20FF and indexX 1 the result
    /// is 0x2100, which crosses, so one step is added.
    /// </summary>
    internal static ushort bic()
    {
        ushort baseAddress = bia();
        if (bhc(baseAddress, indexX))
        {
            bha();
        }
        ushort result = (ushort)(baseAddress + indexX);
        return result;
    }

    /// <summary>
    /// Same as bic with indexY.
    /// </summary>
    internal static ushort bid()
    {
        ushort baseAddress = bia();
        if (bhc(baseAddress, indexY))
        {
            bha();
        }
        ushort result = (ushort)(baseAddress + indexY);
        return result;
    }

    /// <summary>
    /// The pointer sits at (operand + indexX) % 256, and its high byte comes from the next
    /// zero-page byte with wrap-around, so a pointer at 0xFF takes its high byte from 0x00.
    /// </summary>
    internal static ushort bie()
    {
        ushort result;
        ushort address = bhy();
        result = bgr(address, (ushort)((address + 1) % 256));
        return result;
    }

    internal static ushort bif()
    {
        ushort result;
        ushort address = bhx();
        // The pointer is in the first 256 bytes and wraps like bie; indexY is added only after the
        // 16-bit value is formed, so this sum may cross a page.
        result = (ushort)(bgr(address, (ushort)((address + 1) % 256)) + indexY);
        return result;
    }

    internal static ushort big()
    {
        ushort address = bif();
        // The page-cross test runs on the base address before indexY was added, which is
        // recovered by taking indexY off the result.
        if (bhc((ushort)(address - indexY), indexY))
        {
            bha();
        }
        ushort result = address;
        return result;
    }

    internal static void bis(ushort addr) =>
        CpuWrite(addr, accumulator);

    /// <summary>
    /// One step is charged first. AbsX takes its address from bif, AbsXW and AbsYW add the index to
    /// the absolute operand with no page-cross step, and any other mode writes nothing.
    /// </summary>
    internal static void bis(CPU.AddressMode mode)
    {
        bha();
        switch (mode)
        {
            case CPU.AddressMode.AbsX:
                bis(bif());
                break;
            case CPU.AddressMode.AbsXW:
                bis((ushort)(bia() + indexX));
                break;
            case CPU.AddressMode.AbsYW:
                bis((ushort)(bia() + indexY));
                break;
            default:
                break;
        }
    }

    internal static void bit(ushort addr) =>
        CpuWrite(addr, indexX);

    internal static void biu(ushort addr) =>
        CpuWrite(addr, indexY);

    internal static void bjf() =>
        Interrupt(CPU.InteruptType.BRK);

    /// <summary>
    /// Loads programCounter with the two-byte operand.
    /// </summary>
    internal static void bjg() =>
        programCounter = bgs(bhw());

    /// <summary>
    /// The high byte of the target is read from the same page as the pointer. A pointer at 0x12FF
    /// takes its low byte from 0x12FF and its high byte from 0x1200.
    /// </summary>
    internal static void bjh()
    {
        ushort pointer = bgs(bhw());
        ushort pointerHigh = (ushort)((pointer & 65280U) | ((pointer + 1U) & 255U));
        programCounter = bgr(pointer, pointerHigh);
    }

    internal static void bji()
    {
        // The operand's two bytes are not fetched yet, so programCounter + 1 points at its last
        // byte; the high byte is pushed first so the low byte sits lower on the stack.
        ushort returnAddress = (ushort)(programCounter + 1U);
        bgt((byte)((returnAddress >> 8) & 255));
        bgt((byte)(returnAddress & 255));
        programCounter = bgs(bhw());
        // Counting the two pushes and the two operand reads, this method charges five steps.
        bha();
    }

    /// <summary>
    /// The byte after the opcode is read and thrown away, which charges a step. The two pops run
    /// left to right, low byte first, and the +1 undoes bji pushing the address of the operand's
    /// last byte. That makes five charged steps in all.
    /// </summary>
    internal static void bjj()
    {
        ushort address = programCounter;
        programCounter = (ushort)(programCounter + 1U);
        byte ignored = CpuRead(address);
        programCounter = (ushort)((bgu() | bgu() << 8) + 1);
        bha();
        bha();
    }

    /// <summary>
    /// The dummy read uses CpuPeek and charges nothing. bhj runs before the two pops, and the
    /// popped word becomes programCounter without a +1.
    /// </summary>
    internal static void bjk()
    {
        ushort address = programCounter;
        programCounter = (ushort)(programCounter + 1U);
        byte ignored = CpuPeek(address);
        bhj();
        programCounter = (ushort)(bgu() | bgu() << 8);
    }

    internal static void bjl() =>
        bha();

    /// <summary>
    /// Skips an instruction's operand bytes based on the low nibble. Nibble 4 skips one byte, and
    /// one more step is added when bit 4 of the code is set. Nibble 12 skips two bytes, and one
    /// more step is added when bit 4 is set and indexX is nonzero. Nibble 10 skips nothing. Every
    /// case ends with one step.
    /// </summary>
    internal static void SkipOperands(byte code)
    {
        switch (code & 15)
        {
            case 4:
                programCounter++;
                bha();
                if ((code >> 4 & 1) != 0)
                {
                    bha();
                }
                break;
            case 10:
                break;
            case 12:
                programCounter += 2;
                bha();
                bha();
                if ((code >> 4 & 1) != 0 && indexX != 0)
                {
                    bha();
                }
                break;
            // Any other low nibble skips one byte, with no extra step before the final one.
            default:
                programCounter++;
                break;
        }
        bha();
    }

    /// <summary>
    /// Adds one budget of 29781 to frameCyclesLeft and then loops until bha calls inside the loop
    /// push frameCyclesLeft back down to zero or below. Any overrun carries into the next call. An
    /// NMI is raised only when nmiLine is set and nmiDelay is clear, and an IRQ only when irqLine
    /// is set and irqDelay is clear.
    /// </summary>
    internal static void EmulateFrame()
    {
        frameCyclesLeft += 29781.0;
        while (frameCyclesLeft > 0.0)
        {
            // PpuCatchUp runs three times before each instruction and MapperCatchUp once after it.
            // Interrupts are checked only between instructions, NMI before IRQ.
            PpuCatchUp();
            PpuCatchUp();
            PpuCatchUp();
            ExecuteInstruction();
            MapperCatchUp();
            if (nmiLine && !nmiDelay)
            {
                Interrupt(CPU.InteruptType.NMI);
            }
            if (irqLine && !irqDelay)
            {
                Interrupt(CPU.InteruptType.IRQ);
            }
        }
        // The loop ends only when frameCyclesLeft is 0 or less, so the value handed to ApuEndFrame
        // is at least 29781.
        ApuEndFrame(CycleInFrame());
    }

    /// <summary>
    /// Keeps only the low byte of the int.
    /// </summary>
    internal static unsafe sbyte bkb(int* _Meta) => (sbyte)(*_Meta);

    /// <summary>
    /// Widening through byte keeps a 0xFF character as 255, which stays distinct from bkf's -1.
    /// </summary>
    internal static unsafe int bkc(sbyte* _Ch) => (byte)(*_Ch);

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool bkd(int* _Left, int* _Right) => (*_Left == *_Right) ? true : false;

    /// <summary>
    /// Any value other than -1 is returned as is. -1 maps to 0 because bkf() is -1, not 0. So 65
    /// gives 65 and -1 gives 0.
    /// </summary>
    internal static unsafe int bke(int* _Meta)
    {
        int result;
        if (*_Meta != bkf())
        {
            result = *_Meta;
        }
        else
        {
            result = ((bkf() == 0) ? 1 : 0);
        }
        int result2 = result;
        return result2;
    }

    internal static int bkf()
    {
        int result = -1;
        return result;
    }

    internal static unsafe void bkg(std._Iterator_base0* iterator, void* container)
    {}

    /// <summary>
    /// fgetc returns -1 at end of file or on error. In that case false is returned and *_Byte is
    /// not written.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool bkk(sbyte* _Byte, _iobuf* _File)
    {
        bool result;
        int ch = fgetc(_File);
        if (ch == -1)
        {
            result = false;
        }
        else
        {
            *_Byte = (sbyte)ch;
            result = true;
        }
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool bkl(sbyte _Byte, _iobuf* _File) => (fputc(_Byte, _File) != -1) ? true : false;

    /// <summary>
    /// The byte cast passes 0xFF as 255, so it is not mistaken for -1, which here means failure.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool bkm(sbyte* _Byte, _iobuf* _File) => (ungetc((byte)(*_Byte), _File) != -1) ? true : false;

    /// <summary>
    /// Stores a 64-byte malloc buffer at offset 72 and sets the int at 68 to 0; that is the counter
    /// bpa checks, so nothing is drawn until it is raised. The ints at 56, 60 and 64 are set to 16,
    /// 8 and 216.
    /// </summary>
    internal static unsafe DispMessage* bkn(DispMessage* message)
    {
        sbyte* buffer = (sbyte*)malloc(64U);
        *(sbyte**)((byte*)message + 72) = buffer;
        *(int*)((byte*)message + 68) = 0;
        *(int*)((byte*)message + 56) = 16;
        *(int*)((byte*)message + 60) = 8;
        *(int*)((byte*)message + 64) = 216;
        return message;
    }

    internal static unsafe void bks(Dev.StoreInfo* info) => 
        apk((std.cz*)info);

    /// <summary>
    /// blf() is called again for each field, which zeroes the int at 64, sets the one at 56 to 12
    /// and stores renderer at 48.
    /// </summary>
    internal static unsafe void ble(SDL_Renderer* renderer)
    {
        *(int*)((byte*)blf() + 64) = 0;
        *(int*)((byte*)blf() + 56) = 12;
        *(SDL_Renderer**)((byte*)blf() + 48) = renderer;
    }

    /// <summary>
    /// Both calls act on the member that starts 104 bytes into the stream; blm does the same at
    /// offset 112.
    /// </summary>
    internal static unsafe void blj(std.kw* stream)
    {
        bmc((std.kw*)((byte*)stream + 104));
        cci((std.eu*)((byte*)stream + 104));
    }

    internal static unsafe void blm(std.kx* stream)
    {
        bme((std.kx*)((byte*)stream + 112));
        cci((std.eu*)((byte*)stream + 112));
    }

    internal static void blq() =>
        acw = false;

    /// <summary>
    /// Flips showFps and returns the new value.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool ToggleShowFps() => showFps = !showFps;

    /// <summary>
    /// Milliseconds to seconds: 1500 ticks gives 1.5.
    /// </summary>
    internal static float blu()
    {
        float result = (float)((float)SDL_GetTicks() / 1000.0);
        return result;
    }

    internal static void blw() =>
        blv();

    internal static unsafe sbyte* bly(std.cz* str)
    {
        sbyte* result = StringPtr(GetStringValConst((std.ey*)str));
        return result;
    }

    internal static unsafe sbyte* blz(std.cz* str)
    {
        sbyte* result = StringPtr(GetStringValConst((std.ey*)str));
        return result;
    }

    internal static unsafe std.cz* bma(std.cz* str, std.cz* _Right)
    {
        std.cz* result = bda(str, _Right);
        return result;
    }

    internal static unsafe void bmg(std.ky* fileBuf, std.locale* _Loc) =>
        bnd(fileBuf, bnw(_Loc));

    /// <summary>
    /// The file handle lives at offset 76. setvbuf gets mode 4 only when _Buffer is null and _Count
    /// is 0, and mode 0 otherwise. On success bnf re-initialises the buffer with _Openfl and
    /// fileBuf is returned; with no file or a failed setvbuf the result is null.
    /// </summary>
    internal static unsafe std.et* bmi(std.ky* fileBuf, sbyte* _Buffer, long _Count)
    {
        std.et* result;
        if (*(_iobuf**)((byte*)fileBuf + 76) != null && setvbuf(*(_iobuf**)((byte*)fileBuf + 76), _Buffer, (_Buffer == null && _Count == 0L) ? 4 : 0, (uint)_Count) == 0)
        {
            bnf(fileBuf, *(_iobuf**)((byte*)fileBuf + 76), std.ky._Initfl._Openfl);
            result = (std.et*)fileBuf;
        }
        else
        {
            result = null;
        }
        return result;
    }

    /// <summary>
    /// Unlocks only when a file handle is present; bmq locks under the same condition.
    /// </summary>
    internal static unsafe void bmp(std.ky* fileBuf)
    {
        if (*(_iobuf**)((byte*)fileBuf + 76) != null)
        {
            _unlock_file(*(_iobuf**)((byte*)fileBuf + 76));
        }
    }

    internal static unsafe void bmq(std.ky* fileBuf)
    {
        if (*(_iobuf**)((byte*)fileBuf + 76) != null)
        {
            _lock_file(*(_iobuf**)((byte*)fileBuf + 76));
        }
    }

    internal static unsafe void bmv(std.es.sentry* sentry) =>
        bmx((std.es._Sentry_base*)sentry);

    internal static unsafe sbyte* bmy(std.fj* iterator)
    {
        sbyte* result = bno((std.bl*)iterator);
        return result;
    }

    /// <summary>
    /// Moves a string from heap storage back into the value block's inline storage. The heap
    /// pointer is read first because copying into data overwrites the bytes that hold it. size + 1
    /// bytes (terminator included) are copied, the heap buffer is freed with capacity + 1, and
    /// capacity becomes 15, so the size must already fit in 15 characters. For size 5, 6 bytes are
    /// copied.
    /// </summary>
    internal static unsafe void bmz(std.cz* str)
    {
        std.fg* data;
        data = GetStringVal((std.ey*)str);
        OrphanAll((std._Container_base0*)data);
        sbyte* heapBuffer = *(sbyte**)data;
        std.fl* allocator = GetStringAllocator((std.ey*)str);
        DestroyCharPtr(allocator, AddressOfCharPtr((sbyte**)data));
        anw((sbyte*)data, UnfancyChars(heapBuffer), (uint)(*(int*)((byte*)data + 16) + 1));
        DeallocateChars(allocator, heapBuffer, (uint)(*(int*)((byte*)data + 20) + 1));
        *(int*)((byte*)data + 20) = 15;
    }

    internal static unsafe std.fj* bna(std.cz* str, std.fj* iterator)
    {
        bnp(iterator, bnx(StringPtr(bdn(GetStringVal((std.ey*)str)))), (std._Container_base0*)bdn(GetStringVal((std.ey*)str)));
        return iterator;
    }

    internal static unsafe std.cz* bma(std.cz* str, sbyte _Ch)
    {
        bnq(str, _Ch);
        return str;
    }

    /// <summary>
    /// If the get area is not already the one-byte slot at offset 60, the pointers returned by ccu
    /// and ccr are saved at 80 and 84. The get area is then pointed at that slot, with 61 as its
    /// end.
    /// </summary>
    internal static unsafe void bnb(std.ky* fileBuf)
    {        
        if (ccu((std.et*)fileBuf) != (sbyte*)((byte*)fileBuf + 60))
        {
            *(sbyte**)((byte*)fileBuf + 80) = ccu((std.et*)fileBuf);
            *(sbyte**)((byte*)fileBuf + 84) = ccr((std.et*)fileBuf);
        }
        cdb((std.et*)fileBuf, (sbyte*)((byte*)fileBuf + 60), (sbyte*)((byte*)fileBuf + 60), (sbyte*)((byte*)fileBuf + 61));
    }

    /// <summary>
    /// Restores the saved get area only while the one-byte slot at offset 60 is still in use, so it
    /// undoes bnb.
    /// </summary>
    internal static unsafe void bnc(std.ky* fileBuf)
    {
        if (ccu((std.et*)fileBuf) == (sbyte*)((byte*)fileBuf + 60))
        {
            cdb((std.et*)fileBuf, *(sbyte**)((byte*)fileBuf + 80), *(sbyte**)((byte*)fileBuf + 80), *(sbyte**)((byte*)fileBuf + 84));
        }
    }

    /// <summary>
    /// If cbz returns true for the converter, null is stored at offset 56. Otherwise the converter
    /// is stored and cda runs.
    /// </summary>
    internal static unsafe void bnd(std.ky* fileBuf, std.ef* _Newpcvt)
    {
        if (cbz((std.codecvt_base*)_Newpcvt))
        {
            *(std.ef**)((byte*)fileBuf + 56) = null;
        }
        else
        {
            *(std.ef**)((byte*)fileBuf + 56) = _Newpcvt;
            cda((std.et*)fileBuf);
        }
    }

    /// <summary>
    /// Returns null when there is no file, when bne fails or when fclose returns nonzero. fclose
    /// still runs after a failed bne, and bnf with _Closefl resets the buffer on every path.
    /// </summary>
    internal static unsafe std.ky* bng(std.ky* fileBuf)
    {
        std.ky* result = fileBuf;

        if (*(_iobuf**)((byte*)fileBuf + 76) == null)
        {
            result = null;
        }
        else
        {
            if (!bne(fileBuf))
            {
                result = null;
            }
            if (fclose(*(_iobuf**)((byte*)fileBuf + 76)) != 0)
            {
                result = null;
            }
        }
        bnf(fileBuf, null, std.ky._Initfl._Closefl);
        return result;
    }

    /// <summary>
    /// Sum of the longs at offsets 0 and 8; bnk returns only the second one.
    /// </summary>
    internal static unsafe long bnj(std.fm* position) => *(long*)position + *(long*)((byte*)position + 8);

    internal static unsafe long bnk(std.fm* position) => *(long*)((byte*)position + 8);

    internal static unsafe sbyte* bno(std.bl* iterator) => *(sbyte**)iterator;

    internal static unsafe std.fj* bnp(std.fj* iterator, sbyte* _Parg, std._Container_base0* _Pstring)
    {
        bns((std.bl*)iterator, _Parg, _Pstring);
        return iterator;
    }

    internal static unsafe std.cz* bcr(std.cz* str, uint _Off)
    {
        std.cz* result;
        std.fg* data = GetStringVal((std.ey*)str);
        bct(data, _Off);
        bcw(str, _Off);
        result = str;
        return result;
    }

    internal static unsafe std.bl* bns(std.bl* iterator, sbyte* _Parg, std._Container_base0* _Pstring)
    {
        *(sbyte**)iterator = _Parg;
        bkg((std._Iterator_base0*)iterator, (void*)_Pstring);
        return iterator;
    }

    /// <summary>
    /// Points 21 bytes into _Array.
    /// </summary>
    internal static unsafe sbyte* bnt(a.ft* _Array)
    {
        sbyte* result = (sbyte*)((byte*)_Array + 21);
        return result;
    }

    internal static unsafe std.es* bnv(std.es* _Istr, std.cz* _Str, sbyte _Delim)
    {
        std.es* result = cem(bod(_Istr), _Str, _Delim);
        return result;
    }

    internal static unsafe sbyte* bnx(sbyte* _Ptr)
    {
        sbyte* result = _Ptr;
        return result;
    }

    internal static unsafe void boa(std.aa.__l11.kv* helper, sbyte* _New_ptr, sbyte* _Old_ptr, uint _Old_size) =>
        anw(_New_ptr, _Old_ptr, _Old_size + 1U);

    internal static unsafe std.cz* bma(std.cz* str, sbyte* _Ptr)
    {
        std.cz* result = bda(str, _Ptr);
        return result;
    }

    /// <summary>
    /// Writes decimal digits backwards into the bytes just before _RNext and returns the first
    /// digit. For 305 it writes '5', '0' and '3' at _RNext - 1 to - 3 and returns _RNext - 3.
    /// Because of the do-while, 0 writes a single '0', and a uint needs at most 10 bytes.
    /// </summary>
    internal static unsafe sbyte* bob(sbyte* _RNext, uint _UVal)
    {
        uint value = _UVal;
        do
        {
            _RNext--;
            *_RNext = (sbyte)((int)(value % 10U) + 48);
            value /= 10U;
        } while (value != 0U);
        sbyte* result = _RNext;
        return result;
    }

    internal static unsafe std.es* bod(std.es* _Arg)
    {
        std.es* result = _Arg;
        return result;
    }

    /// <summary>
    /// True when the byte at offset 4 of the sentry is nonzero.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool bof(std.es.sentry* sentry) => (*((byte*)sentry + 4L) != 0) ? true : false;

    /// <summary>
    /// An empty range leaves str untouched; otherwise the range length goes through bbs before bcy
    /// assigns it.
    /// </summary>
    internal static unsafe void bog(std.cz* str, sbyte* _First, sbyte* _Last, std.random_access_iterator_tag _Tag)
    {
        if (_First != _Last)
        {
            bcy(str, _First, bbs((uint)((int)(_Last - _First))));
        }
    }

    internal static unsafe sbyte* boh(sbyte* _Src)
    {
        sbyte* result = _Src;
        return result;
    }

    /// <summary>
    /// The mapper save block starts at offset 2084, just after the CPU timing fields that
    /// SaveCpuTiming writes up to 2083, and the PPU save block starts at 22676.
    /// </summary>
    internal static unsafe CPU.SaveData* InitSaveData(CPU.SaveData* data)
    {
        InitMapperSaveData((MAPPER.SaveData*)((byte*)data + 2084));
        InitPpuSaveData((PPU.SaveData*)((byte*)data + 22676));
        return data;
    }

    /// <summary>
    /// Calls each set-up routine in turn, then stores renderer at offset 48 of the object bos()
    /// returns and passes it to ble.
    /// </summary>
    internal static unsafe void bot(SDL_Renderer* renderer)
    {
        bov();
        CreateGameTextures(renderer);
        bou(renderer);
        bro();
        InitPalette();
        ApuInit();
        bpb();
        *(SDL_Renderer**)((byte*)bos() + 48) = renderer;
        ble(renderer);
    }

    /// <summary>
    /// The texture at offset 24 is drawn into the rect at 32 first, then the texture at 0 into the
    /// rect at 8, so the second one lands on top. A null source rect copies the whole texture.
    /// </summary>
    internal static unsafe void boz(DispMessage* emuMessage)
    {
        SDL_RenderCopy(*(SDL_Renderer**)((byte*)emuMessage + 48), *(SDL_Texture**)((byte*)emuMessage + 24), null, (SDL_Rect*)((byte*)emuMessage + 32));
        SDL_RenderCopy(*(SDL_Renderer**)((byte*)emuMessage + 48), *(SDL_Texture**)((byte*)emuMessage + 0), null, (SDL_Rect*)((byte*)emuMessage + 8));
    }

    /// <summary>
    /// The int at offset 68 counts the calls still to draw. With a value of 3, the next three calls
    /// draw and return true, and later calls return false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool bpa(DispMessage* emuMessage)
    {
        bool result;
        if (*(int*)((byte*)emuMessage + 68) > 0)
        {
            *(int*)((byte*)emuMessage + 68) = *(int*)((byte*)emuMessage + 68) - 1;
            boz(emuMessage);
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }

    internal static void SetRomLoaded([MarshalAs(UnmanagedType.U1)] bool set) =>
        romLoaded = set;

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsRomLoaded()
    {
        bool result = romLoaded;
        return result;
    }

    internal static void SetRewindPause([MarshalAs(UnmanagedType.U1)] bool toPause) =>
        rewindPaused = toPause;

    /// <summary>
    /// Clears the load-failure and both pause flags and marks a ROM as loaded before ResetSystem
    /// runs.
    /// </summary>
    internal static void PowerOn()
    {
        romLoadFailed = false;
        userPaused = false;
        rewindPaused = false;
        SetRomLoaded(set: true);
        ResetSystem();
    }

    /// <summary>
    /// Nothing here clears quitRequested once it is set.
    /// </summary>
    internal static void RequestQuit() =>
        quitRequested = true;

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsQuitRequested()
    {
        bool result = quitRequested;
        return result;
    }
}
