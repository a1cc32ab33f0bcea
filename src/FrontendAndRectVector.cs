/*
 * Drives emulator frames and their display: RunNESThread runs EmulateFrame when a ROM is loaded
 * and nothing is paused, and FrameDone counts each pass and feeds rewind. DrawTextures then copies
 * the game, nametable and patterntable textures to their renderers. Input setup works on an
 * InputConfig laid out as four ten-int arrays at byte offsets 0, 40, 80 and 120, holding input
 * codes, bind types, axis directions and device indices; bqv clears it, bqw, bqx and bqy fill it,
 * and bra, brb and brc search it. Paired GCHandle helpers keep WinForms objects reachable from
 * unmanaged structs through a 32-bit slot. The remaining routines run a growable array of 16-byte
 * SDL_Rect elements held as three pointers: first, last and end of capacity.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security;
using System.Windows.Forms;
using Conntendo;

using static Module1;

unsafe partial class Module1
{

/// <summary>
/// True when either userPaused or rewindPaused is set.
/// </summary>
[return: MarshalAs(UnmanagedType.U1)]
internal static bool IsPaused() {
    
    bool result = false;
    if(userPaused || rewindPaused)
        result = true;
    
    return result;
    
}

[return: MarshalAs(UnmanagedType.U1)]
internal static bool IsUserPaused() {
    
    return userPaused;
    
}

/// <summary>
/// On a failed load, romLoadFailed is set and SetRomLoaded(false) is called. On success, PowerOn
/// runs instead.
/// </summary>
[return: MarshalAs(UnmanagedType.U1)]
internal static bool LoadRomAndPowerOn(sbyte* romPath) {
    
    bool loaded;
    
    loaded = LoadRom(romPath);
    if(loaded != false)
        PowerOn();
    else {
        
        romLoadFailed = true;
        SetRomLoaded(false);
        
    }
    
    return loaded;
    
}

[return: MarshalAs(UnmanagedType.U1)]
internal static bool ToggleFiltering() {
    
    // Flips bEnableFiltering and returns the new value; DrawTextures reads it to choose between
    // the 512x480 filtered texture and the 256x240 game texture.
    bool enabled = false;
    if(!bEnableFiltering)
        enabled = true;
    bEnableFiltering = enabled;
    
    return (bool)bEnableFiltering;
    
}

internal static int FrameIntervals(int slice) {
    
    int result;
    
    // Integer division truncates: with 125 frames counted and slice 60 the result is 2; a slice of
    // 0 throws DivideByZeroException.
    result = emulatorFrameCount / slice;
    
    return result;
    
}

internal static void CountFrame() {
    
    emulatorFrameCount++;
    
    return;
    
}

/// <summary>
/// The reset steps run in this order, and ResetRewind clears the rewind state last.
/// </summary>
internal static void ResetSystem() {
    
    CpuReset();
    PpuReset();
    ApuReset();
    
    ResetRewind();
    
    return;
    
}

internal static void FrameDone() {
    
    // The counter advances even with no ROM loaded, since RunNESThread calls FrameDone on every
    // pass; rewind capture is only updated for a loaded ROM.
    CountFrame();
    
    if(IsRomLoaded()) {
        
        UpdateRewind();
        
    }
    
    return;
    
}

internal static void ResetRewind() {
    
    // Clears both rewind flags, lifts the rewind pause through SetRewindPause and empties the
    // stored history by zeroing the current frame and the valid count.
    bReachedEndOfRewind = false;
    bCurrentlyRewinding = false;
    SetRewindPause(false);
    currentRewindFrame = 0;
    validRewindFrameCount = 0;
    
    return;
    
}

internal static void CreateGameTextures(SDL_Renderer *renderer) {
    
    // The filtered texture is twice the game texture in each dimension, 512x480 against 256x240,
    // and both use the same format and access arguments as the viewer textures.
    filteredTexture = SDL_CreateTexture(renderer, 372645892, 1, 512, 480);
    gameTexture = SDL_CreateTexture(renderer, 372645892, 1, 256, 240);
    
    return;
    
}

internal static void CreateViewerTexture(SDL_Renderer *renderer, int windowType) {
    
    // Type 1 creates the nametable texture and type 2 the patterntable texture; any other value
    // creates nothing.
    switch(windowType) {
        
        case 1:
        
            nametableTexture = SDL_CreateTexture(renderer, 372645892, 1, 512, 480);
            
            break;
        
        case 2:
        
            patterntableTexture = SDL_CreateTexture(renderer, 372645892, 1, 256, 256);
        
            break;
        
        default:
            break;
        
    }
    
    return;
    
}

[return: MarshalAs(UnmanagedType.U1)]
internal static bool ToggleNonIntegerScaling() {
    
    // Works like ToggleFiltering: flips the flag and returns its new state.
    bool allowed = false;
    if(!bAllowNonIntegerScaling)
        allowed = true;
    bAllowNonIntegerScaling = allowed;
    
    return (bool)bAllowNonIntegerScaling;
    
}

[return: MarshalAs(UnmanagedType.U1)]
internal static bool IsNonIntegerScalingAllowed() {
    
    return (bool)bAllowNonIntegerScaling;
    
}

internal static void UpdateViewerTexture(uint *pixels, [MarshalAs(UnmanagedType.U1)] bool isNametable) {
    
    // The pitch is bytes per row at four bytes per uint pixel: 512 * 4 = 2048 for the nametable
    // texture and 256 * 4 = 1024 for the patterntable texture, so pixels must hold a full
    // row-major image of that width.
    if(isNametable != false)
        SDL_UpdateTexture(nametableTexture, null, pixels, 2048);
    else
        SDL_UpdateTexture(patterntableTexture, null, pixels, 1024);
    
    return;
    
}

/// <summary>
/// Tints the game texture before copying it. IsUserPaused() dims it to 32,32,128, which darkens
/// the image and tilts it toward blue; otherwise it is left near full brightness.
/// </summary>
internal static void DrawTextures(SDL_Renderer *renderer, SDL_Renderer *ntRenderer, SDL_Renderer *ptRenderer) {
    
    SDL_Texture *texture;
    int texDim;
    
    texture = bEnableFiltering ? filteredTexture : gameTexture;
    texDim = 255;
    if(IsUserPaused())
        texDim = 32;
    // Blue is 4 * texDim cast to byte: 4 * 32 = 128 when paused, while 4 * 255 = 1020 keeps only
    // its low byte, 252.
    SDL_SetTextureColorMod(texture, (byte)texDim, (byte)texDim, (byte)(4 * texDim));
    // With null rectangles each copy stretches the whole texture over the whole target of that
    // renderer.
    SDL_RenderCopy(renderer, texture, null, null);
    SDL_RenderCopy(ntRenderer, nametableTexture, null, null);
    SDL_RenderCopy(ptRenderer, patterntableTexture, null, null);
    
    return;
    
}

internal static double bqj(int _Left, int _Right) {
    
    double result;
    
    // Both ints are widened to double and passed to fmax, so the larger comes back as a double;
    // (3, 7) gives 7.0.
    result = fmax((double)_Left, (double)_Right);
    
    return result;
    
}

internal static int CreateDirectory(sbyte *lpPathName, _SECURITY_ATTRIBUTES *lpSecurityAttributes) {
    
    int result;
    
    // Returns CreateDirectoryA's result unchanged; EnsureFolder does not check it.
    result = CreateDirectoryA(lpPathName, lpSecurityAttributes);
    
    return result;
    
}

internal static void BuildFolderPath(std.cz *theFolderPath, sbyte *folderName) {
  
    sbyte ch;
    sbyte *buffer;
    sbyte *dest;
    sbyte *src;
    
    // Fills a 256-byte buffer with the working directory, then copies folderName byte by byte over
    // its terminating zero, terminator included. No separator is added, so folderName must start
    // with one: working directory C:\emu and folderName \saves give C:\emu\saves.
    buffer = (sbyte*)malloc(256);
    _getcwd(buffer, 256);
    src = folderName;
    dest = buffer;
    while(*dest != 0)
        ++dest;
    while(true)
    {
        ch = *src;
        *dest = ch;
        if(ch == 0)
            break;
        ++dest;
        ++src;
    }
    bff(theFolderPath, buffer);
    free(buffer);
    
}

internal static void EnsureFolder(std.cz *theFolderPath, sbyte *folderName) {
    
    uint attributes;
    
    BuildFolderPath(theFolderPath, folderName);
    // GetFileAttributesA returns all bits set when the path cannot be queried; only then is the
    // directory created, so an existing entry of that name is left alone.
    attributes = GetFileAttributesA(blz(theFolderPath));
    if(attributes == uint.MaxValue)
        CreateDirectory(blz(theFolderPath), null);
    
    return;

}

internal static std.cz *bff(std.cz *e, sbyte *_Ptr) {

    return bcy(e, _Ptr);

}

/// <summary>
/// Zeroes the ints at byte offsets 0, 4 and 8 and returns the same pointer so the call can be
/// chained.
/// </summary>
internal static Joypad.AssignInput *bqu(Joypad.AssignInput *e) {
    
    *(int*)e = 0;
    *(int*)((byte*)e + 4) = 0;
    *(int*)((byte*)e + 8) = 0;
    return e;
    
}

internal static void bqv(Joypad.InputConfig *e) {
    
    // Device index at offset 120 becomes -1, which no non-negative index given to bra, brb or brc
    // matches; direction at 80 and bind type at 40 become 0. The input codes at offset 0 are not
    // touched.
    for(int i = 0; i < 10; i++)
    {
        *(int*)((byte*)e + 120 + i * 4) = -1;
        *(int*)((byte*)e + 80 + i * 4) = 0;
        *(int*)((byte*)e + 40 + i * 4) = 0;
    }
    
    return;
    
}

/// <summary>
/// Writes only the ten input codes at offset 0, so bind types, directions and device indices set by
/// an earlier bqv stay as they were.
/// </summary>
internal static void bqw(Joypad.InputConfig *e) {
    
    *(int*)((byte*)e + 4 * 0) = (int)SDL_Scancode.SDL_SCANCODE_Z;
    *(int*)((byte*)e + 4 * 1) = (int)SDL_Scancode.SDL_SCANCODE_X;
    *(int*)((byte*)e + 4 * 2) = (int)SDL_Scancode.SDL_SCANCODE_A;
    *(int*)((byte*)e + 4 * 3) = (int)SDL_Scancode.SDL_SCANCODE_S;
    *(int*)((byte*)e + 4 * 4) = (int)SDL_Scancode.SDL_SCANCODE_UP;
    *(int*)((byte*)e + 4 * 5) = (int)SDL_Scancode.SDL_SCANCODE_DOWN;
    *(int*)((byte*)e + 4 * 6) = (int)SDL_Scancode.SDL_SCANCODE_LEFT;
    *(int*)((byte*)e + 4 * 7) = (int)SDL_Scancode.SDL_SCANCODE_RIGHT;
    *(int*)((byte*)e + 4 * 8) = (int)SDL_Scancode.SDL_SCANCODE_PAGEDOWN;
    *(int*)((byte*)e + 4 * 9) = (int)SDL_Scancode.SDL_SCANCODE_END;
    
    return;

}

/// <summary>
/// Same slot layout as bqw with keypad scancodes, so slot i stands for the same input in both sets.
/// </summary>
internal static void bqx(Joypad.InputConfig *e) {
    
    *(int*)((byte*)e + 4 * 0) = (int)SDL_Scancode.SDL_SCANCODE_KP_4;
    *(int*)((byte*)e + 4 * 1) = (int)SDL_Scancode.SDL_SCANCODE_KP_6;
    *(int*)((byte*)e + 4 * 2) = (int)SDL_Scancode.SDL_SCANCODE_KP_0;
    *(int*)((byte*)e + 4 * 3) = (int)SDL_Scancode.SDL_SCANCODE_KP_ENTER;
    *(int*)((byte*)e + 4 * 4) = (int)SDL_Scancode.SDL_SCANCODE_KP_5;
    *(int*)((byte*)e + 4 * 5) = (int)SDL_Scancode.SDL_SCANCODE_KP_2;
    *(int*)((byte*)e + 4 * 6) = (int)SDL_Scancode.SDL_SCANCODE_KP_1;
    *(int*)((byte*)e + 4 * 7) = (int)SDL_Scancode.SDL_SCANCODE_KP_3;
    *(int*)((byte*)e + 4 * 8) = (int)SDL_Scancode.SDL_SCANCODE_KP_MULTIPLY;
    *(int*)((byte*)e + 4 * 9) = (int)SDL_Scancode.SDL_SCANCODE_KP_DIVIDE;
    
    return;

}

/// <summary>
/// Slots 4 and 5 share code 1 and slots 6 and 7 share code 0; they are told apart only by the
/// directions -1 and 1 written at offset 80. Directions for slots 0-3 and 8-9 are not written here.
/// </summary>
internal static void bqy(Joypad.InputConfig *e) {
    
    *(int*)((byte*)e + 4 * 0) = 0;
    *(int*)((byte*)e + 4 * 1) = 1;
    *(int*)((byte*)e + 4 * 2) = 6;
    *(int*)((byte*)e + 4 * 3) = 7;
    *(int*)((byte*)e + 4 * 4) = 1;
    *(int*)((byte*)e + 4 * 5) = 1;
    *(int*)((byte*)e + 4 * 6) = 0;
    *(int*)((byte*)e + 4 * 7) = 0;
    *(int*)((byte*)e + 4 * 8) = 5;
    *(int*)((byte*)e + 4 * 9) = 9;
    
    // Convert.ToInt32 yields the enum's underlying value; i > 3 && i < 8 selects exactly slots 4
    // to 7 as axis binds, the other six as button binds.
    for(int i = 0; i < 10; i++)
        *(int*)((byte*)e + 40 + i * 4) = Convert.ToInt32((i > 3 && i < 8) ? SDL_GameControllerBindType.SDL_CONTROLLER_BINDTYPE_AXIS : SDL_GameControllerBindType.SDL_CONTROLLER_BINDTYPE_BUTTON);
    
    *(int*)((byte*)e + 80 + 4 * 4) = -1;
    *(int*)((byte*)e + 80 + 4 * 5) = 1;
    *(int*)((byte*)e + 80 + 4 * 6) = -1;
    *(int*)((byte*)e + 80 + 4 * 7) = 1;
    
    return;

}

[return: MarshalAs(UnmanagedType.U1)]
internal static bool bra(Joypad.InputConfig *e, int index) {
    
    int i = 0;

    // Returns on the first slot whose device index at offset 120 equals index; after bqv every
    // slot holds -1, so any index of 0 or more gives false.
    for(; i < 10; i += 1)
    {
        if(*(int*)((byte*)e + 120 + i * 4) == index)
            return true;
    }
    
    return false;

}

/// <summary>
/// Same as bra but also matches the per-entry axis direction at offset 80 against dir.
/// </summary>
[return: MarshalAs(UnmanagedType.U1)]
internal static bool brb(Joypad.InputConfig *e, int index, int dir) {
    
    int i = 0;

    for(; i < 10; i += 1)
    {
        if(*(int*)((byte*)e + 120 + i * 4) == index && *(int*)((byte*)e + 80 + i * 4) == dir)
            return true;
    }

    return false;
    
}

/// <summary>
/// Same as bra but also matches the per-entry bind type at offset 40 against targetType.
/// </summary>
[return: MarshalAs(UnmanagedType.U1)]
internal static bool brc(Joypad.InputConfig *e, int index, int targetType) {
    
    int deviceIndex;
    int i = 0;

    for(; i < 10; i += 1)
    {
        deviceIndex = *(int*)((byte*)e + 120 + i * 4);
        if(deviceIndex == index && *(int*)((byte*)e + i * 4 + 40) == targetType)
            return true;
    }

    return false;
    
}

internal static void bro() {

    int i = 0;

    // SDL_NumJoysticks is evaluated again on each pass; each index from 0 upward is opened and
    // passed to brn with its handle.
    for(; i < SDL_NumJoysticks(); i += 1)
        brn(i, SDL_JoystickOpen(i));

}

[return: MarshalAs(UnmanagedType.U1)]
internal static bool brr(byte *state, int index) {

    // Reads state[index] with no bounds check; any nonzero byte counts as true.
    return (*(byte*)(state + index) != 0);

}

internal static InputUI *btg(InputUI *e) {
    
    return e;
    
}

/// <summary>
/// Writes nOff to the first int and nTop to the int at byte offset 4.
/// </summary>
internal static void bth(InputUI *e, int nOff, int nTop) {
    
    *(int*)e = nOff;
    *(int*)((byte*)e + 4) = nTop;
    
    return;
    
}

/// <summary>
/// Destroys the renderer stored in the second slot and then the window stored in the first,
/// zeroing each. A zero slot is skipped, so repeated calls are harmless.
/// </summary>
internal static void btl(ConnScreen *e) {
    
    if(*(SDL_Renderer**)((byte*)e + 8) != null)
    {
        SDL_DestroyRenderer(*(SDL_Renderer**)((byte*)e + 8));
        *(SDL_Renderer**)((byte*)e + 8) = null;
    }

    if(*(SDL_Window**)e != null)
    {
        SDL_DestroyWindow(*(SDL_Window**)e);
        *(SDL_Window**)e = null;
    }

}

internal static void bto(ConnScreen *e) {
    
    apk((std.cz*)((byte*)e + 24));
    
}

/// <summary>
/// Runs until runEmulator is cleared. It steps only when IsRomLoaded() holds and neither pause flag
/// from IsPaused is set, but the frame counter still advances on every pass through FrameDone.
/// </summary>
internal static void RunNESThread() {
    
    while(runEmulator) {
        
        if(IsRomLoaded()) {
            
            if(!IsPaused())
            {
                EmulateFrame();
            }
            
        }
        
        FrameDone();
        
    }
    
}

internal static void RunEmulator() {
    
    // Delegates to RunEmulatorSingleThread.
    RunEmulatorSingleThread();
    
}

internal static void menu_ClosedClick(object sender, FormClosingEventArgs e) {
    
    CloseEmulator();
    
}

internal static void menu_Resized(object sender, EventArgs e) {
    
    AdjustGameWindow();
    
}

/// <summary>
/// Reads the 32-bit handle at the start of the mh and returns its Target as a Label. The slot must
/// have been filled by btz and not yet freed by bty; a target of another type throws
/// InvalidCastException.
/// </summary>
[SecuritySafeCritical]
internal static Label btv(mh *e) {

    return (Label)((GCHandle)new IntPtr(*(int*)e)).Target;

}

/// <summary>
/// Identical to btv.
/// </summary>
[SecuritySafeCritical]
internal static Label btw(mh *e) {

    return (Label)((GCHandle)new IntPtr(*(int*)e)).Target;
    
}

/// <summary>
/// Replaces the Target of the existing handle instead of allocating a new one, so the slot value
/// stays the same and t stays reachable until bty.
/// </summary>
[DebuggerStepThrough, SecurityCritical]
internal static mh *btx(mh *e, Label t) {
    
  GCHandle handle = (GCHandle)new IntPtr(*(int*)e);
  handle.Target = t;
  return e;
    
}

/// <summary>
/// Frees the handle and zeroes the slot; btv, btw and btx need a new btz before use again.
/// </summary>
[DebuggerStepThrough, SecurityCritical]
internal static void bty(mh *e) {
    
  ((GCHandle)new IntPtr(*(int*)e)).Free();
  *(int*)e = 0;
    
}

/// <summary>
/// Allocates a handle with a null target and stores its value cut to int in the slot; a setter such
/// as btx then supplies the object.
/// </summary>
[DebuggerStepThrough, SecuritySafeCritical]
internal static mh *btz(mh *e) {
    
  *(int*)e = (int)((IntPtr)GCHandle.Alloc((object) null)).ToPointer();
  return e;
    
}

/// <summary>
/// Same pattern for ToolStrip on mi: bua and bub read, buc sets, bud frees, bue allocates.
/// </summary>
[SecuritySafeCritical]
internal static ToolStrip bua(mi *e) {

    return (ToolStrip)((GCHandle)new IntPtr(*(int*)e)).Target;
    
}

[SecuritySafeCritical]
internal static ToolStrip bub(mi *e) {
    
    return (ToolStrip)((GCHandle)new IntPtr(*(int*)e)).Target;

}

[SecurityCritical, DebuggerStepThrough]
internal static mi *buc(mi *e, ToolStrip t) {
    
  GCHandle handle = (GCHandle)new IntPtr(*(int*)e);
  handle.Target = t;
  return e;
    
}

[SecurityCritical, DebuggerStepThrough]
internal static void bud(mi *e) {
    
  ((GCHandle)new IntPtr(*(int*)e)).Free();
  *(int*)e = 0;
    
}

[DebuggerStepThrough, SecuritySafeCritical]
internal static mi *bue(mi *e) {
    
  *(int*)e = (int)((IntPtr)GCHandle.Alloc((object) null)).ToPointer();
  return e;
    
}

/// <summary>
/// ToolStripContainer on mj, with one getter: bug reads, buh sets, bui frees, buj allocates.
/// </summary>
[SecuritySafeCritical]
internal static ToolStripContainer bug(mj *e) {
    
    return (ToolStripContainer)((GCHandle)new IntPtr(*(int*)e)).Target;

}

[SecurityCritical, DebuggerStepThrough]
internal static mj *buh(mj *e, ToolStripContainer t) {
    
  GCHandle handle = (GCHandle)new IntPtr(*(int*)e);
  handle.Target = t;
  return e;
    
}

[SecurityCritical, DebuggerStepThrough]
internal static void bui(mj *e) {
    
  ((GCHandle)new IntPtr(*(int*)e)).Free();
  *(int*)e = 0;
    
}

[SecuritySafeCritical, DebuggerStepThrough]
internal static mj *buj(mj *e) {
    
  *(int*)e = (int)((IntPtr)GCHandle.Alloc((object) null)).ToPointer();
  return e;
    
}

/// <summary>
/// ToolStripItem on mk, with one getter: buk reads, bul sets, bum frees, bun allocates.
/// </summary>
[SecuritySafeCritical]
internal static ToolStripItem buk(mk *e) {
    
    return (ToolStripItem)((GCHandle)new IntPtr(*(int*)e)).Target;

}

[DebuggerStepThrough, SecurityCritical]
internal static mk *bul(mk *e, ToolStripItem t) {
    
  GCHandle handle = (GCHandle)new IntPtr(*(int*)e);
  handle.Target = t;
  return e;
    
}

[DebuggerStepThrough, SecurityCritical]
internal static void bum(mk *e) {
    
  ((GCHandle)new IntPtr(*(int*)e)).Free();
  *(int*)e = 0;
    
}

[SecuritySafeCritical, DebuggerStepThrough]
internal static mk *bun(mk *e) {
    
  *(int*)e = (int)((IntPtr)GCHandle.Alloc((object) null)).ToPointer();
  return e;
    
}

/// <summary>
/// ToolStripMenuItem on ml: buo and bup read, buq sets, bur frees, bus allocates.
/// </summary>
[SecuritySafeCritical]
internal static ToolStripMenuItem buo(ml *e) {
    
    return (ToolStripMenuItem)((GCHandle)new IntPtr(*(int*)e)).Target;

}

[SecuritySafeCritical]
internal static ToolStripMenuItem bup(ml *e) {
    
    return (ToolStripMenuItem)((GCHandle)new IntPtr(*(int*)e)).Target;

}

[SecurityCritical, DebuggerStepThrough]
internal static ml *buq(ml *e, ToolStripMenuItem t) {
    
  GCHandle handle = (GCHandle)new IntPtr(*(int*)e);
  handle.Target = t;
  return e;
    
}

[SecurityCritical, DebuggerStepThrough]
internal static void bur(ml *e) {
    
  ((GCHandle)new IntPtr(*(int*)e)).Free();
  *(int*)e = 0;
    
}

[SecuritySafeCritical, DebuggerStepThrough]
internal static ml *bus(ml *e) {
    
  *(int*)e = (int)((IntPtr)GCHandle.Alloc((object) null)).ToPointer();
  return e;
    
}

/// <summary>
/// ConnForm on mm: but and buu read, buv sets, buw frees, bux allocates.
/// </summary>
[SecuritySafeCritical]
internal static ConnForm but(mm *e) {
    
  return (ConnForm)((GCHandle)new IntPtr(*(int*)e)).Target;
  
}

[SecuritySafeCritical]
internal static ConnForm buu(mm *e) {
    
  return (ConnForm)((GCHandle)new IntPtr(*(int*)e)).Target;
    
}

[SecurityCritical, DebuggerStepThrough]
internal static mm *buv(mm *e, ConnForm t) {
    
  GCHandle handle = (GCHandle)new IntPtr(*(int*)e);
  handle.Target = t;
  return e;
    
}

[DebuggerStepThrough, SecurityCritical]
internal static void buw(mm *e) {
    
  ((GCHandle)new IntPtr(*(int*)e)).Free();
  *(int*)e = 0;
    
}

[SecuritySafeCritical, DebuggerStepThrough]
internal static mm *bux(mm *e) {
    
  *(int*)e = (int)((IntPtr)GCHandle.Alloc((object) null)).ToPointer();
  return e;
    
}

internal static SDL_Rect *buy(std.mg *e) {
    
  // The last pointer sits one past the final element, so subtracting 16 bytes, one SDL_Rect, gives
  // the final element; the array must not be empty.
  return (SDL_Rect*)(*(int*)bve((std.mn*)e) - 16);
  
}

internal static SDL_Rect *buz(std.mg *e, uint _Pos) {
    
  // Indexes from first at 16 bytes per element, so _Pos 3 is 48 bytes in; _Pos is not checked
  // against the size.
  return (SDL_Rect*)(*(int*)bvf((std.mn*)e) + (int)(_Pos * 16));
    
}

internal static void bva(std.mg *e, SDL_Rect *_Val) {
    
  // Forwards _Val to bvb unchanged, bwb being an identity cast.
  bvb(e, bwb(_Val));
    
}

internal static void bvc(std.mg *e) {
    
  // Releases all storage through bvj, leaving all three pointers 0.
  bvj(e);
    
}

internal static std.mg *bvd(std.mg *e) {
    
  // Starts an empty array: bvh reaches bwh, which keeps the allocator as is and zeroes first, last
  // and end.
  bvh((std.mn*)e);
  return e;
    
}

internal static SDL_Rect **bve(std.mn *e) {
    
  // The three pointers sit at byte offsets 0, 4 and 8: bvf and ceo give first, bve and cen give
  // last, cer and bvu give end of capacity.
  return (SDL_Rect**)((byte*)bvv(e) + 4);
  
}

internal static SDL_Rect **bvf(std.mn *e) {
    
  return (SDL_Rect**)bvv(e);
    
}

internal static std.mo *bvg(std.mn *e) {
    
  return bvs((std.mp*)e);
    
}

internal static std.mn *bvh(std.mn *e) {
    
  bwh((std.mp*)e, default(std._Zero_then_variadic_args_t));
  return e;
    
}

internal static void bvj(std.mg *e) {
    
  // Invalidates iterators first, then, only when storage exists, runs the destroy step, frees
  // capacity rather than size and zeroes all three pointers.
  bvw((std.mn*)e);
  if(*(int*)bvf((std.mn*)e) != 0)
  {
    bvx(e, *bvf((std.mn*)e), *bve((std.mn*)e));
    // bvz reads capacity from first and end, so it must run before the pointers are zeroed.
    bvr(bvg((std.mn*)e), *bvf((std.mn*)e), bvz(e));
    *(int*)bvf((std.mn*)e) = 0;
    *(int*)bve((std.mn*)e) = 0;
    *(int*)cer((std.mn*)e) = 0;
  }
  
}

internal static void bvk(std.mg *e, SDL_Rect *_Newvec, uint _Newsize, uint _Newcapacity) {
    
  // Releases any old buffer as bvj does, then sets last and end from _Newvec in element units:
  // _Newsize 3 and _Newcapacity 6 put last 48 and end 96 bytes past _Newvec. Nothing is copied
  // here, so elements must already be in _Newvec.
  bvw((std.mn*)e);
  if(*(int*)bvf((std.mn*)e) != 0)
  {
    bvx(e, *bvf((std.mn*)e), *bve((std.mn*)e));
    bvr(bvg((std.mn*)e), *bvf((std.mn*)e), bvz(e));
  }
  *(int*)bvf((std.mn*)e) = (int)_Newvec;
  *(int*)bve((std.mn*)e) = (int)(_Newvec + _Newsize);
  *(int*)cer((std.mn*)e) = (int)(_Newvec + _Newcapacity);
    
}

internal static uint bvl(std.mg *e, uint _Newsize) {
    
  uint capacity;
  uint geometric;
    
  // Grows by half the current capacity: capacity 10 with _Newsize 11 gives 15, capacity 10 with
  // _Newsize 20 gives 20, and capacity 0 gives _Newsize.
  capacity = bvz(e);
  // Comparing against bvo() minus half the capacity, rather than adding half, keeps the check from
  // overflowing uint; past that limit _Newsize is returned as is.
  if(capacity > bvo(e) - capacity / 2)
    return _Newsize;
  geometric = capacity + capacity / 2;
  if(geometric < _Newsize)
    return _Newsize;
  return geometric;
    
}

[return: MarshalAs(UnmanagedType.U1)]
internal static bool bvn(std.mg *e) {
    
  // True when last differs from end, meaning at least one unused slot remains for bwd.
  return *(int*)bvu((std.mn*)e) != *(int*)cen((std.mn*)e);
  
}

internal static uint bvp(std.mg *e) {
    
  // Size in elements: byte distance from first to last shifted right by 4, so 48 bytes give 3.
  return (uint)((long)(*(int*)cen((std.mn*)e) - *(int*)ceo((std.mn*)e)) >> 4);
  
}

internal static SDL_Rect *bvq(std.mo *e, uint _Count) {
    
  // Requests _Count blocks of 16 bytes from Allocate; e is not used.
  return (SDL_Rect*)Allocate(_Count, 16, true);
    
}

internal static void bvr(std.mo *e, SDL_Rect *_Ptr, uint _Count) {
    
  aoe(_Ptr, _Count, 16);
    
}

internal static std.mo *bvs(std.mp *e) {
    
  return (std.mo*)e;
    
}

internal static uint bvt(std.mo *A_0) {
    
  // Returns the same fixed value whatever allocator is passed.
  return 0xFFFFFFF;
    
}

internal static SDL_Rect **bvu(std.mn *e) {
    
  return (SDL_Rect**)((byte*)ces(e) + 8);
  
}

internal static SDL_Rect **cer(std.mn *e) {
    
  return (SDL_Rect**)((byte*)bvv(e) + 8);
  
}

internal static SDL_Rect **cen(std.mn *e) {
    
  return (SDL_Rect**)((byte*)ces(e) + 4);
  
}

internal static SDL_Rect **ceo(std.mn *e) {
    
  return (SDL_Rect**)ces(e);
    
}

internal static std.mr *bvv(std.mn *e) {
    
  // bvv, bwa, ces, cet, bvs, ceq and cep only reinterpret the same address, so the allocator view
  // and the pointer block both start at the array's own address.
  return bwa((std.mp*)e);
    
}

internal static std.mo *cep(std.mn *e) {
    
  return ceq((std.mp*)e);
    
}

internal static void bvw(std.mn *e) {
    
  // Passes the pointer block as a container base to OrphanAll, ahead of any release or replacement
  // of storage.
  OrphanAll((std._Container_base0*)bvv(e));
    
}

internal static void bvx(std.mg *e, SDL_Rect *_First, SDL_Rect *_Last) {
    
  bwi(_First, _Last, bvg((std.mn*)e));
  
}

internal static void bvy(std.mg *e, SDL_Rect *_First, SDL_Rect *_Last, SDL_Rect *_Dest, std.bj __unnamed003) {
    
  // Forwards the range, destination and allocator to bwj; the tag argument is not used.
  bwj(_First, _Last, _Dest, bvg((std.mn*)e));
  
}

internal static uint bvz(std.mg *e) {
    
  // Capacity in elements: byte distance from first to end shifted right by 4.
  return (uint)((long)(*(int*)bvu((std.mn*)e) - *(int*)ceo((std.mn*)e)) >> 4);
  
}

internal static std.mr *bwa(std.mp *e) {
    
  return (std.mr*)e;
    
}

internal static std.mo *ceq(std.mp *e) {
    
  return (std.mo*)e;
    
}

internal static std.mr *ces(std.mn *e) {
    
  return cet((std.mp*)e);
    
}

internal static std.mr *cet(std.mp *e) {
    
  return (std.mr*)e;
    
}

internal static SDL_Rect *bwb(SDL_Rect *_Arg) {
    
  // bwb, bwc, bwe and bwo each return their argument as is.
  return (SDL_Rect*)_Arg;
    
}

internal static SDL_Rect *bwc(SDL_Rect *_Arg) {
    
  return (SDL_Rect*)_Arg;
    
}

internal static void bwd(std.mg *e, SDL_Rect *i) {
    
  // Builds the new element at last from *i through bwf, then moves last on by one element, 16
  // bytes. No capacity check is made here, so callers must see bvn() true first.
  bwf(bvg((std.mn*)e), bwe(*bve((std.mn*)e)), bwc(i));
  bwl(e, *bve((std.mn*)e), *bve((std.mn*)e));
  *(int*)bve((std.mn*)e) = *(int*)bve((std.mn*)e) + 16;
  return;

}

internal static SDL_Rect *bwe(SDL_Rect *_Ptr) {
    
  return (SDL_Rect*)_Ptr;
    
}

internal static void bwg(std.mo *__unnamed000, SDL_Rect *_Ptr) {
    
}

internal static std.mp *bwh(std.mp *e, std._Zero_then_variadic_args_t A_0) {
    
  // bwm hands the allocator back unchanged and bwk zeroes the three pointers.
  bwm((std.mo*)e);
  bwk((std.mr*)e);
  return e;
    
}

internal static void bwi(SDL_Rect *_First, SDL_Rect *_Last, std.mo *_Al) {
    
  std.bj tag = default(std.bj);
  // Dispatches to bwn with a default tag; bwn has an empty body, so destroying SDL_Rect elements
  // does nothing.
  bwn(_First, _Last, _Al, tag);
    
}

internal static std.mr *bwk(std.mr *e) {
    
  *(int*)e = 0;
  *(int*)((byte*)e + 4) = 0;
  *(int*)((byte*)e + 8) = 0;
  return e;
    
}

/// <summary>
/// Empty body; bwd calls it with last for both arguments, to no effect.
/// </summary>
internal static void bwl(std.mg *e, SDL_Rect *A_0, SDL_Rect *A_1) {
    
}

internal static std.mo *bwm(std.mo *e) {
    
  return e;
    
}

internal static void bwn(SDL_Rect *A_0, SDL_Rect *A_1, std.mo *A_2, std.bj A_3) {
    
}

internal static SDL_Rect *bwo(SDL_Rect *_Src) {
    
  return (SDL_Rect*)_Src;
    
}

internal static std._Really_trivial_ptr_iterator_tag *bwp(std._Really_trivial_ptr_iterator_tag *e, SDL_Rect **A_0, SDL_Rect **A_1) {
    
  // Returns e unchanged and ignores both pointer arguments.
  return (std._Really_trivial_ptr_iterator_tag *)e;
}

}
