using System;

/// <summary>
/// The 6502: registers, the instruction decoder, interrupts, reset and the bus.
/// </summary>
partial class Module1
{
    /// <summary>NMI line and its one-instruction delay (bgf/bgg), IRQ line and its delay (bgh/bgi).</summary>
    internal static bool yf, yk, yp, yn;
    /// <summary>X, Y, S and A.</summary>
    internal static byte yg, yh, yo, yt;
    /// <summary>Program counter.</summary>
    internal static ushort ym;
    /// <summary>Cycle parity for OAM DMA.</summary>
    internal static int yq;
    /// <summary>Budget left in the frame, and the speed divisor (1.0 = normal speed).</summary>
    internal static double yr, yj;
    /// <summary>CPU cycles since power-on.</summary>
    internal static int ys;

    internal static void bhb(byte value) => throw new NotImplementedException();
    internal static void bhj() => throw new NotImplementedException();
    internal static void bjv(CPU.InteruptType type) => throw new NotImplementedException();
    internal static void bjw() => throw new NotImplementedException();
    internal static void bjx() => throw new NotImplementedException();
    internal static byte bgy(ushort addr, byte val) => throw new NotImplementedException();
    internal static byte bgz(ushort addr) => throw new NotImplementedException();
}
