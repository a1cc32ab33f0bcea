/*
 * xUnit tests for save states, save files and rewind, run on a small counter program in a mapper-0
 * image. Start writes the image to the temp folder and powers it on. Machine runs frames and
 * snapshots CPU RAM plus the frame buffer, so equal snapshots mean the same RAM and picture.
 * GrabState and RestoreState use a CPU.SaveData buffer, the save and load commands use counter.sav
 * in the saves folder of the current directory, and FrameDone records and replays the rewind
 * history.
 */
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

/// <summary>A mapper-0 program that counts in $10 and writes the count to the backdrop colour.</summary>
public unsafe class SaveStateTests
{
    static readonly byte[] program = {
        0x78, 0xA9, 0x08, 0x8D, 0x01, 0x20,             // SEI; LDA #$08; STA $2001
        0xE6, 0x10, 0xA9, 0x3F, 0x8D, 0x06, 0x20,       // loop: INC $10; LDA #$3F; STA $2006
        0xA9, 0x00, 0x8D, 0x06, 0x20, 0xA5, 0x10,       // LDA #0; STA $2006; LDA $10
        0x29, 0x3F, 0x8D, 0x07, 0x20, 0x4C, 0x06, 0x80, // AND #$3F; STA $2007; JMP loop
    };

    static void Start()
    {
        ApuTests.SetUp();
        var b = new byte[16 + 16384];
        Encoding.ASCII.GetBytes("NES\x1A").CopyTo(b, 0);
        b[4] = 1;
        program.CopyTo(b, 16);
        // Only the reset vector's high byte is set and the low byte stays 0, so execution starts
        // at $8000. JMP $8006 returns to INC $10 at offset 6.
        b[16 + 0x3FFD] = 0x80;
        string path = Path.Combine(Path.GetTempPath(), "counter.nes");
        File.WriteAllBytes(path, b);
        fixed (byte* p = Encoding.UTF8.GetBytes(path + "\0")) Assert.True(Module1.LoadRomAndPowerOn((sbyte*)p));
    }

    static byte[] Machine(int frames)
    {
        for (int i = 0; i < frames; i++) Module1.EmulateFrame();
        // 2048 bytes of CPU RAM, then 256x240 pixels at 4 bytes each.
        var bytes = new byte[2048 + 256 * 240 * 4];
        System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)Module1.cpuRam, bytes, 0, 2048);
        System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)Module1.frameBuffer, bytes, 2048, 256 * 240 * 4);
        return bytes;
    }

    [Fact]
    public void RestoredMachineRunsOnAsTheSavedOne()
    {
        Start();
        Machine(3);
        var state = new byte[sizeof(CPU.SaveData)];
        fixed (byte* d = state) Module1.GrabState((CPU.SaveData*)d);
        byte[] first = Machine(2);
        // Restores the state taken after three frames, so two more frames must give the same RAM
        // and picture as the first run.
        fixed (byte* d = state) Module1.RestoreState((CPU.SaveData*)d);
        Assert.Equal(first, Machine(2));
    }

    [Fact]
    public void SaveFileIsReadBackAndMissingFileChangesNothing()
    {
        string folder = Path.Combine(Path.GetTempPath(), "savetest");
        Directory.CreateDirectory(Path.Combine(folder, "saves"));
        Directory.SetCurrentDirectory(folder);
        FrontendTests.GameScreen();
        Start();
        Machine(2);
        Module1.SaveStateCommand();
        byte saved = Module1.cpuRam[0x10];
        Machine(1);
        Module1.LoadStateCommand();
        // The counter moved on during Machine(1), so matching the saved byte shows that the load
        // restored it.
        Assert.Equal(saved, Module1.cpuRam[0x10]);
        File.Delete(Path.Combine(folder, "saves", "counter.sav"));
        Machine(1);
        byte now = Module1.cpuRam[0x10];
        Module1.LoadStateCommand();
        // With counter.sav deleted, loading leaves RAM as it was.
        Assert.Equal(now, Module1.cpuRam[0x10]);
    }

    [Fact]
    public void HistoryKeepsItsSizeAndRewindsToTheOldestEntryThenPauses()
    {
        Start();
        var recorded = new System.Collections.Generic.List<byte>();
        // Runs 20 intervals more than the history holds, so the oldest entries are overwritten. A
        // byte is recorded each time currentRewindFrame moves.
        for (int i = 0; i < (Module1.RewindSize + 20) * Module1.RewindInterval; i++)
        {
            Module1.EmulateFrame();
            int before = Module1.currentRewindFrame;
            Module1.FrameDone();
            if (Module1.currentRewindFrame != before) recorded.Add(Module1.cpuRam[0x10]);
        }
        Assert.Equal(Module1.RewindSize, Module1.validRewindFrameCount);
        Module1.KeyChanged(Keys.PageDown, true);
        // With PageDown held, the end flag stays clear for RewindSize steps, then is set with the
        // machine paused.
        for (int i = 0; i < Module1.RewindSize; i++)
        {
            Assert.False(Module1.bReachedEndOfRewind);
            Module1.FrameDone();
        }
        Assert.True(Module1.bReachedEndOfRewind && Module1.IsPaused());
        // Count - RewindSize indexes the oldest snapshot still in the history, the one the rewind
        // stops on.
        Assert.Equal(recorded[recorded.Count - Module1.RewindSize], Module1.cpuRam[0x10]);
        Module1.KeyChanged(Keys.PageDown, false);
        // Releasing PageDown and running one more FrameDone clears the pause.
        Module1.FrameDone();
        Assert.False(Module1.IsPaused());
    }
}
