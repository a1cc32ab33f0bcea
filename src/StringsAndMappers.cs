/*
 * Implements cartridge mapper bank switching, plus string, allocator, iterator and
 * exception-object helpers that work on raw memory layouts through pointer casts and fixed byte
 * offsets. The mapper routines read register bytes at fixed offsets inside the Mapper structures.
 * The Apply methods turn those registers into bank choices through MapPrg and MapChr, which fill a
 * PRG table of 8 KB entries at offset 4 and a CHR table of 1 KB entries at offset 20. The write
 * handlers of boards 2, 3 and 11 store a register and then call the matching Apply, so the tables
 * only reflect a register once Apply has run. Interrupts leave through RaiseIrq and ClearIrq, and
 * nametable layout leaves through SetMirroring.
 */
using System.Runtime.InteropServices;

internal partial class Module1
    {
        #region Statics
        /// <summary>
        /// Forwards the raw pointer to __ExceptionPtrDestroy and does nothing else.
        /// </summary>
        internal static unsafe void DestroyExceptionPtr(std.exception_ptr* exceptionPtr)
        {
            __ExceptionPtrDestroy((void*)exceptionPtr);
        }
        /// <summary>
        /// Copies _Rhs into the object at exceptionPtr through __ExceptionPtrCopy and returns the
        /// destination pointer, so the call can be chained like an assignment.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal static unsafe std.exception_ptr* CopyExceptionPtr(std.exception_ptr* exceptionPtr, std.exception_ptr* _Rhs)
        {
            __ExceptionPtrCopy((void*)exceptionPtr, (void*)_Rhs);
            return exceptionPtr;
        }
        internal static int MaxInt()
        {
            int maxValue = int.MaxValue;
            return maxValue;
        }
        internal static unsafe void* @new(uint _Size, void* _Where)
        {
            void* location = _Where;
            return location;
        }
        /// <summary>
        /// Copies _Count wide characters, not bytes, from _First2 to _First1 with wmemcpy and
        /// passes on wmemcpy's result, the destination pointer.
        /// </summary>
        internal static unsafe char* CopyWideChars(char* _First1, char* _First2, uint _Count)
        {
            char* result = wmemcpy(_First1, _First2, _Count);
            return result;
        }
        internal static unsafe void AssignWideChar(char* _Left, char* _Right)
        {
            *(char*)_Left = *(char*)_Right;
        }
        internal static unsafe void AssignChar(sbyte* _Left, sbyte* _Right)
        {
            *_Left = *_Right;
        }
        /// <summary>
        /// Has an empty body, so the string and wide-string orphaning wrappers further down leave
        /// iterators untouched.
        /// </summary>
        internal static unsafe void OrphanAll(std._Container_base0* container) { }
        /// <summary>
        /// Zeroes only the first four bytes of container, the leading proxy pointer that
        /// AdoptIterator reads, and never reads source, so a copy does not share the source's
        /// proxy.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal static unsafe std._Container_base12* InitContainerBase(std._Container_base12* container, std._Container_base12* source)
        {
            *(int*)container = 0;
            return container;
        }
        /// <summary>
        /// Clears the first two 4-byte words of the target before handing both iterators to aob, so
        /// aob starts from a cleared iterator; _Right is not read here.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal static unsafe std._Iterator_base12* InitIteratorBase(std._Iterator_base12* iterator, std._Iterator_base12* _Right)
        {
            *(int*)iterator = 0;
            *(int*)((byte*)iterator + 4) = 0;
            aob(iterator, _Right);
            return iterator;
        }
        /// <summary>
        /// With a null parent the iterator is left as it was. Otherwise the container's leading
        /// proxy pointer is copied into the iterator's first word, and nothing is written back to
        /// the container.
        /// </summary>
        internal static unsafe void AdoptIterator(std._Iterator_base12* iterator, std._Container_base12* _Parent)
        {
            if (_Parent == null) { return; }

            std._Container_proxy* proxy = *(std._Container_proxy**)_Parent;
            *(std._Container_proxy**)iterator = proxy;
        }
        /// <summary>
        /// Returns storage for _Count elements of _Sz bytes, or null when the count is zero. When
        /// aligned allocation is requested and the block is 4096 bytes or more, the result sits on
        /// a 32-byte boundary and the raw block address is kept in the four bytes just before it.
        /// </summary>
        internal static unsafe void* Allocate(uint _Count, uint _Sz, [MarshalAs(UnmanagedType.U1)] bool _Try_aligned_allocation)
        {
            void* result = null;
            if (_Count == 0u) { return result; }
            // Tests the product before computing it. For _Sz 2 and _Count 2147483648, 4294967295 /
            // 2 = 2147483647 is below the count, so cbu is called.
            if (uint.MaxValue / _Sz < _Count) { cbu(); }
            uint byteCount = _Count * _Sz;
            if (_Try_aligned_allocation && 4096u <= byteCount) {
                // Reserves 35 extra bytes, up to 31 for rounding plus 4 for the stored raw
                // address. The next test catches wraparound: byteCount 4294967290 plus 35 wraps to
                // 29, which is not above byteCount.
                uint blockSize = byteCount + 35u;
                if (blockSize <= byteCount) { cbu(); }
                void* block = @new(blockSize);
                if (block == null) { _invalid_parameter_noinfo_noreturn(); }
                // Adds 35 and clears the low five bits. For a block at 4096, 4131 rounds down to
                // 4128 and the raw address goes to 4124. At least 4 bytes always precede the
                // result, so that slot stays inside the block.
                result = (void*)(((uint)block + 35u) & 4294967264u);
                ((uint*)result)[-1] = (uint)block;
            } else {
                result = @new(byteCount);
                if (result == null) { _invalid_parameter_noinfo_noreturn(); }
            }
            return result;
        }
        /// <summary>
        /// Casts to std.exception and hands the object to ano; the bad_cast and system-error
        /// destroyers below all reduce to this same call.
        /// </summary>
        internal static unsafe void DestroyRuntimeError(std.runtime_error* error)
        {
            ano((std.exception*)error);
        }
        internal static unsafe void DestroyBadCast(std.bad_cast* error)
        {
            ano((std.exception*)error);
        }
        internal static unsafe void DestroySystemErrorBase(std._System_error* error)
        {
            DestroyRuntimeError((std.runtime_error*)error);
        }
        internal static unsafe void DestroySystemError(std.system_error* error)
        {
            DestroySystemErrorBase((std._System_error*)error);
        }
        /// <summary>
        /// Walks failure to system_error to _System_error to runtime_error, each step only a cast,
        /// so the only work done is the single ano call at the end.
        /// </summary>
        internal static unsafe void DestroyIosFailure(std.ios_base.failure* error)
        {
            DestroySystemError((std.system_error*)error);
        }
        /// <summary>
        /// Default hooks for boards without custom behaviour: CPU and PPU writes echo val back, and
        /// the scanline and CPU-clock hooks do nothing.
        /// </summary>
        internal static unsafe byte DefaultCpuWrite(Mapper* mapper, ushort address, byte val)
        {
            byte result = val;
            return result;
        }
        internal static unsafe byte DefaultPpuWrite(Mapper* mapper, ushort address, byte val)
        {
            byte result = val;
            return result;
        }
        internal static unsafe void DefaultScanline(Mapper* mapper)
        {
        }
        internal static unsafe void DefaultCpuClock(Mapper* mapper)
        {
        }
        /// <summary>
        /// Default PRG-RAM hooks: reads return 0, and writes store nothing and report 0 rather than
        /// the written value.
        /// </summary>
        internal static unsafe byte DefaultPrgRamRead(Mapper* mapper, ushort address)
        {
            byte result = 0;
            return result;
        }
        internal static unsafe byte DefaultPrgRamWrite(Mapper* mapper, ushort address, byte val)
        {
            byte result = 0;
            return result;
        }
        /// <summary>
        /// Points pageSize/8 consecutive 8 KB entries of the PRG table at offset 4 to one bank,
        /// with pageSize in KB (8, 16 or 32 here). The uint at offset 68 is the wrap modulus, so a
        /// bank past the end wraps around.
        /// </summary>
        internal static unsafe void MapPrg(Mapper* mapper, int pageSize, int slot, int bank)
        {
            byte* fields = (byte*)mapper;
            // Negative banks count back from the end. With 131072 at offset 68 and pageSize 16,
            // bankCount is 8, so -1 becomes 7 and -2 becomes 6.
            if (bank < 0) {
                byte bankCount = (byte)(*(uint*)(fields + 68) / (uint)(pageSize * 1024));
                bank = bank + bankCount;
            }
            for (int i = 0; i < pageSize / 8; i++)
            {
                // The entry index is slot times the pages per slot, plus i. With pageSize 16, slot
                // 1, bank 3 and 262144 bytes, entries 2 and 3 receive 49152 and 57344.
                byte page = (byte)(pageSize / 8 * slot + i);
                *(uint*)(fields + 4 + page * 4) = (uint)(pageSize * 1024 * bank + i * 8192) % *(uint*)(fields + 68);
            }
        }
        /// <summary>
        /// Uses the same scheme for the CHR table at offset 20. Entries are 1 KB, so pageSize
        /// counts entries directly. The uint at offset 72 gives the bank count and the modulus.
        /// Example: pageSize 4, slot 1, bank 2 with 16384 bytes writes 8192, 9216, 10240 and 11264
        /// to entries 4 to 7.
        /// </summary>
        internal static unsafe void MapChr(Mapper* mapper, int pageSize, int slot, int bank)
        {
            byte* fields = (byte*)mapper;
            if (bank < 0) {
                byte bankCount = (byte)(*(uint*)(fields + 72) / (uint)(pageSize * 1024));
                bank = bank + bankCount;
            }
            for (int i = 0; i < pageSize; i++)
            {
                byte page = (byte)(pageSize * slot + i);
                *(uint*)(fields + 20 + page * 4) = (uint)(pageSize * 1024 * bank + i * 1024) % *(uint*)(fields + 72);
            }
        }
        /// <summary>
        /// Passes the ints at offsets 64 and 60, the byte at 81 as a flag, and pointers to both
        /// bank tables to InitMapperSaveData, then returns result.
        /// </summary>
        internal static unsafe MAPPER.SaveData* GetSaveData(Mapper* mapper, MAPPER.SaveData* result)
        {
            byte* fields = (byte*)mapper;
            InitMapperSaveData(result, *(int*)(fields + 64), *(int*)(fields + 60), fields[81] != 0, (uint*)(fields + 4), (uint*)(fields + 20));
            MAPPER.SaveData* saveData = result;
            return saveData;
        }
        /// <summary>
        /// Casts std.ex to std.fb, then std.ff, then std.ff._Bxty, ending in DestroyWideBuffer,
        /// whose body is empty. DestroyString takes the same path from std.ey through std.fc and
        /// std.fg.
        /// </summary>
        internal static unsafe void DestroyWideString(std.ex* str)
        {
            DestroyWideStringAlloc((std.fb*)str);
        }
        internal static unsafe void DestroyString(std.ey* str)
        {
            DestroyStringAlloc((std.fc*)str);
        }
        internal static unsafe void DestroyWideStringAlloc(std.fb* str)
        {
            DestroyWideStringVal((std.ff*)str);
        }
        internal static unsafe void DestroyStringAlloc(std.fc* str)
        {
            DestroyStringVal((std.fg*)str);
        }
        internal static unsafe void DestroyWideStringVal(std.ff* str)
        {
            DestroyWideBuffer((std.ff._Bxty*)str);
        }
        internal static unsafe void DestroyStringVal(std.fg* str)
        {
            DestroyBuffer((std.fg._Bxty*)str);
        }
        internal static unsafe void DestroyWideBuffer(std.ff._Bxty* buffer)
        {
        }
        /// <summary>
        /// Returns where the characters are. When IsLargeWideString holds, the object's leading
        /// field is a pointer to them; otherwise they sit inline at the object's own address.
        /// </summary>
        internal static unsafe char* WideStringPtr(std.ff* str)
        {
            char* result = (char*)str;
            if (IsLargeWideString(str)) {
                result = UnfancyWideChars(*(char**)str);
            }
            return result;
        }
        internal static unsafe std.ff* GetWideStringVal(std.ex* str)
        {
            std.ff* result = WideStringAllocGetVal((std.fb*)str);
            return result;
        }
        internal static unsafe void DestroyBuffer(std.fg._Bxty* buffer)
        {
        }
        /// <summary>
        /// Reads the uint at byte offset 20. A value of 16 or more means the characters sit behind
        /// a pointer, and smaller values mean they are inline. The wide test uses 8, which is the
        /// same 16 bytes in two-byte characters.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal static unsafe bool IsLargeString(std.fg* str)
        {
            bool isLarge = 16u <= *(uint*)((byte*)str + 20);
            return isLarge;
        }
        /// <summary>
        /// Makes the same choice as WideStringPtr for std.fg, using the threshold of 16;
        /// UnfancyChars returns its argument unchanged.
        /// </summary>
        internal static unsafe sbyte* StringPtr(std.fg* str)
        {
            sbyte* result = (sbyte*)str;
            if (IsLargeString(str)) {
                result = UnfancyChars(*(sbyte**)str);
            }
            return result;
        }
        /// <summary>
        /// Returns allocator itself and never reads _Al.
        /// </summary>
        internal static unsafe std.fl* CopyCharAllocator(std.fl* allocator, std.fl* _Al)
        {
            std.fl* result = allocator;
            return result;
        }
        internal static unsafe std.fg* GetStringVal(std.ey* str)
        {
            std.fg* result = StringAllocGetVal((std.fc*)str);
            return result;
        }
        internal static unsafe std.fg* GetStringValConst(std.ey* str)
        {
            std.fg* result = StringAllocGetValConst((std.fc*)str);
            return result;
        }
        internal static unsafe std.fl* GetStringAllocator(std.ey* str)
        {
            std.fl* result = StringAllocGetAllocator((std.fc*)str);
            return result;
        }
        internal static unsafe std.fl* GetStringAllocatorConst(std.ey* str)
        {
            std.fl* result = StringAllocGetAllocatorConst((std.fc*)str);
            return result;
        }
        /// <summary>
        /// OrphanAll has an empty body, so this only computes the value address and changes
        /// nothing.
        /// </summary>
        internal static unsafe void OrphanStringIterators(std.ey* str)
        {
            OrphanAll((std._Container_base0*)GetStringValConst(str));
        }
        /// <summary>
        /// Returns a pointer to the larger value; on a tie _Left is returned.
        /// </summary>
        internal static unsafe uint* MaxOf(uint* _Left, uint* _Right)
        {
            uint* result;
            if (*_Left < *_Right) {
                result = _Right;
            } else {
                result = _Left;
            }
            return result;
        }
        /// <summary>
        /// Uses element size 1 with aligned allocation requested, so 4096 chars or more land on a
        /// 32-byte boundary; DeallocateChars hands aoe the same count and size 1.
        /// </summary>
        internal static unsafe sbyte* AllocateChars(std.fl* allocator, uint _Count)
        {
            sbyte* result = (sbyte*)Allocate(_Count, 1u, true);
            return result;
        }
        internal static unsafe void DeallocateChars(std.fl* allocator, sbyte* _Ptr, uint _Count)
        {
            aoe((void*)_Ptr, _Count, 1u);
        }
        internal static unsafe std.ff* WideStringAllocGetVal(std.fb* str)
        {
            std.ff* result = (std.ff*)str;
            return result;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        internal static unsafe bool IsLargeWideString(std.ff* str)
        {
            bool isLarge = 8u <= *(uint*)((byte*)str + 20);
            return isLarge;
        }
        internal static unsafe std.fq* CopyWideCharAllocator(std.fq* allocator, std.fq* _Al)
        {
            std.fq* result = allocator;
            return result;
        }
        internal static unsafe std.ff* GetWideStringValConst(std.ex* str)
        {
            std.ff* result = WideStringAllocGetValConst((std.fb*)str);
            return result;
        }
        internal static unsafe std.fq* GetWideStringAllocator(std.ex* str)
        {
            std.fq* result = WideStringAllocGetAllocator((std.fb*)str);
            return result;
        }
        internal static unsafe std.fq* GetWideStringAllocatorConst(std.ex* str)
        {
            std.fq* result = WideStringAllocGetAllocatorConst((std.fb*)str);
            return result;
        }
        internal static unsafe void OrphanWideStringIterators(std.ex* str)
        {
            OrphanAll((std._Container_base0*)GetWideStringValConst(str));
        }
        /// <summary>
        /// This and the other AllocGetVal and AllocGetAllocator helpers only reinterpret the input
        /// address. The outer object, its value part and its allocator therefore share one address,
        /// and the Const forms differ only in name.
        /// </summary>
        internal static unsafe std.fg* StringAllocGetVal(std.fc* str)
        {
            std.fg* result = (std.fg*)str;
            return result;
        }
        internal static unsafe std.fg* StringAllocGetValConst(std.fc* str)
        {
            std.fg* result = (std.fg*)str;
            return result;
        }
        internal static unsafe std.fl* StringAllocGetAllocator(std.fc* str)
        {
            std.fl* result = (std.fl*)str;
            return result;
        }
        internal static unsafe std.fl* StringAllocGetAllocatorConst(std.fc* str)
        {
            std.fl* result = (std.fl*)str;
            return result;
        }
        /// <summary>
        /// The byte limit is uint.MaxValue. The wide limit is 2147483647, and times 2 bytes that is
        /// 4294967294, which still fits a uint.
        /// </summary>
        internal static unsafe uint CharMaxSize(std.fl* allocator)
        {
            uint maxSize = uint.MaxValue;
            return maxSize;
        }
        internal static unsafe void DeallocateWideChars(std.fq* allocator, char* _Ptr, uint _Count)
        {
            aoe((void*)_Ptr, _Count, 2u);
        }
        internal static unsafe std.ff* WideStringAllocGetValConst(std.fb* str)
        {
            std.ff* result = (std.ff*)str;
            return result;
        }
        internal static unsafe std.fq* WideStringAllocGetAllocator(std.fb* str)
        {
            std.fq* result = (std.fq*)str;
            return result;
        }
        internal static unsafe std.fq* WideStringAllocGetAllocatorConst(std.fb* str)
        {
            std.fq* result = (std.fq*)str;
            return result;
        }
        /// <summary>
        /// Uses element size 2, so the aligned path starts at 2048 characters, which is 4096 bytes.
        /// </summary>
        internal static unsafe char* AllocateWideChars(std.fq* allocator, uint _Count)
        {
            char* result = (char*)Allocate(_Count, 2u, true);
            return result;
        }
        internal static unsafe uint WideCharMaxSize(std.fq* allocator)
        {
            uint maxSize = 2147483647u;
            return maxSize;
        }
        /// <summary>
        /// Returns a pointer to the smaller value; on a tie _Left is returned.
        /// </summary>
        internal static unsafe uint* MinOf(uint* _Left, uint* _Right)
        {
            uint* result;
            if (*_Right < *_Left) {
                result = _Right;
            } else {
                result = _Left;
            }
            return result;
        }
        internal static unsafe sbyte* UnfancyChars(sbyte* _Ptr)
        {
            sbyte* result = _Ptr;
            return result;
        }
        /// <summary>
        /// Builds a default tag and forwards _Al unchanged, then lets InitStringAlloc set up the
        /// value part through arl; the allocator is not stored anywhere.
        /// </summary>
        internal static unsafe std.ey* InitStringWithAllocator(std.ey* str, std.fl* _Al)
        {
            std._One_then_variadic_args_t tag = default(std._One_then_variadic_args_t);
            InitStringAlloc((std.fc*)str, tag, ForwardCharAllocator(_Al));
            return str;
        }
        internal static unsafe char* UnfancyWideChars(char* _Ptr)
        {
            char* result = _Ptr;
            return result;
        }
        internal static unsafe char** AddressOfWideCharPtr(char** _Val)
        {
            char** result = _Val;
            return result;
        }
        internal static unsafe void DestroyWideCharPtr(std.fq* allocator, char** _Ptr)
        {
        }
        internal static unsafe std.ex* InitWideStringWithAllocator(std.ex* str, std.fq* _Al)
        {
            std._One_then_variadic_args_t tag = default(std._One_then_variadic_args_t);
            InitWideStringAlloc((std.fb*)str, tag, ForwardWideCharAllocator(_Al));
            return str;
        }
        internal static unsafe sbyte** AddressOfCharPtr(sbyte** _Val)
        {
            sbyte** result = _Val;
            return result;
        }
        internal static unsafe void DestroyCharPtr(std.fl* allocator, sbyte** _Ptr)
        {
        }
        internal static unsafe void ConstructCharPtr(std.fl* allocator, sbyte** _Ptr, sbyte** value)
        {
            *(sbyte**)@new(4u, (void*)_Ptr) = *ForwardCharPtr(value);
        }
        internal static unsafe void ConstructWideCharPtr(std.fq* allocator, char** _Ptr, char** value)
        {
            *(char**)@new(4u, (void*)_Ptr) = *ForwardWideCharPtr(value);
        }
        /// <summary>
        /// Returns the buffer untouched; no field is initialised here.
        /// </summary>
        internal static unsafe std.ff._Bxty* InitWideBuffer(std.ff._Bxty* buffer)
        {
            return buffer;
        }
        internal static unsafe std.fg._Bxty* InitBuffer(std.fg._Bxty* buffer)
        {
            return buffer;
        }
        internal static unsafe std.fl* ForwardCharAllocator(std.fl* _Arg)
        {
            std.fl* result = _Arg;
            return result;
        }
        /// <summary>
        /// Discards the result of forwarding the allocator; only the cast to std.fg and the call to
        /// arl act on the object.
        /// </summary>
        internal static unsafe std.fc* InitStringAlloc(std.fc* str, std._One_then_variadic_args_t tag, std.fl* _Val1)
        {
            ForwardCharAllocator(_Val1);
            arl((std.fg*)str);
            return str;
        }
        internal static unsafe std.fq* ForwardWideCharAllocator(std.fq* _Arg)
        {
            std.fq* result = _Arg;
            return result;
        }
        internal static unsafe std.fb* InitWideStringAlloc(std.fb* str, std._One_then_variadic_args_t tag, std.fq* _Val1)
        {
            ForwardWideCharAllocator(_Val1);
            ark((std.ff*)str);
            return str;
        }
        internal static unsafe sbyte** ForwardCharPtr(sbyte** _Arg)
        {
            sbyte** result = _Arg;
            return result;
        }
        internal static unsafe char** ForwardWideCharPtr(char** _Arg)
        {
            char** result = _Arg;
            return result;
        }
        /// <summary>
        /// Rebuilds PRG, CHR and mirroring from the bytes at 84, 85, 86, 87 and 80. Bits 2-3 of
        /// byte 84 pick the PRG mode. Modes 0 and 1 map one 32 KB bank from bits 1-3 of byte 85.
        /// Mode 2 pins slot 0 to bank 0 and switches slot 1. Mode 3 switches slot 0 and pins slot 1
        /// to bank 15 plus the offset.
        /// </summary>
        internal static unsafe void Mapper1Apply(Mapper1* mapper)
        {
            byte* fields = (byte*)mapper;
            byte prgOffset;
            // The 16-bank offset applies only when bit 4 of the byte at 86 is set and the byte at
            // 80 is nonzero, and it only affects mode 3.
            if ((fields[86] & 16) != 0 && fields[80] != 0) {
                prgOffset = 16;
            } else {
                prgOffset = 0;
            }
            // Example: byte 84 = 14 gives (14 & 12) >> 2 = 3, so byte 85 selects slot 0 and slot 1
            // is pinned to 15 plus the offset. Then 14 & 3 = 2 selects vertical mirroring.
            switch ((fields[84] & 12) >> 2) {
                case 0:
                case 1:
                    MapPrg((Mapper*)mapper, 32, 0, (fields[85] & 15) >> 1);
                    break;
                case 2:
                    MapPrg((Mapper*)mapper, 16, 0, 0);
                    MapPrg((Mapper*)mapper, 16, 1, fields[85] & 15);
                    break;
                case 3:
                    MapPrg((Mapper*)mapper, 16, 0, (fields[85] & 15) + prgOffset);
                    MapPrg((Mapper*)mapper, 16, 1, prgOffset + 15);
                    break;
            }
            // Two 4 KB CHR banks need bit 4 of byte 84 set and a zero byte at 80. Otherwise one 8
            // KB bank is taken from byte 86 with its low bit dropped.
            bool chr4k = (fields[84] & 16) != 0 && fields[80] == 0;
            if (chr4k) {
                MapChr((Mapper*)mapper, 4, 0, fields[86]);
                MapChr((Mapper*)mapper, 4, 1, fields[87]);
            } else {
                MapChr((Mapper*)mapper, 8, 0, fields[86] >> 1);
            }
            switch (fields[84] & 3) {
                case 0:
                    SetMirroring(PPU.Mirroring.OneScreenLow);
                    break;
                case 1:
                    SetMirroring(PPU.Mirroring.OneScreenHigh);
                    break;
                case 2:
                    SetMirroring(PPU.Mirroring.Vertical);
                    break;
                case 3:
                    SetMirroring(PPU.Mirroring.Horizontal);
                    break;
            }
        }
        /// <summary>
        /// PRG slot 0 follows byte 84 and slot 1 is pinned to the last 16 KB bank through -1. CHR
        /// takes two 4 KB banks from bytes 85 and 86, and a nonzero byte at 93 selects horizontal
        /// mirroring.
        /// </summary>
        internal static unsafe void Mapper10Apply(Mapper10* mapper)
        {
            byte* fields = (byte*)mapper;
            MapPrg((Mapper*)mapper, 16, 0, fields[84]);
            MapPrg((Mapper*)mapper, 16, 1, -1);
            MapChr((Mapper*)mapper, 4, 0, fields[85]);
            MapChr((Mapper*)mapper, 4, 1, fields[86]);
            PPU.Mirroring mirroring;
            if (fields[93] != 0) {
                mirroring = PPU.Mirroring.Horizontal;
            } else {
                mirroring = PPU.Mirroring.Vertical;
            }
            SetMirroring(mirroring);
        }
        /// <summary>
        /// Splits one register: bits 0-1 pick the 32 KB PRG bank and bits 4-7 the 8 KB CHR bank.
        /// Example: 33 maps PRG bank 1 and CHR bank 2.
        /// </summary>
        internal static unsafe void Mapper11Apply(Mapper11* mapper)
        {
            byte* fields = (byte*)mapper;
            MapPrg((Mapper*)mapper, 32, 0, fields[84] & 3);
            MapChr((Mapper*)mapper, 8, 0, fields[84] >> 4);
        }
        /// <summary>
        /// Stores val whole for addresses from 32768 and reapplies at once; mirroring is left as it
        /// was.
        /// </summary>
        internal static unsafe byte Mapper11Write(Mapper11* mapper, ushort address, byte val)
        {
            if (address >= 32768 && address <= 65536) {
                *((byte*)mapper + 84) = val;
                Mapper11Apply(mapper);
            }
            byte result = val;
            return result;
        }
        /// <summary>
        /// Only the low four bits select the first 16 KB slot; the second slot stays on the last
        /// bank, and CHR stays on bank 0.
        /// </summary>
        internal static unsafe void Mapper2Apply(Mapper2* mapper)
        {
            MapPrg((Mapper*)mapper, 16, 0, *((byte*)mapper + 84) & 15);
            MapPrg((Mapper*)mapper, 16, 1, -1);
            MapChr((Mapper*)mapper, 8, 0, 0);
        }
        /// <summary>
        /// Masks val to four bits before storing it. Addresses below 32768 change nothing, but val
        /// is still returned.
        /// </summary>
        internal static unsafe byte Mapper2Write(Mapper2* mapper, ushort address, byte val)
        {
            if (address >= 32768) {
                *((byte*)mapper + 84) = (byte)(val & 15);
                Mapper2Apply(mapper);
            }
            byte result = val;
            return result;
        }
        /// <summary>
        /// Maps eight 1 KB CHR banks from the ushorts at 88, which Mapper25SetChrBank builds up.
        /// Byte 86 swaps PRG slots 0 and 2 between byte 84 and the second-last bank. Slot 1 follows
        /// byte 85, and slot 3 stays on the last bank.
        /// </summary>
        internal static unsafe void Mapper25Apply(Mapper25* mapper)
        {
            byte* fields = (byte*)mapper;
            for (int i = 0; i < 8; i++)
            {
                MapChr((Mapper*)mapper, 1, i, *(ushort*)(fields + 88 + i * 2));
            }
            if (fields[86] == 0) {
                MapPrg((Mapper*)mapper, 8, 0, fields[84]);
                MapPrg((Mapper*)mapper, 8, 2, -2);
            } else {
                MapPrg((Mapper*)mapper, 8, 0, -2);
                MapPrg((Mapper*)mapper, 8, 2, fields[84]);
            }
            MapPrg((Mapper*)mapper, 8, 1, fields[85]);
            MapPrg((Mapper*)mapper, 8, 3, -1);
            // Values of byte 87 above 3 match no case and leave mirroring unchanged.
            switch (fields[87]) {
                case 0:
                    SetMirroring(PPU.Mirroring.Vertical);
                    break;
                case 1:
                    SetMirroring(PPU.Mirroring.Horizontal);
                    break;
                case 2:
                    SetMirroring(PPU.Mirroring.OneScreenLow);
                    break;
                case 3:
                    SetMirroring(PPU.Mirroring.OneScreenHigh);
                    break;
            }
        }
        /// <summary>
        /// Keeps each CHR bank as nine bits in a ushort. A low write replaces bits 0-3, and a high
        /// write puts the low five bits of val into bits 4-8. Example: bank 5 with a high write of
        /// 3 gives 48 | 5 = 53.
        /// </summary>
        internal static unsafe void Mapper25SetChrBank(Mapper25* mapper, byte val, [MarshalAs(UnmanagedType.U1)] bool writeToHigh, byte slot)
        {
            ushort* chrBank = (ushort*)((byte*)mapper + 88 + slot * 2);
            if (writeToHigh) {
                ushort highBits = (ushort)((val & 31u) << 4);
                *chrBank = (ushort)((*chrBank & 15) | highBits);
            } else {
                *chrBank = (ushort)((*chrBank & 496) | (val & 15));
            }
        }
        internal static unsafe void Mapper25ClockIrq(Mapper25* mapper)
        {
            // The counter is a short so it can reach 256 before the reload; with a latch of 250,
            // six clocks pass before each IRQ.
            short* irqCounter = (short*)((byte*)mapper + 110);
            *irqCounter = (short)(*irqCounter + 1);
            // The counter reloads from the latch at offset 104 when it overflows 8 bits, and each
            // reload fires the IRQ through RaiseIrq.
            if (*irqCounter == 256) {
                *irqCounter = *((byte*)mapper + 104);
                RaiseIrq();
            }
        }
        /// <summary>
        /// Runs only while byte 106 is nonzero. With byte 107 set, every call clocks the counter.
        /// Otherwise a prescaler at 108 loses 3 per call. It clocks when it reaches zero or below
        /// and gets 341 added back, so the remainder carries over.
        /// </summary>
        internal static unsafe void Mapper25ClockCpu(Mapper25* mapper)
        {
            byte* fields = (byte*)mapper;
            if (fields[106] != 0) {
                if (fields[107] != 0) {
                    Mapper25ClockIrq(mapper);
                } else {
                    // Example: starting from 341, the 114th call leaves -1, which clocks and
                    // becomes 340, so clocks average one per 341/3 calls.
                    short* prescaler = (short*)(fields + 108);
                    *prescaler = (short)(*prescaler - 3);
                    if (*prescaler <= 0) {
                        *prescaler = (short)(*prescaler + 341);
                        Mapper25ClockIrq(mapper);
                    }
                }
            }
        }
        /// <summary>
        /// Takes byte 84 whole as the 8 KB CHR bank, and MapChr's wrap by the size at 72 brings
        /// large values back into range. PRG is never touched.
        /// </summary>
        internal static unsafe void Mapper3Apply(Mapper3* mapper)
        {
            MapChr((Mapper*)mapper, 8, 0, *((byte*)mapper + 84));
        }
        internal static unsafe byte Mapper3Write(Mapper3* mapper, ushort address, byte val)
        {
            if (address >= 32768) {
                *((byte*)mapper + 84) = val;
                Mapper3Apply(mapper);
            }
            byte result = val;
            return result;
        }
        /// <summary>
        /// Applies PRG on every call, but only the one register that the low three bits of byte 84
        /// select. Other CHR entries keep whatever earlier calls mapped. The eight bank registers
        /// start at 85.
        /// </summary>
        internal static unsafe void Mapper4Apply(Mapper4* mapper)
        {
            byte* fields = (byte*)mapper;
            byte* registers = fields + 85;
            // Bit 6 of byte 84 swaps slots 0 and 2 between register 6 and the second-last 8 KB
            // bank; slot 3 is not set here.
            if ((fields[84] & 64) == 0) {
                MapPrg((Mapper*)mapper, 8, 0, registers[6]);
                MapPrg((Mapper*)mapper, 8, 2, -2);
            } else {
                MapPrg((Mapper*)mapper, 8, 0, -2);
                MapPrg((Mapper*)mapper, 8, 2, registers[6]);
            }
            // Bit 7 moves the 2 KB pairs to the upper half and the 1 KB banks to the lower half.
            // Example: low bits 1 with bit 7 set maps register 1, low bit dropped, to 2 KB slot 3,
            // which is entries 6 and 7.
            bool chrInverted = (fields[84] & 128) != 0;
            switch (fields[84] & 7) {
                case 0:
                    MapChr((Mapper*)mapper, 2, chrInverted ? 2 : 0, registers[0] >> 1);
                    break;
                case 1:
                    MapChr((Mapper*)mapper, 2, chrInverted ? 3 : 1, registers[1] >> 1);
                    break;
                case 2:
                    MapChr((Mapper*)mapper, 1, chrInverted ? 0 : 4, registers[2]);
                    break;
                case 3:
                    MapChr((Mapper*)mapper, 1, chrInverted ? 1 : 5, registers[3]);
                    break;
                case 4:
                    MapChr((Mapper*)mapper, 1, chrInverted ? 2 : 6, registers[4]);
                    break;
                case 5:
                    MapChr((Mapper*)mapper, 1, chrInverted ? 3 : 7, registers[5]);
                    break;
                // Register 6 is already applied above, so case 6 maps nothing, while case 7 sets
                // PRG slot 1.
                case 6:
                    break;
                case 7:
                    MapPrg((Mapper*)mapper, 8, 1, registers[7]);
                    break;
            }
            PPU.Mirroring mirroring;
            if (fields[93] != 0) {
                mirroring = PPU.Mirroring.Horizontal;
            } else {
                mirroring = PPU.Mirroring.Vertical;
            }
            SetMirroring(mirroring);
        }
        /// <summary>
        /// Byte 95 counts down and reloads from byte 94 when it is zero. An IRQ fires when byte 97
        /// is set and the counter is zero after the step. With a reload of 3 that is every fourth
        /// call; with 0, every call.
        /// </summary>
        internal static unsafe void Mapper4Scanline(Mapper4* mapper)
        {
            byte* fields = (byte*)mapper;
            if (fields[95] == 0) {
                fields[95] = fields[94];
            } else {
                fields[95] = (byte)(fields[95] - 1);
            }
            if (fields[97] != 0 && fields[95] == 0) {
                RaiseIrq();
            }
        }
        /// <summary>
        /// PRG RAM is 4096 bytes starting at offset 98, and only the low 12 address bits count, so
        /// 24576 and 28672 reach the same byte.
        /// </summary>
        internal static unsafe byte Mapper4ReadPrgRam(Mapper4* mapper, ushort address)
        {
            byte result = *((byte*)mapper + 98 + (address & 4095));
            return result;
        }
        internal static unsafe byte Mapper4WritePrgRam(Mapper4* mapper, ushort address, byte val)
        {
            *((byte*)mapper + 98 + (address & 4095)) = val;
            byte result = val;
            return result;
        }
        /// <summary>
        /// Byte 84 picks the PRG layout and byte 85 the CHR layout. PRG banks at 97 are stored in 8
        /// KB units, so 16 KB and 32 KB slots shift them right by 1 or 2. CHR uses the eight banks
        /// at 101.
        /// </summary>
        internal static unsafe void Mapper5Apply(Mapper5* mapper)
        {
            byte* fields = (byte*)mapper;
            byte* prgBanks = fields + 97;
            byte* chrBanks = fields + 101;
            byte* upperChrBanks = fields + 109;
            switch (fields[84]) {
                case 0:
                    MapPrg((Mapper*)mapper, 32, 0, prgBanks[3] >> 2);
                    break;
                case 1:
                    MapPrg((Mapper*)mapper, 16, 0, prgBanks[1] >> 1);
                    MapPrg((Mapper*)mapper, 16, 1, prgBanks[3] >> 1);
                    break;
                case 2:
                    MapPrg((Mapper*)mapper, 16, 0, prgBanks[1] >> 1);
                    MapPrg((Mapper*)mapper, 8, 2, prgBanks[2]);
                    MapPrg((Mapper*)mapper, 8, 3, prgBanks[3]);
                    break;
                case 3:
                    MapPrg((Mapper*)mapper, 8, 0, prgBanks[0]);
                    MapPrg((Mapper*)mapper, 8, 1, prgBanks[1]);
                    MapPrg((Mapper*)mapper, 8, 2, prgBanks[2]);
                    MapPrg((Mapper*)mapper, 8, 3, prgBanks[3]);
                    break;
            }
            switch (fields[85]) {
                case 0:
                    MapChr((Mapper*)mapper, 8, 0, chrBanks[7]);
                    break;
                case 1:
                    MapChr((Mapper*)mapper, 4, 0, chrBanks[3]);
                    MapChr((Mapper*)mapper, 4, 1, chrBanks[7]);
                    break;
                case 2:
                    MapChr((Mapper*)mapper, 2, 0, chrBanks[1]);
                    MapChr((Mapper*)mapper, 2, 1, chrBanks[3]);
                    MapChr((Mapper*)mapper, 2, 2, chrBanks[5]);
                    MapChr((Mapper*)mapper, 2, 3, chrBanks[7]);
                    break;
                case 3:
                    for (int slot = 0; slot < 8; slot++)
                    {
                        MapChr((Mapper*)mapper, 1, slot, chrBanks[slot]);
                    }
                    break;
            }
            // The second pass maps the upper CHR set over the first only when it was written last
            // (the flag at 124).
            if (fields[124] != 0)
            switch (fields[85]) {
                case 0:
                    Mapper5MapChr(mapper, 8, 0, upperChrBanks[3]);
                    break;
                case 1:
                    Mapper5MapChr(mapper, 4, 0, upperChrBanks[3]);
                    Mapper5MapChr(mapper, 4, 1, upperChrBanks[3]);
                    break;
                case 2:
                    Mapper5MapChr(mapper, 2, 0, upperChrBanks[1]);
                    Mapper5MapChr(mapper, 2, 1, upperChrBanks[3]);
                    Mapper5MapChr(mapper, 2, 2, upperChrBanks[1]);
                    Mapper5MapChr(mapper, 2, 3, upperChrBanks[3]);
                    break;
                case 3:
                    for (int slot = 0; slot < 8; slot++)
                    {
                        Mapper5MapChr(mapper, 1, slot, upperChrBanks[slot % 4]);
                    }
                    break;
            }
            // When byte 68762 equals 1, both 4 KB halves are mapped again through Mapper5MapChr
            // with byte 68765, over whatever was chosen above.
            if (fields[68762] == 1) {
                Mapper5MapChr(mapper, 4, 0, fields[68765]);
                Mapper5MapChr(mapper, 4, 1, fields[68765]);
            }
        }
        internal static unsafe byte Mapper5Read(Mapper5* mapper, ushort address)
        {
            // Addresses matching no branch below return 0.
            byte result = 0;
            // $5204: bit 7 IRQ pending (reading acknowledges it), bit 6 in frame; $5205/$5206 the
            // product's low and high byte; $5C00-$5FFF exram.
            if (address == 0x5204) {
                // Reading this status clears irq_pending and calls ClearIrq, so an immediate
                // second read returns bit 7 clear.
                result = (byte)(mapper->irq_pending << 7 | mapper->ppu_in_frame << 6);
                mapper->irq_pending = 0;
                ClearIrq();
            } else if (address == 0x5205 || address == 0x5206) {
                // Shifts by 0 for 0x5205 and by 8 for 0x5206. Example: 200 * 3 = 600 reads back as
                // 88 and 2.
                result = (byte)(mapper->multiplicand * mapper->multiplier >> (address - 0x5205) * 8);
            } else if (address >= 0x5C00) {
                result = mapper->internal_exram[address - 0x5C00];
            }
            return result;
        }
        /// <summary>
        /// Echoes val without changing any state.
        /// </summary>
        internal static unsafe byte Mapper5Write(Mapper5* mapper, ushort address, byte val)
        {
            byte result = val;
            return result;
        }
        /// <summary>
        /// Stores only while bytes 68766 and 68767 are both nonzero, then returns val; otherwise it
        /// stores nothing and returns 0. The low three bits of byte 68763 choose an 8 KB bank.
        /// Example: address 24592 with bank 2 gives 16 + 16384 = 16400, written at byte 16554.
        /// </summary>
        internal static unsafe byte Mapper5WritePrgRam(Mapper5* mapper, ushort address, byte val)
        {
            byte* fields = (byte*)mapper;
            if (fields[68766] != 0 && fields[68767] != 0) {
                uint offset = address - 24576u;
                offset = offset + (fields[68763] & 7u) * 8192u;
                fields[154 + (int)offset] = val;
                return val;
            }
            return 0;
        }
        #endregion
    }
