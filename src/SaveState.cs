using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Save states and the rewind history.
/// </summary>
unsafe partial class Module1
{
    internal static bool bCurrentlyRewinding, bReachedEndOfRewind;
    internal static int currentRewindFrame, validRewindFrameCount;
    /// <summary>A state is recorded every RewindInterval frames; the history holds RewindSize of them (10 s).</summary>
    internal const int RewindInterval = 4, RewindSize = 150;
    static CPU.SaveData* rewindHistory;
    static int rewindSlice;
    /// <summary>The path of the loaded ROM (LoadRom), which names its save file.</summary>
    internal static string loadedRomPath;

    /// <summary>CPU, mapper, PPU and APU into one block.</summary>
    internal static void GrabState(CPU.SaveData* d)
    {
        InitSaveData(d);
        CpuSave(d);
        CartSave(&d->mapper);
        PpuSave(&d->ppu);
        ApuSave(&d->apu);
    }

    internal static void RestoreState(CPU.SaveData* d)
    {
        CpuLoad(d);
        CartLoad(&d->mapper);
        PpuLoad(&d->ppu);
        ApuLoad(&d->apu);
    }

    /// <summary>
    /// Once per frame while a ROM runs. While the rewind input is held, each call restores the
    /// previous entry; at the oldest one the rewind pause holds the picture until the input is
    /// released. Otherwise a state is recorded whenever FrameIntervals moves to the next interval.
    /// </summary>
    internal static void UpdateRewind()
    {
        if (rewindHistory == null) {
            rewindHistory = (CPU.SaveData*)calloc(1, (uint)(sizeof(CPU.SaveData) * RewindSize));
        }
        if (RewindHeld()) {
            bCurrentlyRewinding = true;
            if (validRewindFrameCount > 0) {
                currentRewindFrame = (currentRewindFrame + RewindSize - 1) % RewindSize;
                validRewindFrameCount--;
                RestoreState(rewindHistory + currentRewindFrame);
            }
            if (validRewindFrameCount == 0) {
                bReachedEndOfRewind = true;
                SetRewindPause(true);
            }
        } else if (bCurrentlyRewinding) {
            bCurrentlyRewinding = false;
            bReachedEndOfRewind = false;
            SetRewindPause(false);
        } else if (!IsPaused() && FrameIntervals(RewindInterval) != rewindSlice) {
            rewindSlice = FrameIntervals(RewindInterval);
            GrabState(rewindHistory + currentRewindFrame);
            currentRewindFrame = (currentRewindFrame + 1) % RewindSize;
            if (validRewindFrameCount < RewindSize) {
                validRewindFrameCount++;
            }
        }
    }

    /// <summary>saves/NAME.sav under the working directory, NAME being the ROM's file name.</summary>
    static string SaveStatePath() =>
        Path.Combine(Directory.GetCurrentDirectory(), "saves", Path.GetFileNameWithoutExtension(loadedRomPath) + ".sav");

    /// <summary>The SAVE command.</summary>
    internal static void SaveStateCommand()
    {
        if (!IsRomLoaded()) {
            return;
        }
        byte[] bytes = new byte[sizeof(CPU.SaveData)];
        fixed (byte* d = bytes) {
            GrabState((CPU.SaveData*)d);
        }
        File.WriteAllBytes(SaveStatePath(), bytes);
        ShowMessage(bos(), "SAVED", 120);
    }

    /// <summary>The LOAD command: with no save file of the right size nothing changes.</summary>
    internal static void LoadStateCommand()
    {
        if (!IsRomLoaded()) {
            return;
        }
        string path = SaveStatePath();
        byte[] bytes = File.Exists(path) ? File.ReadAllBytes(path) : null;
        if (bytes == null || bytes.Length != sizeof(CPU.SaveData)) {
            ShowMessage(bos(), "NO SAVED STATE", 120);
            return;
        }
        fixed (byte* d = bytes) {
            RestoreState((CPU.SaveData*)d);
        }
        ShowMessage(bos(), "LOADED", 120);
    }
}
