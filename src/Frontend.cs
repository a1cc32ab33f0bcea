using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Conntendo;

namespace Conntendo
{
    /// <summary>The menu window.</summary>
    public class ConnForm : Form { }

    /// <summary>A child window SDL draws into: WinForms paints nothing over it.</summary>
    public class ConnView : Control
    {
        public ConnView() { SetStyle(ControlStyles.Opaque | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true); }
    }
}

/// <summary>
/// The start, the menu window, the game screen and the on-screen messages.
/// </summary>
unsafe partial class Module1
{
    internal static bool showFps, acw, romLoadFailed, romLoaded, rewindPaused, quitRequested, userPaused, bAllowNonIntegerScaling, bEnableFiltering;
    internal static volatile bool runEmulator;
    internal static int emulatorFrameCount;
    internal static SDL_Texture* filteredTexture, gameTexture, nametableTexture, patterntableTexture;


    /// <summary>The game screen [0], the nametable viewer [1] and the pattern-table viewer [2] (CreateViewerTexture's window types).</summary>
    internal static ConnScreen*[] screens = new ConnScreen*[3];
    static mm* menuForm = (mm*)calloc(1, (uint)sizeof(mm));
    static mi* toolBar = (mi*)calloc(1, (uint)sizeof(mi));
    static mj* toolBarContainer = (mj*)calloc(1, (uint)sizeof(mj));
    static DispMessage* bottomMessage = (DispMessage*)calloc(1, (uint)sizeof(DispMessage));
    static DispMessage* topMessage = (DispMessage*)calloc(1, (uint)sizeof(DispMessage));
    static IntPtr messageFont;
    /// <summary>The 2x smoothed frame for filteredTexture; all zero (black) until the first filtered frame.</summary>
    internal static uint[] filteredPixels = new uint[512 * 480];
    static float fpsTime;
    static int fpsFrames;

    [STAThread]
    internal static void Main()
    {
        std.cz folder;
        SDL_Init(SDL_INIT_VIDEO | SDL_INIT_AUDIO | SDL_INIT_JOYSTICK);
        InitStringWithAllocator((std.ey*)&folder, null);
        EnsureFolder(&folder, CString("/saves"));
        apk(&folder);

        ConnForm form = new ConnForm { Text = "NES", KeyPreview = true };
        ToolStripContainer container = new ToolStripContainer { Dock = DockStyle.Fill };
        ToolStrip strip = new ToolStrip();
        ConnView view = new ConnView();
        buv(bux(menuForm), form);
        buh(buj(toolBarContainer), container);
        buc(bue(toolBar), strip);
        ToolStripMenuItem pause = new ToolStripMenuItem("Pause", null, (s, e) => PauseCommand());
        ToolStripMenuItem nes = new ToolStripMenuItem("NES", null,
            new ToolStripMenuItem("Reset", null, (s, e) => ResetCommand()), pause, new ToolStripMenuItem("Exit", null, (s, e) => RequestQuit()));
        nes.DropDownOpening += (s, e) => pause.Checked = IsUserPaused();
        strip.Items.AddRange(new ToolStripItem[] {
            new ToolStripMenuItem("OPEN", null, (s, e) => OpenCommand()),
            nes,
            new ToolStripMenuItem("OPTIONS", null,
                new ToolStripMenuItem("Nametable viewer", null, (s, e) => ToggleViewer((ToolStripMenuItem)s, 1)),
                new ToolStripMenuItem("Pattern-table viewer", null, (s, e) => ToggleViewer((ToolStripMenuItem)s, 2)),
                new ToolStripMenuItem("Screen filter", null, (s, e) => ((ToolStripMenuItem)s).Checked = ToggleFiltering()),
                new ToolStripMenuItem("Allow non-integer scaling", null, (s, e) => { ((ToolStripMenuItem)s).Checked = ToggleNonIntegerScaling(); AdjustGameWindow(); }),
                new ToolStripMenuItem("Display FPS", null, (s, e) => ((ToolStripMenuItem)s).Checked = ToggleFps())),
            new ToolStripMenuItem("INPUT", null, (s, e) => ShowInputWindow()),
            new ToolStripMenuItem("SAVE", null, (s, e) => SaveStateCommand()),
            new ToolStripMenuItem("LOAD", null, (s, e) => LoadStateCommand()),
        });
        container.TopToolStripPanel.Controls.Add(strip);
        container.ContentPanel.BackColor = Color.Black;
        container.ContentPanel.Controls.Add(view);
        form.Controls.Add(container);
        form.ClientSize = new Size(512, 480 + strip.Height);
        form.FormClosing += menu_ClosedClick;
        form.Resize += menu_Resized;
        form.KeyDown += (s, e) => KeyChanged(e.KeyCode, true);
        form.KeyUp += (s, e) => KeyChanged(e.KeyCode, false);
        view.PreviewKeyDown += (s, e) => e.IsInputKey = true;
        view.MouseDown += (s, e) => FocusGameScreen();
        form.Show();
        view.Focus();

        screens[0] = NewScreen(view, "NES");
        AdjustGameWindow();
        bot(screens[0]->renderer);
        RunEmulator();
    }

