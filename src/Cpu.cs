using System;

/// <summary>
/// The 6502: registers, the instruction decoder, interrupts, reset and the bus.
/// </summary>
unsafe partial class Module1
{
    /// <summary>NMI line and its one-instruction delay (RaiseNmi/ClearNmi), IRQ line and its delay (RaiseIrq/ClearIrq).</summary>
    internal static bool nmiLine, nmiDelay, irqLine, irqDelay;
    /// <summary>X, Y, S and A.</summary>
    internal static byte indexX, indexY, stackPointer, accumulator;
    /// <summary>Program counter.</summary>
    internal static ushort programCounter;
    /// <summary>The cycle count at the last bus write, so bgv's parity test means "odd CPU cycle".</summary>
    internal static int lastWriteCycle;
    /// <summary>Budget left in the frame, and the speed divisor (1.0 = normal speed).</summary>
    internal static double frameCyclesLeft, speedFactor;
    /// <summary>CPU cycles since power-on.</summary>
    internal static int cycleCount;
    /// <summary>The 2 KB of work RAM, mirrored up to $1FFF.</summary>
    internal static byte* cpuRam = (byte*)calloc(1, 2048);
    /// <summary>C, Z, I, D, V, N (FlagAt indexes 0..5).</summary>
    internal static CPU.ProcessorFlag* cpuFlags = (CPU.ProcessorFlag*)calloc(1, 6);
    /// <summary>The flag that bits 6-7 of a flag instruction (C, I, V, D) or of a branch (N, V, C, Z) name.</summary>
    internal static readonly int[] SetClearFlag = { 0, 2, 4, 3 }, BranchFlag = { 5, 4, 0, 1 };

    internal static void UpdateNZ(byte value)
    {
        *FlagAt(cpuFlags, 1) = value == 0;
        *FlagAt(cpuFlags, 5) = value >= 128;
    }

    internal static void bhj()
    {
        bha();
        bha();
        UnpackStatus(cpuFlags, bgu());
    }

    /// <summary>
    /// BRK (its opcode already fetched, the padding byte skipped), IRQ or NMI: 7 cycles. The status is
    /// pushed with B only for BRK; an IRQ waits while I is set; an NMI lowers its line when taken.
    /// </summary>
    internal static void Interrupt(CPU.InteruptType type)
    {
        if (type == CPU.InteruptType.IRQ && *FlagAt(cpuFlags, 2))
        {
            return;
        }
        bha();
        if (type == CPU.InteruptType.BRK)
        {
            programCounter++;
        }
        else
        {
            bha();
        }
        bgt((byte)(programCounter >> 8));
        bgt((byte)programCounter);
        bgt((byte)(PackStatus(cpuFlags) | (type == CPU.InteruptType.BRK ? 16 : 0)));
        *FlagAt(cpuFlags, 2) = true;
        if (type == CPU.InteruptType.NMI)
        {
            ClearNmi();
        }
        programCounter = bgs(type == CPU.InteruptType.NMI ? (ushort)65530 : (ushort)65534);
    }

