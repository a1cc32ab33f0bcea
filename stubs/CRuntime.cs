// Stand-in for the C++ standard library and C runtime pieces the translated code calls, and the
// Win32 file calls; each hands on to libc or .NET.
using System;
using System.IO;
using System.Runtime.InteropServices;

unsafe partial class Module1
{
    static std.ef* charCodecvt;

    [DllImport("libc", EntryPoint = "getcwd")] static extern sbyte* LibcGetcwd(sbyte* buffer, nuint size);
    [DllImport("libc", EntryPoint = "setvbuf")] static extern int LibcSetvbuf(_iobuf* file, sbyte* buffer, int mode, nuint size);
    [DllImport("libc", EntryPoint = "flockfile")] internal static extern void _lock_file(_iobuf* file);
    [DllImport("libc", EntryPoint = "funlockfile")] internal static extern void _unlock_file(_iobuf* file);
    [DllImport("libc")] internal static extern int fclose(_iobuf* file);
    [DllImport("libc")] internal static extern int fgetc(_iobuf* file);
    [DllImport("libc")] internal static extern int fputc(int ch, _iobuf* file);
    [DllImport("libc")] internal static extern int ungetc(int ch, _iobuf* file);
    [DllImport("libc")] internal static extern void* malloc(nuint size);
    [DllImport("libc")] internal static extern void* calloc(nuint count, nuint size);
    [DllImport("libc")] internal static extern void free(void* block);

    /// <summary>
    /// lpSecurityAttributes is ignored and no last-error code is recorded, whereas the Win32
    /// CreateDirectoryA applies the security descriptor and sets GetLastError on failure.
    /// </summary>
    internal static int CreateDirectoryA(sbyte* lpPathName, _SECURITY_ATTRIBUTES* lpSecurityAttributes)
    {
        string path = new string(lpPathName);
        if (Directory.Exists(path)) { return 0; }
        try {
            Directory.CreateDirectory(path);
            return 1;
        } catch (Exception) {
            return 0;
        }
    }
    /// <summary>
    /// Only the directory bit (0x10), the normal bit (0x80) or INVALID_FILE_ATTRIBUTES can come
    /// back here, whereas the Win32 call returns every attribute bit the path has, such as
    /// read-only or hidden.
    /// </summary>
    internal static uint GetFileAttributesA(sbyte* lpFileName)
    {
        string path = new string(lpFileName);
        if (Directory.Exists(path)) { return 0x10u; }
        return File.Exists(path) ? 0x80u : uint.MaxValue;
    }
    internal static sbyte* _getcwd(sbyte* buffer, int maxlen) => LibcGetcwd(buffer, (nuint)maxlen);
    /// <summary>
    /// The MSVC runtime calls its invalid-parameter handler here, which by default ends the
    /// process; this stub throws a catchable exception instead.
    /// </summary>
    internal static void _invalid_parameter_noinfo_noreturn() => throw new ArgumentException("invalid parameter");
    /// <summary>The callers pass the Windows modes: 0 full buffering, 4 none (2 in libc).</summary>
    internal static int setvbuf(_iobuf* file, sbyte* buffer, int mode, uint size) => LibcSetvbuf(file, buffer, mode == 4 ? 2 : mode, size);
    internal static double fmin(double x, double y) => Math.Min(x, y);
    internal static double fmax(double x, double y) => Math.Max(x, y);
    internal static char* wmemcpy(char* dest, char* src, uint count)
    {
        Buffer.MemoryCopy(src, dest, count * 2L, count * 2L);
        return dest;
    }
    internal static void __ExceptionPtrDestroy(void* p) => *(std.exception_ptr*)p = default(std.exception_ptr);
    internal static void __ExceptionPtrCopy(void* dest, void* src) => *(std.exception_ptr*)dest = *(std.exception_ptr*)src;

