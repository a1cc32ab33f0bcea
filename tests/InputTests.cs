/*
 * xUnit tests for controller input. Keyboard and virtual-joystick state goes in through KeyChanged
 * and InputFrame, and ports 0x4016 and 0x4017 are read back bit by bit with bgx after writes
 * through bgw. Entry reads raw ints out of inputConfig, so the tests can check what recording and
 * the defaults stored. The key table, joystick slot and input configuration are shared statics, so
 * Dispose clears keys, drops the first joystick and restores the defaults after each test.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

public unsafe class InputTests : IDisposable
{
    /// <summary>
    /// SDL2 calls used to attach a virtual joystick and set its buttons and axes.
    /// </summary>
    [DllImport("libSDL2-2.0.so.0")] static extern int SDL_InitSubSystem(uint flags);
    [DllImport("libSDL2-2.0.so.0")] static extern int SDL_JoystickAttachVirtual(int type, int naxes, int nbuttons, int nhats);
    [DllImport("libSDL2-2.0.so.0")] static extern int SDL_JoystickDetachVirtual(int deviceIndex);
    [DllImport("libSDL2-2.0.so.0")] static extern int SDL_JoystickSetVirtualAxis(SDL_Joystick* joystick, int axis, short value);
    [DllImport("libSDL2-2.0.so.0")] static extern int SDL_JoystickSetVirtualButton(SDL_Joystick* joystick, int button, byte value);

    public void Dispose()
    {
        // All 512 key slots are zeroed so a held key cannot leak into the next test.
        for (int k = 0; k < 512; k++) Module1.keyState[k] = 0;
        Module1.joysticks[0] = null;
        Module1.InputDefaults(Module1.inputConfig);
    }

    /// <summary>Strobes $4016 and reads n bits from the port, the first read in the lowest bit.</summary>
    static int Pad(ushort port, int n = 8)
    {
        Module1.bgw(0x4016, 1);
        Module1.bgw(0x4016, 0);
        int bits = 0;
        // Bit i holds the low bit of the i-th read, so the first button lands in bit 0. For
        // example, Keys.S gives 1 << 3 = 8.
        for (int i = 0; i < n; i++) bits |= (Module1.bgx(port) & 1) << i;
        return bits;
    }

    /// <summary>
    /// Reads int i at byte offset within element config of inputConfig. The recording tests use
    /// offsets 40 bytes apart, which is ten ints, matching the ten keys recorded per player.
    /// </summary>
    static int Entry(int config, int offset, int i) => *(int*)((byte*)(Module1.inputConfig + config) + offset + i * 4);

    [Fact]
    public void BothPortsShiftOutTheLatchedButtonsInOrderThenOnes()
    {
        foreach (Keys k in new[] { Keys.Z, Keys.Right, Keys.NumPad6, Keys.NumPad5 }) Module1.KeyChanged(k, true);
        Module1.bgw(0x4016, 1);
        // While 1 is the last value written, repeated reads give the same 0x41, so the low bit
        // stays on Z's state and does not advance.
        Assert.Equal(0x41, Module1.bgx(0x4016));
        Assert.Equal(0x41, Module1.bgx(0x4016));
        Module1.bgw(0x4016, 0);
        // Z is released after the 0 write, yet p1 still begins with 1, because the bits were
        // latched by that write. After eight bits each port returns 1s, which is why both strings
        // end in "11".
        Module1.KeyChanged(Keys.Z, false);
        string p1 = "", p2 = "";
        for (int i = 0; i < 10; i++) { p1 += Module1.bgx(0x4016) & 1; p2 += Module1.bgx(0x4017) & 1; }
        Assert.Equal("1000000111", p1);
        Assert.Equal("0100100011", p2);
        // A fresh strobe picks up Z's release, leaving only Right in bit 7, which gives 0x80.
        Assert.Equal(0x80, Pad(0x4016, 8));
    }

    [Theory]
    [InlineData(Keys.S, 0x4016, 3)]
    [InlineData(Keys.Up, 0x4016, 4)]
    [InlineData(Keys.NumPad1, 0x4017, 6)]
    [InlineData(Keys.Enter, 0x4017, 3)]
    public void DefaultKeySetsItsButton(Keys key, ushort port, int bit)
    {
        // Each default key sets one bit on its port while held and none after release. For
        // example, NumPad1 gives 1 << 6 = 0x40 on 0x4017.
        Module1.KeyChanged(key, true);
        Assert.Equal(1 << bit, Pad(port));
        Module1.KeyChanged(key, false);
        Assert.Equal(0, Pad(port));
    }

    [Fact]
    public void RewindAndFastForwardFollowEntries8And9()
    {
        Module1.KeyChanged(Keys.PageDown, true);
        Module1.KeyChanged(Keys.Divide, true);
        // InputFrame must run before RewindHeld and speedFactor reflect the held keys, and again
        // after release before they drop back.
        Module1.InputFrame();
        Assert.True(Module1.RewindHeld());
        Assert.Equal(2.0, Module1.speedFactor);
        Module1.KeyChanged(Keys.PageDown, false);
        Module1.KeyChanged(Keys.Divide, false);
        Module1.InputFrame();
        Assert.False(Module1.RewindHeld());
        Assert.Equal(1.0, Module1.speedFactor);
    }

    [Fact]
    public void VirtualJoystickButtonAndAxisSetBitsAndRecord()
    {
        Assert.Equal(0, SDL_InitSubSystem(Module1.SDL_INIT_JOYSTICK));
        // Type 1 with 2 axes, 10 buttons and no hats. The assertion expects it to be the first
        // device.
        int device = SDL_JoystickAttachVirtual(1, 2, 10, 0);
        Assert.Equal(0, device);
        SDL_Joystick* js = Module1.SDL_JoystickOpen(device);
        Module1.brn(device, js);
        SDL_JoystickSetVirtualButton(js, 7, 1);
        SDL_JoystickSetVirtualAxis(js, 0, -30000);
        SDL_JoystickSetVirtualAxis(js, 1, 10000);
        Module1.InputFrame();
        // Button 7 with axis 0 at -30000 and axis 1 at 10000 gives 0x48, which is bits 3 and 6.
        Assert.Equal(0x48, Pad(0x4016));

        Module1.StartRecording(2, 0);
        Module1.InputFrame();
        SDL_JoystickSetVirtualButton(js, 3, 1);
        Module1.InputFrame();
        SDL_JoystickSetVirtualAxis(js, 1, 30000);
        Module1.InputFrame();
        // After three InputFrame calls the recording cursor stands at 2. These arrays pin the
        // values stored at offsets 0, 40, 80 and 120 of config 1.
        Assert.Equal(new[] { 3, 1, 0 }, new[] { Entry(1, 0, 0), Entry(1, 40, 0), Entry(1, 120, 0) });
        Assert.Equal(new[] { 1, 2, 1, 0 }, new[] { Entry(1, 0, 1), Entry(1, 40, 1), Entry(1, 80, 1), Entry(1, 120, 1) });
        Assert.Equal(2, Module1.assignInput->entry);
        // Detached so a later test can attach its own device at index 0.
        SDL_JoystickDetachVirtual(device);
    }

    [Fact]
    public void RecordingStoresEachKeyInTurnAndResetRestoresDefaults()
    {
        Module1.ShowInputWindow();
        Label label = Module1.btv(Module1.inputLabel);
        Module1.StartRecording(1, 1);
        Assert.Equal("Player 2: press key for A", label.Text);
        // Q is stored as 20 in entry 0, and the prompt moves on to B.
        Module1.InputWindowKeyDown(null, new KeyEventArgs(Keys.Q));
        Assert.Equal(20, Entry(2, 0, 0));
        Assert.Equal("Player 2: press key for B", label.Text);
        // D1 to D9 fill entries 1 to 9. The last, D9, is stored as 38, and the label is hidden
        // once all ten are recorded.
        for (int i = 1; i < 10; i++) Module1.InputWindowKeyDown(null, new KeyEventArgs(Keys.D1 + i - 1));
        Assert.Equal(38, Entry(2, 0, 9));
        Assert.False(label.Visible);
        Module1.KeyChanged(Keys.Q, true);
        // Q now drives bit 0 of 0x4017, the entry recorded first.
        Assert.Equal(1, Pad(0x4017));

        // The reset button puts 92 back in entry 0, so Q, though still held, no longer sets any
        // bit.
        Module1.inputForm.Controls.OfType<Button>().Single(b => b.Text == "Reset to defaults").PerformClick();
        Assert.Equal(92, Entry(2, 0, 0));
        Assert.Equal(0, Pad(0x4017));
        Module1.inputForm.Close();
    }
}