    /// <summary>
    /// Runs one instruction. The delay flags drop as it starts, so an interrupt raised during the
    /// previous instruction (or the catch-up after it) is taken by EmulateFrame after this one.
    /// </summary>
    internal static void ExecuteInstruction()
    {
        nmiDelay = irqDelay = false;
        byte code = CpuRead(bhv());
        switch (code)
        {
            case 0x00: bjf(); break;
            case 0x20: bji(); break;
            case 0x40: bjk(); break;
            case 0x60: bjj(); break;
            case 0x4C: bjg(); break;
            case 0x6C: bjh(); break;
            case 0x08: bha(); bgt((byte)(PackStatus(cpuFlags) | 16)); break;
            case 0x28: bhj(); break;
            case 0x48: bhi(); break;
            case 0x68: bhh(); break;
            case 0x88: bht(); break;
            case 0x8A: bhm(); break;
            case 0x98: bhs(); break;
            case 0x9A: bhg(); break;
            case 0xA8: bhr(); break;
            case 0xAA: bhl(); break;
            case 0xBA: bhf(); break;
            case 0xC8: bhu(); break;
            case 0xCA: bhp(); break;
            case 0xE8: bhq(); break;
            case 0xEA: bjl(); break;
            // CLC SEC CLI SEI CLV CLD SED: bit 5 sets the flag, except in CLV.
            case 0x18: case 0x38: case 0x58: case 0x78: case 0xB8: case 0xD8: case 0xF8:
                bha();
                *FlagAt(cpuFlags, SetClearFlag[code >> 6]) = (code & 32) != 0 && code != 0xB8;
                break;
            // BPL BMI BVC BVS BCC BCS BNE BEQ: bit 5 is the value that takes the branch.
            case 0x10: case 0x30: case 0x50: case 0x70: case 0x90: case 0xB0: case 0xD0: case 0xF0:
                Branch(*FlagAt(cpuFlags, BranchFlag[code >> 6]) == ((code & 32) != 0));
                break;
            case 0x01: case 0x05: case 0x09: case 0x0D: case 0x11: case 0x15: case 0x19: case 0x1D:
                accumulator |= CpuRead(OperandAddress(code)); UpdateNZ(accumulator); break;
            case 0x21: case 0x25: case 0x29: case 0x2D: case 0x31: case 0x35: case 0x39: case 0x3D:
                accumulator &= CpuRead(OperandAddress(code)); UpdateNZ(accumulator); break;
            case 0x41: case 0x45: case 0x49: case 0x4D: case 0x51: case 0x55: case 0x59: case 0x5D:
                accumulator ^= CpuRead(OperandAddress(code)); UpdateNZ(accumulator); break;
            case 0x61: case 0x65: case 0x69: case 0x6D: case 0x71: case 0x75: case 0x79: case 0x7D:
                AddWithCarry(CpuRead(OperandAddress(code))); break;
            case 0xE1: case 0xE5: case 0xE9: case 0xED: case 0xF1: case 0xF5: case 0xF9: case 0xFD:
                AddWithCarry((byte)~CpuRead(OperandAddress(code))); break;
            case 0xA1: case 0xA5: case 0xA9: case 0xAD: case 0xB1: case 0xB5: case 0xB9: case 0xBD:
                accumulator = CpuRead(OperandAddress(code)); UpdateNZ(accumulator); break;
            case 0xA2: case 0xA6: case 0xAE: case 0xB6: case 0xBE:
                indexX = CpuRead(OperandAddress(code)); UpdateNZ(indexX); break;
            case 0xA0: case 0xA4: case 0xAC: case 0xB4: case 0xBC:
                indexY = CpuRead(OperandAddress(code)); UpdateNZ(indexY); break;
            case 0xC1: case 0xC5: case 0xC9: case 0xCD: case 0xD1: case 0xD5: case 0xD9: case 0xDD:
                Compare(accumulator, CpuRead(OperandAddress(code))); break;
            case 0xE0: case 0xE4: case 0xEC:
                Compare(indexX, CpuRead(OperandAddress(code))); break;
            case 0xC0: case 0xC4: case 0xCC:
                Compare(indexY, CpuRead(OperandAddress(code))); break;
            case 0x24: case 0x2C:
                {
                    byte value = CpuRead(OperandAddress(code));
                    *FlagAt(cpuFlags, 1) = (accumulator & value) == 0;
                    *FlagAt(cpuFlags, 4) = (value & 64) != 0;
                    *FlagAt(cpuFlags, 5) = value >= 128;
                }
                break;
            case 0x81: case 0x85: case 0x8D: case 0x95: bis(OperandAddress(code)); break;
            case 0x91: bis(CPU.AddressMode.AbsX); break;
            case 0x99: bis(CPU.AddressMode.AbsYW); break;
            case 0x9D: bis(CPU.AddressMode.AbsXW); break;
            case 0x86: case 0x8E: case 0x96: bit(OperandAddress(code)); break;
            case 0x84: case 0x8C: case 0x94: biu(OperandAddress(code)); break;
            case 0x0A: case 0x2A: case 0x4A: case 0x6A:
                bha();
                accumulator = ShiftOrStep(code, accumulator);
                break;
            case 0x06: case 0x0E: case 0x16: case 0x1E: case 0x26: case 0x2E: case 0x36: case 0x3E:
            case 0x46: case 0x4E: case 0x56: case 0x5E: case 0x66: case 0x6E: case 0x76: case 0x7E:
            case 0xC6: case 0xCE: case 0xD6: case 0xDE: case 0xE6: case 0xEE: case 0xF6: case 0xFE:
                {
                    // Read, a cycle to change the value, write; abs,X always takes its extra cycle.
                    ushort address = (code & 0x1C) == 0x1C ? bib() : OperandAddress(code);
                    byte value = CpuRead(address);
                    bha();
                    CpuWrite(address, ShiftOrStep(code, value));
                }
                break;
            default:
                SkipOperands(code);
                break;
        }
    }

    /// <summary>
    /// The operand address by bits 2-4 of the code: (zp,X) for odd codes else immediate, zp,
    /// immediate, abs, (zp),Y, zp,X, abs,Y, abs,X; LDX and STX index by Y instead of X.
    /// </summary>
    internal static ushort OperandAddress(byte code)
    {
        switch (code >> 2 & 7)
        {
            case 0: return (code & 1) != 0 ? bie() : bhv();
            case 1: return bhx();
            case 2: return bhv();
            case 3: return bia();
            case 4: return big();
            case 5: return (code == 0x96 || code == 0xB6) ? bhz() : bhy();
            case 6: return bid();
            default: return code == 0xBE ? bid() : bic();
        }
    }

