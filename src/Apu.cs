using System;

/// <summary>
/// Sound: the APU's registers, its frames and the SDL audio device.
/// </summary>
unsafe partial class Module1
{
    internal static void bch(int cycles) { }
    internal static byte bci(int cycles, ushort address, byte val) => val;
    internal static byte bcj(int cycles) => 0;
    internal static void bcl() => throw new NotImplementedException();
    internal static void bcn() { }
}
