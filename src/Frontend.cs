using System;
using System.Windows.Forms;

namespace Conntendo
{
    /// <summary>The menu window.</summary>
    public class ConnForm : Form { }
}

/// <summary>
/// The start, the menu window, the game screen and the on-screen messages.
/// </summary>
unsafe partial class Module1
{
    internal static bool acm, acw, afz, agd, age, agi, agj, bAllowNonIntegerScaling, bEnableFiltering;
    internal static volatile bool runEmulator;
    internal static int emulatorFrameCount;
    internal static SDL_Texture* filteredTexture, gameTexture, nametableTexture, patterntableTexture;

    [STAThread]
    internal static void Main() => throw new NotImplementedException();
    internal static void AdjustGameWindow() => throw new NotImplementedException();
    internal static void CloseEmulator() => throw new NotImplementedException();
    internal static void RunEmulatorSingleThread() => throw new NotImplementedException();
    internal static void bov() => throw new NotImplementedException();
    internal static void bou(SDL_Renderer* renderer) => throw new NotImplementedException();
    internal static void bpb() => throw new NotImplementedException();
    internal static void blv() => throw new NotImplementedException();
    internal static DispMessage* blf() => throw new NotImplementedException();
    internal static DispMessage* bos() => throw new NotImplementedException();
    /// <summary>A finished 256x240 frame (ARGB) from the PPU, for the game screen.</summary>
    internal static void PresentFrame(uint* pixels)
    {
        if (gameTexture != null) SDL_UpdateTexture(gameTexture, null, pixels, 1024);
    }
    /// <summary>Sets a message's text and shows it for a count of frames.</summary>
    internal static void ShowMessage(DispMessage* message, string text, int frames) => throw new NotImplementedException();
}
