/*
 * Declares the native SDL2 and SDL2_ttf entry points for the window, rendering, joysticks, audio
 * and text. SDL objects appear as pointers to empty structs that serve only as opaque handles.
 * Event and audio-spec structures pass as raw byte pointers, so callers must lay them out by byte
 * offset.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// SDL2 and SDL2_ttf, bound to the system libraries (App.config maps the names on Linux).
/// </summary>
unsafe partial class Module1
{
    /// <summary>
    /// These are SDL subsystem bits, OR-ed together for one SDL_Init call, which returns 0 on
    /// success.
    /// </summary>
    internal const uint SDL_INIT_AUDIO = 0x10, SDL_INIT_VIDEO = 0x20, SDL_INIT_JOYSTICK = 0x200;
    internal const uint SDL_RENDERER_ACCELERATED = 2;

    [DllImport("SDL2")] internal static extern int SDL_Init(uint flags);
    [DllImport("SDL2")] internal static extern void SDL_Quit();
    [DllImport("SDL2")] internal static extern int SDL_SetHint(string name, string value);
    [DllImport("SDL2")] internal static extern uint SDL_GetTicks();
    [DllImport("SDL2")] internal static extern void SDL_Delay(uint ms);
    /// <summary>
    /// ev must point to a buffer at least the size of SDL's event union; the call returns 1 while
    /// events remain and 0 when the queue is empty.
    /// </summary>
    [DllImport("SDL2")] internal static extern int SDL_PollEvent(byte* ev);

    /// <summary>
    /// Wraps an existing native window handle rather than opening a new window.
    /// </summary>
    [DllImport("SDL2")] internal static extern SDL_Window* SDL_CreateWindowFrom(IntPtr data);
    [DllImport("SDL2")] internal static extern void SDL_SetWindowSize(SDL_Window* window, int w, int h);
    [DllImport("SDL2")] internal static extern void SDL_DestroyWindow(SDL_Window* window);
    [DllImport("SDL2")] internal static extern SDL_Renderer* SDL_CreateRenderer(SDL_Window* window, int index, uint flags);
    [DllImport("SDL2")] internal static extern void SDL_DestroyRenderer(SDL_Renderer* renderer);
    [DllImport("SDL2")] internal static extern int SDL_RenderClear(SDL_Renderer* renderer);
    [DllImport("SDL2")] internal static extern int SDL_RenderSetLogicalSize(SDL_Renderer* renderer, int w, int h);
    [DllImport("SDL2")] internal static extern void SDL_RenderPresent(SDL_Renderer* renderer);
    [DllImport("SDL2")] internal static extern int SDL_RenderCopy(SDL_Renderer* renderer, SDL_Texture* texture, SDL_Rect* srcrect, SDL_Rect* dstrect);

    [DllImport("SDL2")] internal static extern SDL_Texture* SDL_CreateTexture(SDL_Renderer* renderer, uint format, int access, int w, int h);
    [DllImport("SDL2")] internal static extern SDL_Texture* SDL_CreateTextureFromSurface(SDL_Renderer* renderer, SDL_Surface* surface);
    /// <summary>
    /// pitch is the byte length of one source row; for example, 256 pixels of 4 bytes give 1024.
    /// </summary>
    [DllImport("SDL2")] internal static extern int SDL_UpdateTexture(SDL_Texture* texture, SDL_Rect* rect, void* pixels, int pitch);
    [DllImport("SDL2")] internal static extern int SDL_SetTextureColorMod(SDL_Texture* texture, byte r, byte g, byte b);
    [DllImport("SDL2")] internal static extern int SDL_QueryTexture(SDL_Texture* texture, uint* format, int* access, int* w, int* h);
    [DllImport("SDL2")] internal static extern void SDL_DestroyTexture(SDL_Texture* texture);
    [DllImport("SDL2")] internal static extern void SDL_FreeSurface(SDL_Surface* surface);

    [DllImport("SDL2")] internal static extern int SDL_NumJoysticks();
    [DllImport("SDL2")] internal static extern SDL_Joystick* SDL_JoystickOpen(int deviceIndex);
    [DllImport("SDL2")] internal static extern void SDL_JoystickUpdate();
    [DllImport("SDL2")] internal static extern byte SDL_JoystickGetButton(SDL_Joystick* joystick, int button);
    /// <summary>
    /// Axis values span -32768 to 32767.
    /// </summary>
    [DllImport("SDL2")] internal static extern short SDL_JoystickGetAxis(SDL_Joystick* joystick, int axis);
    [DllImport("SDL2")] internal static extern int SDL_JoystickNumButtons(SDL_Joystick* joystick);
    [DllImport("SDL2")] internal static extern int SDL_JoystickNumAxes(SDL_Joystick* joystick);

    /// <summary>
    /// desired and obtained point to SDL_AudioSpec bytes; a return of 0 means the device did not
    /// open.
    /// </summary>
    [DllImport("SDL2")] internal static extern uint SDL_OpenAudioDevice(string device, int iscapture, byte* desired, byte* obtained, int allowedChanges);
    [DllImport("SDL2")] internal static extern void SDL_PauseAudioDevice(uint dev, int pauseOn);
    /// <summary>
    /// len counts bytes, not samples, and SDL_GetQueuedAudioSize likewise reports bytes still
    /// waiting.
    /// </summary>
    [DllImport("SDL2")] internal static extern int SDL_QueueAudio(uint dev, void* data, uint len);
    [DllImport("SDL2")] internal static extern uint SDL_GetQueuedAudioSize(uint dev);

    [DllImport("SDL2_ttf")] internal static extern int TTF_Init();
    /// <summary>
    /// Strings marshal as ANSI by default; a zero IntPtr means the font could not be opened.
    /// </summary>
    [DllImport("SDL2_ttf")] internal static extern IntPtr TTF_OpenFont(string file, int ptsize);
    /// <summary>The colour is SDL_Color by value: 0xAABBGGRR.</summary>
    [DllImport("SDL2_ttf")] internal static extern SDL_Surface* TTF_RenderText_Blended(IntPtr font, sbyte* text, uint color);
}
