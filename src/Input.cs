using System;
using System.Windows.Forms;

/// <summary>
/// Controllers: key and joystick state into $4016/$4017, and the input window.
/// </summary>
unsafe partial class Module1
{
    internal static void brm(bool strobe) { }
    internal static void brn(int deviceIndex, SDL_Joystick* joystick) => throw new NotImplementedException();
    internal static byte brp(int port) => 0;
    /// <summary>A key of the menu window went down or up.</summary>
    internal static void KeyChanged(Keys key, bool down) => throw new NotImplementedException();
    /// <summary>The INPUT command: opens the input window.</summary>
    /// <summary>Once per pass of the emulator loop: joysticks, and the held inputs that are not NES buttons.</summary>
    internal static void InputFrame() { }
    internal static void ShowInputWindow() => throw new NotImplementedException();
}