    /// <summary>
    /// Memory comes zeroed from calloc and a failed allocation returns null, whereas C++ operator
    /// new leaves memory uninitialized and throws std::bad_alloc.
    /// </summary>
    internal static void* @new(uint size) => calloc(1, size);
    internal static void delete(void* block, uint size) => free(block);
    internal static void cbu() => throw new OverflowException("bad array new length");
    /// <summary>
    /// Undoes Allocate: its aligned path (4096 bytes or more) keeps the real block's address as a
    /// 32-bit word just below the pointer it returned.
    /// </summary>
    internal static void aoe(void* p, uint count, uint size)
    {
        void* block = p;
        if (4096u <= count * size && ((ulong)p & 31u) == 0) {
            block = (void*)((uint*)p)[-1];
        }
        free(block);
    }
    internal static void ano(std.exception* e)
    {
        if (e->owned != 0) {
            free((void*)e->what);
        }
        e->what = IntPtr.Zero;
        e->owned = 0;
    }
    internal static std._Iterator_base12* aob(std._Iterator_base12* it, std._Iterator_base12* right)
    {
        *(std._Container_proxy**)it = *(std._Container_proxy**)right;
        return it;
    }

    internal static void apk(std.cz* s)
    {
        std.fg* data = GetStringVal((std.ey*)s);
        if (IsLargeString(data)) {
            DeallocateChars(GetStringAllocator((std.ey*)s), *(sbyte**)data, *(uint*)((byte*)data + 20) + 1u);
        }
        arl(data);
    }
    internal static std.ff* ark(std.ff* v)
    {
        *(int*)((byte*)v + 16) = 0;
        *(uint*)((byte*)v + 20) = 7u;
        *(char*)v = '\0';
        return v;
    }
    internal static std.fg* arl(std.fg* v)
    {
        *(int*)((byte*)v + 16) = 0;
        *(uint*)((byte*)v + 20) = 15u;
        *(sbyte*)v = 0;
        return v;
    }
    /// <summary>Overlapping ranges are copied correctly, as an assign from the string itself needs.</summary>
    internal static sbyte* anw(sbyte* dest, sbyte* src, uint count)
    {
        Buffer.MemoryCopy(src, dest, count, count);
        return dest;
    }
    internal static uint bbp(sbyte* s)
    {
        uint length = 0;
        while (s[length] != 0) { length++; }
        return length;
    }
    internal static sbyte* bbq(sbyte* first, uint count, sbyte* ch)
    {
        for (; count != 0u; count--, first++) {
            if (*first == *ch) { return first; }
        }
        return null;
    }
    internal static uint bbs(uint n) => n;
    internal static uint bcs(std.fg* v, uint off, uint count)
    {
        uint rest = (uint)*(int*)((byte*)v + 16) - off;
        return *MinOf(&count, &rest);
    }
    internal static void bct(std.fg* v, uint off)
    {
        if (off > (uint)*(int*)((byte*)v + 16)) { throw new ArgumentOutOfRangeException(nameof(off), "invalid string position"); }
    }
    internal static void bcw(std.cz* s, uint newSize)
    {
        std.fg* data = GetStringVal((std.ey*)s);
        *(int*)((byte*)data + 16) = (int)newSize;
        StringPtr(data)[newSize] = 0;
    }
    /// <summary>
    /// Past the capacity the characters move to a new heap block of (count | 15) + 1 bytes; the old
    /// heap block is freed after the copy, so _Ptr may point into it.
    /// </summary>
    internal static std.cz* bcy(std.cz* s, sbyte* p, uint count)
    {
        std.fg* data = GetStringVal((std.ey*)s);
        std.fl* allocator = GetStringAllocator((std.ey*)s);
        uint capacity = *(uint*)((byte*)data + 20);
        if (count > capacity) {
            uint newCapacity = count | 15u;
            sbyte* newChars = AllocateChars(allocator, newCapacity + 1u);
            anw(newChars, p, count);
            if (IsLargeString(data)) {
                DeallocateChars(allocator, *(sbyte**)data, capacity + 1u);
            }
            *(sbyte**)data = newChars;
            *(uint*)((byte*)data + 20) = newCapacity;
        } else {
            anw(StringPtr(data), p, count);
        }
        bcw(s, count);
        return s;
    }
    internal static std.cz* bda(std.cz* s, sbyte* p, uint count) => bds(s, (uint)*(int*)((byte*)s + 16), p, count);
    /// <summary>Builds the new text in a scratch block with bdu, then assigns it.</summary>
    internal static std.cz* bds(std.cz* s, uint off, sbyte* p, uint count)
    {
        std.fg* data = GetStringVal((std.ey*)s);
        bct(data, off);
        uint newSize = (uint)*(int*)((byte*)data + 16) + count;
        sbyte* text = AllocateChars(GetStringAllocator((std.ey*)s), newSize + 1u);
        bdu(null, text, StringPtr(data), newSize - count, off, p, count);
        bcy(s, text, newSize);
        DeallocateChars(GetStringAllocator((std.ey*)s), text, newSize + 1u);
        return s;
    }
    internal static void bnq(std.cz* s, sbyte ch) => bda(s, &ch, 1u);
    /// <summary>std::getline: clears the string, then takes characters from the get area up to delim or its end.</summary>
    internal static std.es* cem(std.es* istr, std.cz* str, sbyte delim)
    {
        // Unlike std::getline, this never refills the get area from the file and sets no eofbit or
        // failbit, even when it reads nothing.
        std.et* buffer = (std.et*)istr->rdbuf;
        bcw(str, 0u);
        while (buffer->gnext < buffer->gend) {
            sbyte ch = *buffer->gnext++;
            if (ch == delim) { break; }
            bnq(str, ch);
        }
        return istr;
    }