    /// <summary>A C string for the calls that take sbyte* (Marshal.FreeHGlobal frees it).</summary>
    static sbyte* CString(string text) => (sbyte*)Marshal.StringToHGlobalAnsi(text);

    /// <summary>An SDL window on the control's own window, its renderer (accelerated, else any) and its name.</summary>
    internal static ConnScreen* NewScreen(Control view, string name)
    {
        ConnScreen* screen = (ConnScreen*)calloc(1, (uint)sizeof(ConnScreen));
        screen->window = SDL_CreateWindowFrom(view.Handle);
        screen->renderer = SDL_CreateRenderer(screen->window, -1, SDL_RENDERER_ACCELERATED);
        if (screen->renderer == null)
            screen->renderer = SDL_CreateRenderer(screen->window, -1, 0);
        sbyte* text = CString(name);
        InitStringWithAllocator((std.ey*)&screen->name, null);
        bcy(&screen->name, text);
        Marshal.FreeHGlobal((IntPtr)text);
        return screen;
    }

    /// <summary>
    /// The largest whole scale of 256x240 that fits the size (at least 1), or any scale keeping the
    /// aspect when IsNonIntegerScalingAllowed().
    /// </summary>
    internal static double GameScale(int width, int height)
    {
        double scale = Math.Min(width / 256.0, height / 240.0);
        return IsNonIntegerScalingAllowed() ? scale : Math.Max(1, Math.Floor(scale));
    }

    /// <summary>Centres the game screen below the toolbar at GameScale of the space there.</summary>
    internal static void AdjustGameWindow()
    {
        ToolStripContentPanel panel = bug(toolBarContainer).ContentPanel;
        double scale = GameScale(panel.ClientSize.Width, panel.ClientSize.Height);
        int w = (int)(256 * scale), h = (int)(240 * scale);
        panel.Controls[0].SetBounds((panel.ClientSize.Width - w) / 2, (panel.ClientSize.Height - h) / 2, w, h);
        SDL_SetWindowSize(screens[0]->window, w, h);
    }

    internal static void CloseEmulator()
    {
        for (int i = 0; i < 3; i++)
            if (screens[i] != null)
                btl(screens[i]);
        SDL_Quit();
        Environment.Exit(0);
    }

    /// <summary>Runs one pass of the loop per 1/60 s until IsQuitRequested(); SDL's quit event (SIGTERM, SIGINT) sets it.</summary>
    internal static void RunEmulatorSingleThread()
    {
        byte* ev = stackalloc byte[64];
        double nextFrame = SDL_GetTicks();
        while (!IsQuitRequested())
        {
            while (SDL_PollEvent(ev) != 0)
                if (*(uint*)ev == 0x100)
                    RequestQuit();
            RunFrame();
            Application.DoEvents();
            nextFrame += 1000.0 / 60;
            int wait = (int)(nextFrame - SDL_GetTicks());
            if (wait > 0)
                SDL_Delay((uint)wait);
            else
                nextFrame = SDL_GetTicks();
        }
        CloseEmulator();
    }

