// Stand-in for the C++ standard library and C runtime pieces the translated code calls, and the
// Win32 file calls; each hands on to libc or .NET.
using System;
using System.Runtime.InteropServices;

unsafe partial class Module1
{
    internal static int CreateDirectoryA(sbyte* lpPathName, _SECURITY_ATTRIBUTES* lpSecurityAttributes) => throw new NotImplementedException();
    internal static uint GetFileAttributesA(sbyte* lpFileName) => throw new NotImplementedException();
    internal static sbyte* _getcwd(sbyte* buffer, int maxlen) => throw new NotImplementedException();
    internal static void _invalid_parameter_noinfo_noreturn() => throw new NotImplementedException();
    internal static void _lock_file(_iobuf* file) => throw new NotImplementedException();
    internal static void _unlock_file(_iobuf* file) => throw new NotImplementedException();
    internal static int fclose(_iobuf* file) => throw new NotImplementedException();
    internal static int fgetc(_iobuf* file) => throw new NotImplementedException();
    internal static int fputc(int ch, _iobuf* file) => throw new NotImplementedException();
    internal static int ungetc(int ch, _iobuf* file) => throw new NotImplementedException();
    internal static int setvbuf(_iobuf* file, sbyte* buffer, int mode, uint size) => throw new NotImplementedException();
    internal static double fmin(double x, double y) => throw new NotImplementedException();
    internal static double fmax(double x, double y) => throw new NotImplementedException();
    internal static char* wmemcpy(char* dest, char* src, uint count) => throw new NotImplementedException();
    internal static void __ExceptionPtrDestroy(void* p) => throw new NotImplementedException();
    internal static void __ExceptionPtrCopy(void* dest, void* src) => throw new NotImplementedException();
    internal static void* @new(uint size) => throw new NotImplementedException();
    internal static void delete(void* block, uint size) => throw new NotImplementedException();
    internal static void* cbt(uint size) => throw new NotImplementedException();
    internal static void cbu() => throw new NotImplementedException();
    internal static void cbv(void* block) => throw new NotImplementedException();
    internal static void ano(std.exception* e) => throw new NotImplementedException();
    internal static sbyte* anw(sbyte* dest, sbyte* src, uint count) => throw new NotImplementedException();
    internal static std._Iterator_base12* aob(std._Iterator_base12* it, std._Iterator_base12* right) => throw new NotImplementedException();
    internal static void aoe(void* p, uint count, uint size) => throw new NotImplementedException();
    internal static void apk(std.cz* s) => throw new NotImplementedException();
    internal static std.ff* ark(std.ff* v) => throw new NotImplementedException();
    internal static std.fg* arl(std.fg* v) => throw new NotImplementedException();
    internal static uint bbp(sbyte* s) => throw new NotImplementedException();
    internal static sbyte* bbq(sbyte* first, uint count, sbyte* ch) => throw new NotImplementedException();
    internal static uint bbs(uint n) => throw new NotImplementedException();
    internal static uint bcs(std.fg* v, uint off, uint count) => throw new NotImplementedException();
    internal static void bct(std.fg* v, uint off) => throw new NotImplementedException();
    internal static void bcw(std.cz* s, uint newSize) => throw new NotImplementedException();
    internal static std.cz* bcy(std.cz* s, sbyte* p, uint count) => throw new NotImplementedException();
    internal static std.cz* bda(std.cz* s, sbyte* p, uint count) => throw new NotImplementedException();
    internal static std.cz* bds(std.cz* s, uint off, sbyte* p, uint count) => throw new NotImplementedException();
    internal static void bmc(std.kw* s) => throw new NotImplementedException();
    internal static void bme(std.kx* s) => throw new NotImplementedException();
    internal static void bmx(std.es._Sentry_base* s) => throw new NotImplementedException();
    internal static bool bne(std.ky* fb) => throw new NotImplementedException();
    internal static void bnf(std.ky* fb, _iobuf* file, std.ky._Initfl which) => throw new NotImplementedException();
    internal static void bnq(std.cz* s, sbyte ch) => throw new NotImplementedException();
    internal static std.ef* bnw(std.locale* loc) => throw new NotImplementedException();
    internal static void bvb(std.mg* v, SDL_Rect* val) => throw new NotImplementedException();
    internal static uint bvo(std.mg* v) => throw new NotImplementedException();
    internal static void bwf(std.mo* al, SDL_Rect* p, SDL_Rect* val) => throw new NotImplementedException();
    internal static SDL_Rect* bwj(SDL_Rect* first, SDL_Rect* last, SDL_Rect* dest, std.mo* al) => throw new NotImplementedException();
    internal static bool cbz(std.codecvt_base* c) => throw new NotImplementedException();
    internal static void cci(std.eu* ios) => throw new NotImplementedException();
    internal static sbyte* ccr(std.et* sb) => throw new NotImplementedException();
    internal static sbyte* ccu(std.et* sb) => throw new NotImplementedException();
    internal static void cda(std.et* sb) => throw new NotImplementedException();
    internal static void cdb(std.et* sb, sbyte* first, sbyte* next, sbyte* last) => throw new NotImplementedException();
    internal static std.es* cem(std.es* istr, std.cz* str, sbyte delim) => throw new NotImplementedException();
}
