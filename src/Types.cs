using System.Runtime.InteropServices;

// The value types the translated code works on through raw byte offsets. Sizes and offsets are the
// first commit's; a pointer that had 4 bytes gets 8 where no first-commit offset needs the room.

namespace std
{
    public struct exception_ptr { public System.IntPtr p1, p2; }
    public struct exception { public System.IntPtr what; public byte owned; }
    public struct runtime_error { public exception e; }
    public struct bad_cast { public exception e; }
    public struct _System_error { public runtime_error e; }
    public struct system_error { public _System_error e; }
    public struct ios_base { public struct failure { public system_error e; } }
    public struct _Container_base0 { }
    public unsafe struct _Container_base12 { public _Container_proxy* proxy; }
    public struct _Container_proxy { }
    public struct _Iterator_base0 { }
    public unsafe struct _Iterator_base12 { public fixed byte data[16]; }
    public struct _One_then_variadic_args_t { }
    public struct _Zero_then_variadic_args_t { }
    public struct _Really_trivial_ptr_iterator_tag { }
    public struct random_access_iterator_tag { }
    public struct bj { }
    public struct hi { }
    public struct codecvt_base { public byte noconv; }
    public struct locale { }
    public struct ef { public codecvt_base b; }
    public unsafe struct bl { public sbyte* ptr; }
    public unsafe struct fj { public sbyte* ptr; }
    /// <summary>basic_string&lt;char&gt;: characters inline (or a heap pointer) at +0, size at +16, capacity at +20.</summary>
    public unsafe struct cz { public fixed byte data[24]; }
    public unsafe struct ey { public fixed byte data[24]; }
    public unsafe struct fc { public fixed byte data[24]; }
    public unsafe struct fg { public fixed byte data[24]; public unsafe struct _Bxty { public fixed byte buf[16]; } }
    public unsafe struct ex { public fixed byte data[24]; }
    public unsafe struct fb { public fixed byte data[24]; }
    public unsafe struct ff { public fixed byte data[24]; public unsafe struct _Bxty { public fixed byte buf[16]; } }
    public struct fl { }
    public struct fq { }
    public struct fm { public long off; public long pos; }
    /// <summary>basic_istream: +0 the stream buffer.</summary>
    public unsafe struct es
    {
        public void* rdbuf;
        public unsafe struct sentry { public fixed byte data[8]; }
        public struct _Sentry_base { }
    }
    /// <summary>basic_streambuf: the get area's first, next and last pointers.</summary>
    public unsafe struct et { public sbyte* gfirst; public sbyte* gnext; public sbyte* gend; }
    public struct eu { }
    public unsafe struct kw { public fixed byte data[128]; }
    public unsafe struct kx { public fixed byte data[136]; }
    public unsafe struct ky
    {
        public fixed byte data[96];
        public enum _Initfl { _Newfl = 0, _Openfl = 1, _Closefl = 2 }
    }
    public unsafe struct mg { public fixed byte data[24]; }
    public unsafe struct mn { public fixed byte data[24]; }
    public unsafe struct mr { public fixed byte data[24]; }
    public struct mo { }
    public struct mp { }
    public struct s { public struct __l2 { public struct km { } } }
    public struct aa { public struct __l11 { public struct kv { } } }
}

namespace a
{
    public unsafe struct ft { public fixed sbyte chars[21]; }
}

namespace Dev
{
    public struct StoreInfo { public std.cz name; }
}

namespace CPU
{
    public enum InteruptType { BRK, IRQ, NMI }
    public enum AddressMode { AbsX, AbsXW, AbsYW }
    public enum CPU_MEMMAP { CPU_MEMMAP_RAM, CPU_MEMMAP_PPU, CPU_MEMMAP_APU_IO, CPU_MEMMAP_EXT, CPU_MEMMAP_ERROR }
    /// <summary>C, Z, I, D, V, N as one byte each.</summary>
    public unsafe struct ProcessorFlag { public fixed byte flags[6]; }
    /// <summary>
    /// The whole machine: +0 RAM (2048), +2048 A, X, Y, S, +2052 PC, +2054 flags, +2060..+2083
    /// SaveCpuTiming's counters and interrupt flags, +2084 the mapper, +22676 the PPU, then the APU.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct SaveData
    {
        public fixed byte cpu[2084];
        public MAPPER.SaveData mapper;
        public PPU.SaveData ppu;
        public apu_snapshot_t apu;
    }
}

