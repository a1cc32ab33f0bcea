/*
 * Runs the 6502 core on programs placed in its 2 KB RAM: Load zeroes RAM, copies code to $0200 and
 * resets registers, flags, counters and interrupt lines, and Step executes instructions and
 * returns the status packed as NV1BDIZC. All tests share Module1's static CPU state, so each
 * begins with Load or Cartridge. The interrupt tests load a small mapper-0 ROM with LoadRom and
 * start it with CpuReset, so vectors come from the cartridge, and run it with EmulateFrame.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;
using static Module1;

public unsafe class CpuTests
{
    /// <summary>Clears RAM and registers and puts the program at $0200 (S = $FD, flags 0).</summary>
    static void Load(params byte[] program)
    {
        for (int i = 0; i < 2048; i++) cpuRam[i] = 0;
        Marshal.Copy(program, 0, (IntPtr)(cpuRam + 0x200), program.Length);
        accumulator = indexX = indexY = 0;
        stackPointer = 0xFD;
        UnpackStatus(cpuFlags, 0);
        programCounter = 0x200;
        cycleCount = 0;
        frameCyclesLeft = 0;
        speedFactor = 1;
        nmiLine = nmiDelay = irqLine = irqDelay = false;
    }

    /// <summary>Runs n instructions and returns the status byte.</summary>
    static byte Step(int n = 1)
    {
        for (int i = 0; i < n; i++) ExecuteInstruction();
        return PackStatus(cpuFlags);
    }

    [Fact]
    public void AddAndSubtractSetCarryAndOverflow()
    {
        Load(0x18, 0xA9, 0x50, 0x69, 0x50,   // CLC; LDA #$50; ADC #$50
             0x18, 0xA9, 0xFF, 0x69, 0x01,   // CLC; LDA #$FF; ADC #$01
             0x38, 0xA9, 0x00, 0xE9, 0x01,   // SEC; LDA #$00; SBC #$01
             0x38, 0xA9, 0x80, 0xE9, 0x01);  // SEC; LDA #$80; SBC #$01
        // $50 + $50 = $A0 sets N and V (0xE0, bit 5 always on); $FF + 1 sets Z and C; $00 − 1
        // borrows, clearing C; $80 − 1 = $7F sets V and C.
        Assert.Equal(0xE0, Step(3)); Assert.Equal(0xA0, accumulator);
        Assert.Equal(0x23, Step(3)); Assert.Equal(0x00, accumulator);
        Assert.Equal(0xA0, Step(3)); Assert.Equal(0xFF, accumulator);
        Assert.Equal(0x61, Step(3)); Assert.Equal(0x7F, accumulator);
    }

    [Fact]
    public void CompareAndBitSetFlags()
    {
        Load(0xA9, 0x40, 0xC9, 0x40,   // LDA #$40; CMP #$40
             0xE0, 0x01,               // CPX #$01 (X = 0)
             0xA0, 0x05, 0xC0, 0x03,   // LDY #$05; CPY #$03
             0x24, 0x10);              // BIT $10 (= $80): Z from A AND $80
        cpuRam[0x10] = 0x80;
        Assert.Equal(0x23, Step(2));
        Assert.Equal(0xA0, Step());
        Assert.Equal(0x21, Step(2));
        Assert.Equal(0xA3, Step());
    }

    [Fact]
    public void ShiftsRotateThroughCarryAndStepsWrap()
    {
        Load(0x38, 0xA9, 0x81, 0x2A,   // SEC; LDA #$81; ROL A
             0x66, 0x10, 0x46, 0x10,   // ROR $10; LSR $10
             0x0A, 0xC6, 0x11, 0xE6, 0x11);  // ASL A; DEC $11; INC $11
        cpuRam[0x10] = 0x02;
        // ROL of $81 with carry in gives $03 and carry out; ROR of $02 takes that carry into bit 7
        // ($81); LSR moves bit 0 back into carry.
        Assert.Equal(0x21, Step(3)); Assert.Equal(0x03, accumulator);
        Assert.Equal(0xA0, Step()); Assert.Equal(0x81, cpuRam[0x10]);
        Assert.Equal(0x21, Step()); Assert.Equal(0x40, cpuRam[0x10]);
        Assert.Equal(0x20, Step()); Assert.Equal(0x06, accumulator);
        Assert.Equal(0xA0, Step()); Assert.Equal(0xFF, cpuRam[0x11]);
        Assert.Equal(0x22, Step()); Assert.Equal(0x00, cpuRam[0x11]);
    }

    [Fact]
    public void ZeroPageIndexAndStackWrapAround()
    {
        Load(0xA2, 0x20, 0xB5, 0xF0,   // LDX #$20; LDA $F0,X reads $10
             0xA2, 0x01, 0xA1, 0xFE,   // LDX #$01; LDA ($FE,X): pointer at $FF and $00
             0xA2, 0x00, 0x9A, 0x48,   // LDX #$00; TXS; PHA
             0xA9, 0x00, 0x68, 0x08);  // LDA #$00; PLA; PHP
        // $55 at $0110 would be read if $F0 + $20 did not wrap to $10; the ($FE,X) pointer takes
        // its high byte from $00, not $0100, giving $0334.
        cpuRam[0x10] = 0x77; cpuRam[0x110] = 0x55;
        cpuRam[0xFF] = 0x34; cpuRam[0x00] = 0x03; cpuRam[0x334] = 0x99;
        Step(2); Assert.Equal(0x77, accumulator);
        Step(2); Assert.Equal(0x99, accumulator);
        // With S = 0, PHA writes $0100 and wraps S to $FF, and PLA wraps it back to 0.
        Step(3); Assert.Equal(0x99, cpuRam[0x100]); Assert.Equal(0xFF, stackPointer);
        Step(2); Assert.Equal(0x99, accumulator); Assert.Equal(0, stackPointer);
        Step(); Assert.Equal(0xB0, cpuRam[0x100]);   // N, B and bit 5
    }

    [Fact]
    public void PageCrossAndBranchesCostTheirCycles()
    {
        Load(0xA2, 0x20,         // LDX #$20: 2
             0xBD, 0xF0, 0x02,   // LDA $02F0,X crosses: 5
             0xBD, 0x00, 0x02,   // LDA $0200,X: 4
             0xFE, 0x00, 0x03,   // INC $0300,X: 7
             0x18, 0xB0, 0x10,   // CLC: 2; BCS not taken: 2
             0x90, 0x00,         // BCC taken: 3
             0x90, 0xED);        // BCC taken to $01FF: 4
        var cycles = new int[8];
        // $02F0 + $20 crosses into page 3 and costs a cycle that $0200 + $20 does not; the last
        // branch goes from $0212 to $0212 − 19 = $01FF, a page cross.
        for (int i = 0, before = 0; i < 8; i++, before = cycleCount) { Step(); cycles[i] = cycleCount - before; }
        Assert.Equal(new[] { 2, 5, 4, 7, 2, 2, 3, 4 }, cycles);
        Assert.Equal(0x1FF, programCounter);
    }

    [Fact]
    public void JsrRtsAndRtiUseTheStack()
    {
        Load(0x20, 0x10, 0x02, 0x40);   // JSR $0210; RTI
        cpuRam[0x210] = 0x60;            // RTS
        Step();
        Assert.Equal(0x210, programCounter); Assert.Equal(0xFB, stackPointer);
        // JSR pushes the return address minus one, $0202, high byte first; JSR and RTS take 6
        // cycles each, hence 12.
        Assert.Equal(0x02, cpuRam[0x1FD]); Assert.Equal(0x02, cpuRam[0x1FC]);
        Step();
        Assert.Equal(0x203, programCounter); Assert.Equal(12, cycleCount);
        stackPointer = 0xFA; cpuRam[0x1FB] = 0xFF; cpuRam[0x1FC] = 0x34; cpuRam[0x1FD] = 0x12;
        // RTI pulls $FF as status but B does not survive (0xEF), then PC $1234; its 6 cycles make
        // 18.
        Assert.Equal(0xEF, Step());
        Assert.Equal(0x1234, programCounter); Assert.Equal(0xFD, stackPointer); Assert.Equal(18, cycleCount);
    }

    /// <summary>
    /// Powers on a mapper-0 cartridge: at $C000 X = 10..1 summed into $00, JSR stores $42 at $0300,
    /// then a JMP loop; NMI at $C030 stores X in $04 and counts in $02; IRQ/BRK at $C040 counts in $03.
    /// </summary>
    static void Cartridge()
    {
        ApuTests.SetUp();
        var b = new byte[16 + 16384 + 8192];
        new byte[] { 0x4E, 0x45, 0x53, 0x1A, 1, 1 }.CopyTo(b, 0);
        new byte[] { 0xA2, 0x0A, 0xA9, 0x00, 0x86, 0x01, 0x18, 0x65, 0x01, 0xCA, 0xD0, 0xF8, 0x85, 0x00,
            0x20, 0x20, 0xC0, 0x4C, 0x11, 0xC0 }.CopyTo(b, 16);
        new byte[] { 0xA9, 0x42, 0x8D, 0x00, 0x03, 0x60 }.CopyTo(b, 16 + 0x20);
        new byte[] { 0x86, 0x04, 0xE6, 0x02, 0x40 }.CopyTo(b, 16 + 0x30);
        new byte[] { 0xE6, 0x03, 0x40 }.CopyTo(b, 16 + 0x40);
        // One 16 KB unit shows at both $8000 and $C000, so PRG offset 0x3FFA is $FFFA: NMI $C030,
        // reset $C000, IRQ $C040.
        new byte[] { 0x30, 0xC0, 0x00, 0xC0, 0x40, 0xC0 }.CopyTo(b, 16 + 0x3FFA);
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, b);
        var name = Marshal.StringToHGlobalAnsi(path);
        Assert.True(LoadRom((sbyte*)name));
        Marshal.FreeHGlobal(name);
        File.Delete(path);
        CpuReset();
    }

    [Fact]
    public void ProgramRunsFromResetAndTakesOneNmiPerRaise()
    {
        Cartridge();
        RaiseNmi();
        EmulateFrame();
        // 55 is 10 + 9 + … + 1 and $01 keeps the last X, 1; $04 = 10 shows the NMI was taken right
        // after LDX #10, and $02 = 1 that one raise gave one NMI in the frame.
        Assert.Equal(new byte[] { 55, 1, 1, 0, 10 }, new[] { cpuRam[0], cpuRam[1], cpuRam[2], cpuRam[3], cpuRam[4] });
        Assert.Equal(0x42, cpuRam[0x300]);
    }

    [Fact]
    public void BrkAndIrqPushStatusAndGoThroughFFFE()
    {
        Cartridge();
        // Load clears RAM and registers but keeps the cartridge, so BRK still finds its vector at
        // $FFFE.
        Load(0x00, 0xEA);   // BRK and its padding byte
        Step();
        Assert.Equal(0xC040, programCounter); Assert.Equal(7, cycleCount); Assert.True(*FlagAt(cpuFlags, 2));
        Assert.Equal(new byte[] { 0x30, 0x02, 0x02 }, new[] { cpuRam[0x1FB], cpuRam[0x1FC], cpuRam[0x1FD] });
        Step(2);
        Assert.Equal(0x202, programCounter); Assert.Equal(1, cpuRam[3]);
        Cartridge();
        RaiseIrq();
        EmulateFrame();
        Assert.Equal(0, cpuRam[3]);
        *FlagAt(cpuFlags, 2) = false;
        EmulateFrame();
        // The line stays raised, so the IRQ is taken again after each RTI; its pushed status has
        // bit 5 but no B, and ClearIrq stops the raised line reaching later tests.
        Assert.True(cpuRam[3] > 1);
        Assert.Equal(0x20, cpuRam[0x1FB] & 0x30);
        ClearIrq();
    }

    [Fact]
    public void FrameRunsItsCycles()
    {
        ApuTests.SetUp();
        Load(0x4C, 0x00, 0x02);   // JMP $0200
        EmulateFrame();
        // 29781 = 3 × 9927, so the 3-cycle JMP loop ends the frame exactly with nothing left over.
        Assert.Equal(29781, cycleCount);
        Assert.Equal(0.0, frameCyclesLeft);
    }

    [Fact]
    public void SaveAndLoadRestoreTheCpu()
    {
        Load(0xE8);
        accumulator = 1; stackPointer = 0x80; cycleCount = 1234; frameCyclesLeft = -2; irqLine = true;
        var d = (CPU.SaveData*)Marshal.AllocHGlobal(sizeof(CPU.SaveData));
        cpuRam[0x7FF] = 9;
        CpuSave(d);
        Load(0xEA);
        // Load(0xEA) has cleared RAM, registers and interrupt state, so every value asserted below
        // can only come back through CpuLoad.
        CpuLoad(d);
        Marshal.FreeHGlobal((IntPtr)d);
        Assert.Equal(0x200, programCounter); Assert.Equal(9, cpuRam[0x7FF]); Assert.Equal(0xE8, cpuRam[0x200]);
        Assert.True(accumulator == 1 && stackPointer == 0x80 && cycleCount == 1234 && frameCyclesLeft == -2 && irqLine && !nmiLine);
    }
}
