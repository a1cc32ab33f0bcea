/*
 * xUnit tests that drive Module1's frontend paths: window scaling, the filtered double-size frame,
 * on-screen messages, pause, reset, failed ROM loads and folder creation. GameScreen builds one
 * SDL renderer on first use and caches it in a static field, so every test that calls it shares
 * that renderer and whatever state the setup leaves behind. The ROM tests write TinyRom to the
 * temp folder and load it with OpenRom. They then check Module1's globals, such as cycleCount,
 * programCounter and loadedMapper, directly.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Conntendo;
using Xunit;
using static Module1;

public unsafe class FrontendTests
{
    /// <summary>
    /// Imported straight from SDL2 so the pause test can read back the colour modulation applied to
    /// gameTexture.
    /// </summary>
    [DllImport("libSDL2-2.0.so.0")] static extern int SDL_GetTextureColorMod(SDL_Texture* texture, byte* r, byte* g, byte* b);

    /// <summary>
    /// Null until GameScreen first runs. After that every call returns this same renderer, so the
    /// setup runs once per process.
    /// </summary>
    static SDL_Renderer* renderer;

    /// <summary>The game screen as Main makes it (a ConnView's ConnScreen), set up as bot does.</summary>
    internal static SDL_Renderer* GameScreen()
    {
        if (renderer == null)
        {
            // Set before SDL_Init so the hint is already in place when SDL starts.
            SDL_SetHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
            SDL_Init(SDL_INIT_VIDEO);
            Form form = new Form();
            ConnView view = new ConnView();
            form.Controls.Add(view);
            form.Show();
            screens[0] = NewScreen(view, "game");
            // Later calls reuse this renderer, and bos()->renderer is pointed at it further down.
            renderer = screens[0]->renderer;
            bov();
            CreateGameTextures(renderer);
            bou(renderer);
            // The same setup SaveStateTests.Start runs, so the game screen and the save-state
            // tests share it.
            ApuTests.SetUp();
            bpb();
            bos()->renderer = renderer;
            ble(renderer);
        }
        return renderer;
    }

    [Fact]
    public void ScaleIsWholeUntilNonIntegerScalingIsAllowed()
    {
        // Forced off first because the flag is a shared static that another test may have left on.
        // With it off, 640x600 gives 2.0 and 200x100 gives 1.0.
        bAllowNonIntegerScaling = false;
        Assert.Equal(2.0, GameScale(640, 600));
        Assert.Equal(1.0, GameScale(200, 100));
        // ToggleNonIntegerScaling returns the new setting: true after the first flip and false
        // after the second, which brings back the whole-number 2.0. Both 640x600 and 700x600 give
        // 2.5, so the wider window does not raise the scale.
        Assert.True(ToggleNonIntegerScaling());
        Assert.Equal(2.5, GameScale(640, 600));
        Assert.Equal(2.5, GameScale(700, 600));
        Assert.False(ToggleNonIntegerScaling());
        Assert.Equal(2.0, GameScale(640, 600));
    }

    [Fact]
    public void FilterBuildsTheSmoothedDoubleFrameOnlyWhileOn()
    {
        // A 256x240 source frame with one white pixel at the top-left and zero everywhere else.
        uint[] frame = new uint[256 * 240];
        frame[0] = 0xFFFFFFFF;
        // Cleared first so the first assertion proves that PresentFrame left the output untouched
        // while filtering was off.
        Array.Clear(filteredPixels, 0, filteredPixels.Length);
        bEnableFiltering = false;
        fixed (uint* pixels = frame)
        {
            PresentFrame(pixels);
            Assert.Equal(0u, filteredPixels[0]);
            Assert.True(ToggleFiltering());
            PresentFrame(pixels);
        }
        Assert.False(ToggleFiltering());
        // Output rows are 512 wide. Index 1 is the right neighbour and 512 the pixel below, and
        // each gets half the white (0x7F per channel). Index 513, on the diagonal, gets a quarter
        // (0x3F), and index 2 stays zero.
        Assert.Equal(0xFFFFFFFFu, filteredPixels[0]);
        Assert.Equal(0x7F7F7F7Fu, filteredPixels[1]);
        Assert.Equal(0x7F7F7F7Fu, filteredPixels[512]);
        Assert.Equal(0x3F3F3F3Fu, filteredPixels[513]);
        Assert.Equal(0u, filteredPixels[2]);
    }

    [Fact]
    public void MessageCountsDownThenStopsDrawing()
    {
        GameScreen();
        // A count of 2 puts the text at x 8, y 216, 16 pixels high, with its shadow one pixel to
        // the right at x 9.
        ShowMessage(bos(), "RESET", 2);
        Assert.Equal(new SDL_Rect { x = 8, y = 216, w = bos()->textRect.w, h = 16 }, bos()->textRect);
        Assert.Equal(9, bos()->shadowRect.x);
        // With a count of 2, bpa returns true on two calls and false on the third, and frames is
        // left at 0.
        Assert.True(bpa(bos()));
        Assert.True(bpa(bos()));
        Assert.False(bpa(bos()));
        Assert.Equal(0, bos()->frames);
    }

    /// <summary>A 16 KB mapper-0 image: LDX #0; loop: INX; JMP loop. Reset at $8000.</summary>
    static string TinyRom()
    {
        // A 16-byte header plus one 16 KB bank. The program starts at offset 16, the first byte of
        // the bank.
        byte[] rom = new byte[16 + 16384];
        new byte[] { 0x4E, 0x45, 0x53, 0x1A, 1 }.CopyTo(rom, 0);
        new byte[] { 0xA2, 0x00, 0xE8, 0x4C, 0x02, 0x80 }.CopyTo(rom, 16);
        // Offset 16 + 0x3FFA is the last six bytes of the bank. The failed-load test later reads
        // the fourth of them, 0x80, back from 0xFFFD.
        new byte[] { 0x02, 0x80, 0x00, 0x80, 0x02, 0x80 }.CopyTo(rom, 16 + 0x3FFA);
        // Each call overwrites the same temp file, so every test that loads it gets identical
        // contents.
        string path = Path.Combine(Path.GetTempPath(), "front.nes");
        File.WriteAllBytes(path, rom);
        return path;
    }

    [Fact]
    public void PauseStopsFramesAndDimsThePicture()
    {
        byte r, g, b;
        GameScreen();
        Assert.True(OpenRom(TinyRom()));
        // While paused, RunFrame leaves cycleCount unchanged and gameTexture is modulated to (32,
        // 32, 128). The second PauseCommand resumes, so cycles advance and red goes back to 255.
        PauseCommand();
        int cycles = cycleCount;
        RunFrame();
        Assert.Equal(cycles, cycleCount);
        SDL_GetTextureColorMod(gameTexture, &r, &g, &b);
        Assert.Equal((32, 32, 128), (r, g, b));
        PauseCommand();
        RunFrame();
        Assert.NotEqual(cycles, cycleCount);
        SDL_GetTextureColorMod(gameTexture, &r, &g, &b);
        Assert.Equal(255, r);
    }

    [Fact]
    public void ResetRunsFromTheResetVector()
    {
        GameScreen();
        Assert.True(OpenRom(TinyRom()));
        // One frame of the INX loop moves the program counter off 0x8000. Equality after
        // ResetCommand therefore shows that the reset vector was reloaded.
        EmulateFrame();
        Assert.NotEqual(0x8000, programCounter);
        ResetCommand();
        Assert.Equal(0x8000, programCounter);
    }

    [Fact]
    public void FailedLoadShowsTheErrorAndKeepsTheOldRom()
    {
        string bad = Path.Combine(Path.GetTempPath(), "front-bad.nes");
        File.WriteAllText(bad, "not a ROM");
        GameScreen();
        Assert.True(OpenRom(TinyRom()));
        // Kept so the test can check that the failed load left the earlier mapper in place.
        Mapper* old = loadedMapper;
        Assert.False(OpenRom(bad));
        Assert.True(romLoadFailed);
        Assert.False(IsRomLoaded());
        Assert.True(bos()->frames > 0);
        Assert.True(old == loadedMapper);
        // 0x80 is the byte TinyRom wrote at offset 0x3FFD, so the bus still reads the old image
        // even though IsRomLoaded reports false.
        Assert.Equal(0x80, BusRead(0xFFFD));
    }

    [Fact]
    public void FolderIsCreatedWhenMissing()
    {
        // A fresh GUID-named folder means no saves directory exists before EnsureFolder runs.
        string old = Directory.GetCurrentDirectory(), dir = Path.Combine(Path.GetTempPath(), "front" + Guid.NewGuid());
        IntPtr name = Marshal.StringToHGlobalAnsi("/saves");
        std.cz path;
        Directory.CreateDirectory(dir);
        Directory.SetCurrentDirectory(dir);
        try
        {
            InitStringWithAllocator((std.ey*)&path, null);
            // With path starting empty, "/saves" is created under the current directory, as the
            // assertion checks.
            EnsureFolder(&path, (sbyte*)name);
            Assert.True(Directory.Exists(Path.Combine(dir, "saves")));
            apk(&path);
        }
        finally
        {
            // Restored before the delete so the temp folder is no longer the working directory
            // when it is removed, and later tests see the old directory.
            Directory.SetCurrentDirectory(old);
            Directory.Delete(dir, true);
            Marshal.FreeHGlobal(name);
        }
    }
}