    /// <summary>One pass: input, a frame of the NES unless no ROM or paused, then the screens drawn.</summary>
    internal static void RunFrame()
    {
        InputFrame();
        if (IsRomLoaded() && !IsPaused())
            EmulateFrame();
        FrameDone();
        for (int i = 0; i < 3; i++)
            if (screens[i] != null)
                SDL_RenderClear(screens[i]->renderer);
        DrawTextures(screens[0]->renderer, ViewerRenderer(1), ViewerRenderer(2));
        if (showFps)
            UpdateFps();
        bpa(bos());
        bpa(blf());
        for (int i = 0; i < 3; i++)
            if (screens[i] != null)
                SDL_RenderPresent(screens[i]->renderer);
    }

    static SDL_Renderer* ViewerRenderer(int windowType) => screens[windowType] != null ? screens[windowType]->renderer : null;

    /// <summary>TTF_Init and the messages' font.</summary>
    internal static void bov()
    {
        TTF_Init();
        messageFont = TTF_OpenFont("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", 32);
    }

    /// <summary>
    /// Messages are placed in game pixels: the renderer draws a 256x240 picture scaled to its window.
    /// The game textures start black.
    /// </summary>
    internal static void bou(SDL_Renderer* renderer)
    {
        SDL_RenderSetLogicalSize(renderer, 256, 240);
        fixed (uint* black = filteredPixels)
        {
            SDL_UpdateTexture(gameTexture, null, black, 1024);
            SDL_UpdateTexture(filteredTexture, null, black, 2048);
        }
    }

    internal static void bpb()
    {
        bkn(bos());
        bkn(blf());
    }

    /// <summary>The counterpart of blq: sets acw.</summary>
    internal static void blv() => acw = true;

    internal static DispMessage* blf() => topMessage;

    internal static DispMessage* bos() => bottomMessage;

    /// <summary>A finished 256x240 frame (ARGB) from the PPU, for the game screen.</summary>
    internal static void PresentFrame(uint* pixels)
    {
        SDL_UpdateTexture(gameTexture, null, pixels, 1024);
        if (!bEnableFiltering)
            return;
        fixed (uint* smooth = filteredPixels)
        {
            for (int y = 0; y < 240; y++)
                for (int x = 0; x < 256; x++)
                {
                    uint* p = pixels + y * 256 + x;
                    int right = x < 255 ? 1 : 0, down = y < 239 ? 256 : 0;
                    uint* o = smooth + y * 1024 + x * 2;
                    o[0] = p[0];
                    o[1] = Mean(p[0], p[right]);
                    o[512] = Mean(p[0], p[down]);
                    o[513] = Mean(o[1], Mean(p[down], p[down + right]));
                }
            SDL_UpdateTexture(filteredTexture, null, smooth, 2048);
        }
    }

    /// <summary>The mean of two ARGB pixels, channel by channel.</summary>
    static uint Mean(uint a, uint b) => (a & b) + (((a ^ b) & 0xFEFEFEFE) >> 1);

    /// <summary>
    /// Sets a message's text and shows it for a count of frames: white text over a black shadow one
    /// game pixel down and right, at (x, y) and size game pixels high.
    /// </summary>
    internal static void ShowMessage(DispMessage* message, string text, int frames)
    {
        int n = Math.Min(text.Length, 63), w, h;
        for (int i = 0; i < n; i++)
            message->chars[i] = (sbyte)text[i];
        message->chars[n] = 0;
        SDL_DestroyTexture(message->text);
        SDL_DestroyTexture(message->shadow);
        message->text = TextTexture(message, 0xFFFFFFFF);
        message->shadow = TextTexture(message, 0xFF000000);
        SDL_QueryTexture(message->text, null, null, &w, &h);
        message->textRect = new SDL_Rect { x = message->x, y = message->y, w = w * message->size / h, h = message->size };
        message->shadowRect = message->textRect;
        message->shadowRect.x++;
        message->shadowRect.y++;
        message->frames = frames;
    }

