using System;

namespace PPU
{
    public enum Mirroring { Horizontal, Vertical, OneScreenLow, OneScreenHigh, FourScreen, SingleScreenA = OneScreenLow, SingleScreenB = OneScreenHigh }
    public unsafe struct SaveData { public fixed byte data[4096]; }
}

/// <summary>
/// The picture processor.
/// </summary>
unsafe partial class Module1
{
    internal static void bzc() { }
    internal static void bzd() { }
    internal static int bxb() => throw new NotImplementedException();
    internal static int bxj() => throw new NotImplementedException();
    internal static bool byf() => throw new NotImplementedException();
    internal static void bxp(PPU.Mirroring mirroring) { }
    internal static void bwy() => throw new NotImplementedException();
    /// <summary>CPU read of $2000-$3FFF.</summary>
    internal static byte PpuRegisterRead(ushort address) => throw new NotImplementedException();
    /// <summary>CPU write of $2000-$3FFF.</summary>
    internal static byte PpuRegisterWrite(ushort address, byte val) => throw new NotImplementedException();
}