    // The stream objects here hold no lock, locale or file of their own: their destructors have nothing to free.
    internal static void bmc(std.kw* s) { }
    internal static void bme(std.kx* s) { }
    internal static void bmx(std.es._Sentry_base* s) { }
    internal static void cci(std.eu* ios) { }
    internal static bool bne(std.ky* fb) => true;
    internal static void bnf(std.ky* fb, _iobuf* file, std.ky._Initfl which)
    {
        *(_iobuf**)((byte*)fb + 76) = file;
        cda((std.et*)fb);
    }
    internal static std.ef* bnw(std.locale* loc)
    {
        if (charCodecvt == null) {
            charCodecvt = (std.ef*)calloc(1, (uint)sizeof(std.ef));
            charCodecvt->b.noconv = 1;
        }
        return charCodecvt;
    }
    internal static bool cbz(std.codecvt_base* c) => c->noconv != 0;
    internal static sbyte* ccr(std.et* sb) => sb->gend;
    internal static sbyte* ccu(std.et* sb) => sb->gfirst;
    internal static void cda(std.et* sb) => cdb(sb, null, null, null);
    internal static void cdb(std.et* sb, sbyte* first, sbyte* next, sbyte* last)
    {
        sb->gfirst = first;
        sb->gnext = next;
        sb->gend = last;
    }

    internal static void bvb(std.mg* v, SDL_Rect* val)
    {
        if (bvn(v)) {
            bwd(v, val);
            return;
        }
        uint size = bvp(v);
        uint newCapacity = bvl(v, size + 1u);
        SDL_Rect* newRects = bvq(bvg((std.mn*)v), newCapacity);
        bwf(bvg((std.mn*)v), newRects + size, val);
        bvy(v, *bvf((std.mn*)v), *bve((std.mn*)v), newRects, default(std.bj));
        bvk(v, newRects, size + 1u, newCapacity);
    }
    internal static uint bvo(std.mg* v)
    {
        uint maxInt = (uint)MaxInt();
        uint maxAlloc = bvt(cep((std.mn*)v));
        return *MinOf(&maxInt, &maxAlloc);
    }
    internal static void bwf(std.mo* al, SDL_Rect* p, SDL_Rect* val) => *p = *val;
    internal static SDL_Rect* bwj(SDL_Rect* first, SDL_Rect* last, SDL_Rect* dest, std.mo* al)
    {
        for (; first != last; first++, dest++) { *dest = *first; }
        return dest;
    }
}