namespace Joypad
{
    /// <summary>Six parallel int[10]: key/button/axis, bind type, axis direction, device index, two more.</summary>
    public unsafe struct InputConfig { public fixed int data[60]; }
    /// <summary>+0 mode, +4 player, +8 entry.</summary>
    public struct AssignInput { public int mode, player, entry; }
}

public struct InputUI { public int nOff, nTop; }

/// <summary>An SDL window and its renderer (+0, +8; 8-byte pointers) and its name at +24.</summary>
[StructLayout(LayoutKind.Explicit, Size = 48)]
public unsafe struct ConnScreen
{
    [FieldOffset(0)] public SDL_Window* window;
    [FieldOffset(8)] public SDL_Renderer* renderer;
    [FieldOffset(24)] public std.cz name;
}

/// <summary>
/// A text shown for a count of frames: text texture +0 and its rect +8, shadow texture +24 and its
/// rect +32, renderer +48, size +56, x +60, y +64, frames left +68, 64-byte text +72.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 80)]
public unsafe struct DispMessage
{
    [FieldOffset(0)] public SDL_Texture* text;
    [FieldOffset(8)] public SDL_Rect textRect;
    [FieldOffset(24)] public SDL_Texture* shadow;
    [FieldOffset(32)] public SDL_Rect shadowRect;
    [FieldOffset(48)] public SDL_Renderer* renderer;
    [FieldOffset(56)] public int size;
    [FieldOffset(60)] public int x;
    [FieldOffset(64)] public int y;
    [FieldOffset(68)] public int frames;
    [FieldOffset(72)] public sbyte* chars;
}

/// <summary>gcroot slots: a GCHandle kept as an int at +0.</summary>
public struct mh { public int handle; }
public struct mi { public int handle; }
public struct mj { public int handle; }
public struct mk { public int handle; }
public struct ml { public int handle; }
public struct mm { public int handle; }

public struct SDL_Rect { public int x, y, w, h; }
public struct SDL_Renderer { }
public struct SDL_Texture { }
public struct SDL_Window { }
public struct SDL_Joystick { }
public struct SDL_Surface { }
public struct _iobuf { }
public struct _SECURITY_ATTRIBUTES { }

public enum SDL_Scancode
{
    SDL_SCANCODE_UNKNOWN = 0, SDL_SCANCODE_A = 4, SDL_SCANCODE_S = 22, SDL_SCANCODE_X = 27, SDL_SCANCODE_Z = 29,
    SDL_SCANCODE_END = 77, SDL_SCANCODE_PAGEDOWN = 78, SDL_SCANCODE_RIGHT = 79, SDL_SCANCODE_LEFT = 80,
    SDL_SCANCODE_DOWN = 81, SDL_SCANCODE_UP = 82, SDL_SCANCODE_KP_DIVIDE = 84, SDL_SCANCODE_KP_MULTIPLY = 85,
    SDL_SCANCODE_KP_ENTER = 88, SDL_SCANCODE_KP_1 = 89, SDL_SCANCODE_KP_2 = 90, SDL_SCANCODE_KP_3 = 91,
    SDL_SCANCODE_KP_4 = 92, SDL_SCANCODE_KP_5 = 93, SDL_SCANCODE_KP_6 = 94, SDL_SCANCODE_KP_0 = 98,
}

public enum SDL_GameControllerBindType
{
    SDL_CONTROLLER_BINDTYPE_NONE = 0, SDL_CONTROLLER_BINDTYPE_BUTTON = 1, SDL_CONTROLLER_BINDTYPE_AXIS = 2,
}
