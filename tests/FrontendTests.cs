using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Conntendo;
using Xunit;
using static Module1;

public unsafe class FrontendTests
{
    [DllImport("libSDL2-2.0.so.0")] static extern int SDL_GetTextureColorMod(SDL_Texture* texture, byte* r, byte* g, byte* b);

    static SDL_Renderer* renderer;

    /// <summary>The game screen as Main makes it (a ConnView's ConnScreen), set up as bot does.</summary>
    static SDL_Renderer* GameScreen()
    {
        if (renderer == null)
        {
            SDL_Init(SDL_INIT_VIDEO);
            Form form = new Form();
            ConnView view = new ConnView();
            form.Controls.Add(view);
            form.Show();
            renderer = NewScreen(view, "game")->renderer;
            bov();
            bpz(renderer);
            bou(renderer);
            bpb();
            bos()->renderer = renderer;
            ble(renderer);
        }
        return renderer;
    }

    [Fact]
    public void ScaleIsWholeUntilNonIntegerScalingIsAllowed()
    {
        bAllowNonIntegerScaling = false;
        Assert.Equal(2.0, GameScale(640, 600));
        Assert.Equal(1.0, GameScale(200, 100));
        Assert.True(bqc());
        Assert.Equal(2.5, GameScale(640, 600));
        Assert.Equal(2.5, GameScale(700, 600));
        Assert.False(bqc());
        Assert.Equal(2.0, GameScale(640, 600));
    }

    [Fact]
    public void FilterBuildsTheSmoothedDoubleFrameOnlyWhileOn()
    {
        uint[] frame = new uint[256 * 240];
        frame[0] = 0xFFFFFFFF;
        Array.Clear(filteredPixels, 0, filteredPixels.Length);
        bEnableFiltering = false;
        fixed (uint* pixels = frame)
        {
            PresentFrame(pixels);
            Assert.Equal(0u, filteredPixels[0]);
            Assert.True(bpp());
            PresentFrame(pixels);
        }
        Assert.False(bpp());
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
        ShowMessage(bos(), "RESET", 2);
        Assert.Equal(new SDL_Rect { x = 8, y = 216, w = bos()->textRect.w, h = 16 }, bos()->textRect);
        Assert.Equal(9, bos()->shadowRect.x);
        Assert.True(bpa(bos()));
        Assert.True(bpa(bos()));
        Assert.False(bpa(bos()));
        Assert.Equal(0, bos()->frames);
    }

    [Fact]
    public void PauseStopsFramesAndDimsThePicture()
    {
        byte r, g, b;
        SDL_Renderer* game = GameScreen();
        agj = age = false;
        PauseCommand();
        Assert.True(bpk());
        bqi(game, null, null);
        SDL_GetTextureColorMod(gameTexture, &r, &g, &b);
        Assert.Equal((32, 32, 128), (r, g, b));
        PauseCommand();
        Assert.False(bpk());
        bqi(game, null, null);
        SDL_GetTextureColorMod(gameTexture, &r, &g, &b);
        Assert.Equal(255, r);
    }

    [Fact]
    public void FolderIsCreatedWhenMissingAndKeptWhenThere()
    {
        string old = Directory.GetCurrentDirectory(), dir = Path.Combine(Path.GetTempPath(), "front" + Guid.NewGuid());
        IntPtr name = Marshal.StringToHGlobalAnsi("/saves");
        std.cz path;
        Directory.CreateDirectory(dir);
        Directory.SetCurrentDirectory(dir);
        try
        {
            InitStringWithAllocator((std.ey*)&path, null);
            bqn(&path, (sbyte*)name);
            File.WriteAllText(Path.Combine(dir, "saves", "kept"), "x");
            bqn(&path, (sbyte*)name);
            Assert.True(File.Exists(Path.Combine(dir, "saves", "kept")));
            apk(&path);
        }
        finally
        {
            Directory.SetCurrentDirectory(old);
            Directory.Delete(dir, true);
            Marshal.FreeHGlobal(name);
        }
    }
}