    /// <summary>ADC in binary; SBC is ADC of the operand's complement.</summary>
    internal static void AddWithCarry(byte value)
    {
        int sum = accumulator + value + (*FlagAt(cpuFlags, 0) ? 1 : 0);
        *FlagAt(cpuFlags, 0) = sum > 255;
        *FlagAt(cpuFlags, 4) = ((accumulator ^ sum) & (value ^ sum) & 128) != 0;
        accumulator = (byte)sum;
        UpdateNZ(accumulator);
    }

    internal static void Compare(byte register, byte value)
    {
        *FlagAt(cpuFlags, 0) = register >= value;
        UpdateNZ((byte)(register - value));
    }

    /// <summary>ASL, ROL, LSR, ROR, DEC or INC by bits 5-7 of the code, with N, Z and (shifts) C.</summary>
    internal static byte ShiftOrStep(byte code, byte value)
    {
        bool* carry = FlagAt(cpuFlags, 0);
        int result;
        switch (code >> 5)
        {
            case 0: case 1:
                result = value << 1 | (code >= 32 && *carry ? 1 : 0);
                *carry = value >= 128;
                break;
            case 2: case 3:
                result = value >> 1 | (code >= 96 && *carry ? 128 : 0);
                *carry = (value & 1) != 0;
                break;
            case 6:
                result = value - 1;
                break;
            default:
                result = value + 1;
                break;
        }
        UpdateNZ((byte)result);
        return (byte)result;
    }

    /// <summary>Taken: one more cycle, and another when the target is on another page than the next instruction.</summary>
    internal static void Branch(bool taken)
    {
        sbyte offset = (sbyte)CpuRead(bhv());
        if (taken)
        {
            bha();
            ushort target = (ushort)(programCounter + offset);
            if (((target ^ programCounter) & 65280) != 0)
            {
                bha();
            }
            programCounter = target;
        }
    }

    /// <summary>Power-on and reset: RAM and registers cleared, S = $FD, I set, PC from $FFFC.</summary>
    internal static void CpuReset()
    {
        for (int i = 0; i < 2048; i++)
        {
            cpuRam[i] = 0;
        }
        accumulator = indexX = indexY = 0;
        stackPointer = 253;
        UnpackStatus(cpuFlags, 4);
        programCounter = (ushort)(CpuPeek(65532) | CpuPeek(65533) << 8);
        nmiLine = nmiDelay = irqLine = irqDelay = false;
        cycleCount = lastWriteCycle = 0;
        frameCyclesLeft = 0.0;
        speedFactor = 1.0;
    }

    internal static byte BusWrite(ushort addr, byte val)
    {
        lastWriteCycle = cycleCount;
        switch (MemoryRegion(addr))
        {
            case CPU.CPU_MEMMAP.CPU_MEMMAP_RAM: return cpuRam[addr & 2047] = val;
            case CPU.CPU_MEMMAP.CPU_MEMMAP_PPU: return PpuRegisterWrite(addr, val);
            case CPU.CPU_MEMMAP.CPU_MEMMAP_APU_IO: return bgw(addr, val);
            default: return CartCpuWrite(addr, val);
        }
    }

    internal static byte BusRead(ushort addr)
    {
        switch (MemoryRegion(addr))
        {
            case CPU.CPU_MEMMAP.CPU_MEMMAP_RAM: return cpuRam[addr & 2047];
            case CPU.CPU_MEMMAP.CPU_MEMMAP_PPU: return PpuRegisterRead(addr);
            case CPU.CPU_MEMMAP.CPU_MEMMAP_APU_IO: return bgx(addr);
            default: return CartCpuRead(addr);
        }
    }

    /// <summary>RAM at +0, A X Y S at +2048, PC at +2052, the flags at +2054, then SaveCpuTiming's counters and lines.</summary>
    internal static void CpuSave(CPU.SaveData* d)
    {
        byte* p = (byte*)d;
        Buffer.MemoryCopy(cpuRam, p, 2048, 2048);
        p[2048] = accumulator;
        p[2049] = indexX;
        p[2050] = indexY;
        p[2051] = stackPointer;
        *(ushort*)(p + 2052) = programCounter;
        *(CPU.ProcessorFlag*)(p + 2054) = *cpuFlags;
        SaveCpuTiming(d, cycleCount, lastWriteCycle, frameCyclesLeft, nmiLine, irqLine, nmiDelay, irqDelay);
    }

    internal static void CpuLoad(CPU.SaveData* d)
    {
        byte* p = (byte*)d;
        Buffer.MemoryCopy(p, cpuRam, 2048, 2048);
        accumulator = p[2048];
        indexX = p[2049];
        indexY = p[2050];
        stackPointer = p[2051];
        programCounter = *(ushort*)(p + 2052);
        *cpuFlags = *(CPU.ProcessorFlag*)(p + 2054);
        cycleCount = *(int*)(p + 2060);
        lastWriteCycle = *(int*)(p + 2064);
        frameCyclesLeft = *(double*)(p + 2072);
        nmiLine = p[2080] != 0;
        irqLine = p[2081] != 0;
        nmiDelay = p[2082] != 0;
        irqDelay = p[2083] != 0;
    }
}