    static SDL_Texture* TextTexture(DispMessage* message, uint color)
    {
        SDL_Surface* surface = TTF_RenderText_Blended(messageFont, message->chars, color);
        SDL_Texture* texture = SDL_CreateTextureFromSurface(message->renderer, surface);
        SDL_FreeSurface(surface);
        return texture;
    }

    /// <summary>The frames per second of the loop, shown in the top message about once a second.</summary>
    static void UpdateFps()
    {
        float now = blu();
        if (now - fpsTime < 1)
            return;
        ShowMessage(blf(), string.Format("{0:0} FPS", (FrameIntervals(1) - fpsFrames) / (now - fpsTime)), 120);
        fpsTime = now;
        fpsFrames = FrameIntervals(1);
    }

    internal static bool ToggleFps()
    {
        fpsTime = blu();
        fpsFrames = FrameIntervals(1);
        if (!ToggleShowFps())
            blf()->frames = 0;
        return showFps;
    }

    /// <summary>The keys reach the menu window while its game screen has the focus.</summary>
    static void FocusGameScreen() => bug(toolBarContainer).ContentPanel.Controls[0].Focus();

    static void OpenCommand()
    {
        using (OpenFileDialog dialog = new OpenFileDialog { Filter = "NES ROMs|*.nes|All files|*.*" })
            if (dialog.ShowDialog() == DialogResult.OK)
                OpenRom(dialog.FileName);
        FocusGameScreen();
    }

    /// <summary>LoadRomAndPowerOn; on failure the error is shown and the emulator stays as LoadRomAndPowerOn left it.</summary>
    internal static bool OpenRom(string path)
    {
        sbyte* romPath = CString(path);
        bool loaded = LoadRomAndPowerOn(romPath);
        Marshal.FreeHGlobal((IntPtr)romPath);
        if (!loaded)
            ShowMessage(bos(), "Could not load " + Path.GetFileName(path), 180);
        return loaded;
    }

    internal static void ResetCommand()
    {
        ResetSystem();
        ShowMessage(bos(), "RESET", 120);
    }

    internal static void PauseCommand()
    {
        userPaused = !userPaused;
        if (userPaused)
            ShowMessage(bos(), "PAUSED", 120);
    }

    /// <summary>
    /// Opens the viewer of CreateViewerTexture's windowType in its own window, or closes it; closing
    /// the window drops its texture (so the PPU stops filling it) and its ConnScreen.
    /// </summary>
    static void ToggleViewer(ToolStripMenuItem item, int windowType)
    {
        if (item.Tag != null)
        {
            ((Form)item.Tag).Close();
            return;
        }
        Form form = new Form { Text = item.Text, StartPosition = FormStartPosition.Manual, Location = new Point(but(menuForm).Right + 8, windowType == 1 ? 0 : 490),
            ClientSize = windowType == 1 ? new Size(512, 480) : new Size(256, 256) };
        ConnView view = new ConnView { Dock = DockStyle.Fill };
        form.Controls.Add(view);
        form.Show();
        screens[windowType] = NewScreen(view, item.Text);
        CreateViewerTexture(screens[windowType]->renderer, windowType);
        view.Resize += (s, e) => SDL_SetWindowSize(screens[windowType]->window, view.Width, view.Height);
        form.FormClosing += (s, e) =>
        {
            if (windowType == 1)
            {
                SDL_DestroyTexture(nametableTexture);
                nametableTexture = null;
            }
            else
            {
                SDL_DestroyTexture(patterntableTexture);
                patterntableTexture = null;
            }
            btl(screens[windowType]);
            bto(screens[windowType]);
            screens[windowType] = null;
            item.Tag = null;
            item.Checked = false;
        };
        item.Tag = form;
        item.Checked = true;
        FocusGameScreen();
    }
}
