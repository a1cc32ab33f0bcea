using System;
using System.Windows.Forms;
using Conntendo;

/// <summary>
/// Controllers: key and joystick state into $4016/$4017, and the input window.
/// </summary>
unsafe partial class Module1
{
    internal const int DeadZone = 16000;
    internal static readonly string[] inputNames = { "A", "B", "Select", "Start", "Up", "Down", "Left", "Right", "Rewind", "Fast forward" };

    /// <summary>Opened joysticks by device index; device 0 serves player 1, device 1 player 2.</summary>
    internal static SDL_Joystick*[] joysticks = new SDL_Joystick*[2];
    /// <summary>Per player a keyboard then a joystick InputConfig: player 1 at [0], [1], player 2 at [2], [3].</summary>
    internal static Joypad.InputConfig* inputConfig = InputDefaults((Joypad.InputConfig*)calloc(1, (uint)(sizeof(Joypad.InputConfig) * 4)));
    /// <summary>Key state by SDL scancode, filled by KeyChanged: SDL sees no keys on the embedded window.</summary>
    internal static byte* keyState = (byte*)calloc(1, 512);
    internal static Joypad.AssignInput* assignInput = bqu((Joypad.AssignInput*)calloc(1, (uint)sizeof(Joypad.AssignInput)));
    internal static mh* inputLabel = btz((mh*)calloc(1, (uint)sizeof(mh)));
    internal static ConnForm inputForm;
    internal static bool padStrobe;
    internal static byte[] padBits = new byte[2], padReads = new byte[2];
    /// <summary>Buttons (bits 0-31) and axis directions (bit 32 + axis * 2, +1 when positive) held at the last poll while recording.</summary>
    internal static long joystickHeld;

    internal static Joypad.InputConfig* InputDefaults(Joypad.InputConfig* e) {

        for(int p = 0; p < 2; p++)
        {
            bqv(e + p * 2);
            bqv(e + p * 2 + 1);
            bqy(e + p * 2 + 1);
            if(joysticks[p] != null)
                SetDevice(e + p * 2 + 1, p);
        }
        bqw(e);
        bqx(e + 2);
        return e;

    }

    internal static void SetDevice(Joypad.InputConfig* e, int deviceIndex) {

        for(int i = 0; i < 10; i++)
            *(int*)((byte*)e + 120 + i * 4) = deviceIndex;

    }

    internal static void brn(int deviceIndex, SDL_Joystick* joystick) {

        if(deviceIndex > 1)
            return;
        // SDL ignores joysticks while none of its windows has focus, and the embedded screen never has it.
        SDL_SetHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
        joysticks[deviceIndex] = joystick;
        SetDevice(inputConfig + deviceIndex * 2 + 1, deviceIndex);

    }

    /// <summary>
    /// A key entry (bind type 0) reads the key state; a joystick entry reads its device's button, or
    /// its axis past the dead zone in the bound direction.
    /// </summary>
    internal static bool EntryHeld(Joypad.InputConfig* e, int i) {

        int value = *(int*)((byte*)e + i * 4);
        int type = *(int*)((byte*)e + 40 + i * 4);
        int device = *(int*)((byte*)e + 120 + i * 4);
        if(type == 0)
            return brr(keyState, value);
        if(device < 0 || joysticks[device] == null)
            return false;
        if(type == (int)SDL_GameControllerBindType.SDL_CONTROLLER_BINDTYPE_AXIS)
            return SDL_JoystickGetAxis(joysticks[device], value) * *(int*)((byte*)e + 80 + i * 4) > DeadZone;
        return SDL_JoystickGetButton(joysticks[device], value) != 0;

    }

    internal static bool InputHeld(int player, int i) {

        return EntryHeld(inputConfig + player * 2, i) || EntryHeld(inputConfig + player * 2 + 1, i);

    }

    /// <summary>Latches both pads while the strobe is high and as it falls.</summary>
    internal static void brm(bool strobe) {

        if(strobe || padStrobe)
        {
            for(int p = 0; p < 2; p++)
            {
                padBits[p] = 0;
                for(int i = 0; i < 8; i++)
                    if(InputHeld(p, i))
                        padBits[p] |= (byte)(1 << i);
                padReads[p] = 0;
            }
        }
        padStrobe = strobe;

    }

    /// <summary>Shifts out A, B, Select, Start, Up, Down, Left, Right in bit 0, then 1s; the upper bits read as open bus $40.</summary>
    internal static byte brp(int port) {

        if(padStrobe)
            brm(true);
        int bit = (padReads[port] < 8) ? (padBits[port] >> padReads[port]++) & 1 : 1;
        return (byte)(0x40 | bit);

    }

    /// <summary>A key of the menu window went down or up.</summary>
    internal static void KeyChanged(Keys key, bool down) {

        keyState[Scancode(key)] = (byte)(down ? 1 : 0);

    }

    /// <summary>
    /// The SDL scancode of a key, 0 if none. WinForms gives the keypad's Enter as Enter, so Enter is
    /// KP_ENTER (player 2's Start).
    /// </summary>
    internal static int Scancode(Keys key) {

        int k = (int)(key & Keys.KeyCode);
        if(k >= (int)Keys.A && k <= (int)Keys.Z) return k - (int)Keys.A + 4;
        if(k >= (int)Keys.D1 && k <= (int)Keys.D9) return k - (int)Keys.D1 + 30;
        if(k >= (int)Keys.NumPad1 && k <= (int)Keys.NumPad9) return k - (int)Keys.NumPad1 + 89;
        if(k >= (int)Keys.F1 && k <= (int)Keys.F12) return k - (int)Keys.F1 + 58;
        switch(key & Keys.KeyCode)
        {
            case Keys.D0: return 39;
            case Keys.Enter: return 88;
            case Keys.Escape: return 41;
            case Keys.Back: return 42;
            case Keys.Tab: return 43;
            case Keys.Space: return 44;
            case Keys.Insert: return 73;
            case Keys.Home: return 74;
            case Keys.PageUp: return 75;
            case Keys.Delete: return 76;
            case Keys.End: return 77;
            case Keys.PageDown: return 78;
            case Keys.Right: return 79;
            case Keys.Left: return 80;
            case Keys.Down: return 81;
            case Keys.Up: return 82;
            case Keys.Divide: return 84;
            case Keys.Multiply: return 85;
            case Keys.Subtract: return 86;
            case Keys.Add: return 87;
            case Keys.NumPad0: return 98;
            case Keys.Decimal: return 99;
            case Keys.ControlKey: return 224;
            case Keys.ShiftKey: return 225;
            case Keys.Menu: return 226;
        }
        return 0;

    }

    /// <summary>Entry 8 of either player held: rewind.</summary>
    internal static bool RewindHeld() {

        return InputHeld(0, 8) || InputHeld(1, 8);

    }

    /// <summary>Once per pass of the emulator loop: joysticks, recording, and fast forward (entry 9) through speedFactor.</summary>
    internal static void InputFrame() {

        SDL_JoystickUpdate();
        if(assignInput->mode == 2)
            RecordJoystick();
        speedFactor = (InputHeld(0, 9) || InputHeld(1, 9)) ? 2.0 : 1.0;

    }

    /// <summary>The INPUT command: opens the input window.</summary>
    internal static void ShowInputWindow() {

        if(inputForm == null || inputForm.IsDisposed)
        {
            inputForm = new ConnForm { Text = "Input", ClientSize = new System.Drawing.Size(290, 130), KeyPreview = true };
            inputForm.KeyDown += InputWindowKeyDown;
            // Mono presses the focused button as Space comes up, even when KeyDown was handled.
            inputForm.KeyUp += (s, e) => e.Handled = true;
            inputForm.FormClosed += (s, e) => bqu(assignInput);
            InputUI row;
            for(int p = 0; p < 2; p++)
            {
                int player = p;
                bth(btg(&row), 10, 10 + p * 35);
                inputForm.Controls.Add(new Label { Text = "Player " + (p + 1), Left = row.nOff, Top = row.nTop + 5, Width = 70 });
                InputButton("Keyboard", row.nOff + 80, row.nTop, (s, e) => StartRecording(1, player));
                InputButton("Joystick", row.nOff + 180, row.nTop, (s, e) => StartRecording(2, player));
            }
            InputButton("Reset to defaults", 10, 80, (s, e) => { InputDefaults(inputConfig); bqu(assignInput); ShowAssignLabel(); }).Width = 190;
            Label label = new Label { Left = 10, Top = 110, Width = 270, Visible = false };
            inputForm.Controls.Add(label);
            btx(inputLabel, label);
        }
        inputForm.Show();
        inputForm.Activate();

    }

    internal static Button InputButton(string text, int left, int top, EventHandler click) {

        Button button = new Button { Text = text, Left = left, Top = top, Width = 90 };
        button.Click += click;
        // Arrow keys and Tab go to the window's KeyDown instead of moving the focus.
        button.PreviewKeyDown += (s, e) => e.IsInputKey = true;
        inputForm.Controls.Add(button);
        return button;

    }

    /// <summary>mode 1 records keys, 2 joystick buttons and axes, into the player's entries from 0.</summary>
    internal static void StartRecording(int mode, int player) {

        bqu(assignInput);
        assignInput->mode = mode;
        assignInput->player = player;
        joystickHeld = -1;
        ShowAssignLabel();

    }

    internal static void ShowAssignLabel() {

        Label label = btv(inputLabel);
        if(assignInput->entry == 10)
            bqu(assignInput);
        label.Visible = assignInput->mode != 0;
        label.Text = "Player " + (assignInput->player + 1) + ": press " + (assignInput->mode == 1 ? "key" : "button") + " for " + inputNames[assignInput->entry];

    }

    internal static void StoreBinding(int value, int type, int dir) {

        int p = assignInput->player, i = assignInput->entry;
        byte* e = (byte*)(inputConfig + p * 2 + assignInput->mode - 1);
        *(int*)(e + i * 4) = value;
        *(int*)(e + 40 + i * 4) = type;
        *(int*)(e + 80 + i * 4) = dir;
        *(int*)(e + 120 + i * 4) = (type == 0) ? -1 : p;
        assignInput->entry = i + 1;
        ShowAssignLabel();

    }

    internal static void InputWindowKeyDown(object sender, KeyEventArgs e) {

        int scancode = Scancode(e.KeyCode);
        if(assignInput->mode != 1 || scancode == 0)
            return;
        StoreBinding(scancode, 0, 0);
        e.Handled = e.SuppressKeyPress = true;

    }

    /// <summary>Stores the first button or axis direction that went down since the last poll.</summary>
    internal static void RecordJoystick() {

        SDL_Joystick* joystick = joysticks[assignInput->player];
        if(joystick == null)
            return;
        long held = 0;
        for(int b = 0; b < SDL_JoystickNumButtons(joystick); b++)
            if(SDL_JoystickGetButton(joystick, b) != 0)
                held |= 1L << b;
        for(int a = 0; a < SDL_JoystickNumAxes(joystick); a++)
        {
            int v = SDL_JoystickGetAxis(joystick, a);
            if(v < -DeadZone) held |= 1L << (32 + a * 2);
            if(v > DeadZone) held |= 1L << (33 + a * 2);
        }
        long pressed = held & ~joystickHeld;
        joystickHeld = held;
        if(pressed == 0)
            return;
        int bit = 0;
        while(((pressed >> bit) & 1) == 0)
            bit++;
        if(bit < 32)
            StoreBinding(bit, (int)SDL_GameControllerBindType.SDL_CONTROLLER_BINDTYPE_BUTTON, 0);
        else
            StoreBinding((bit - 32) / 2, (int)SDL_GameControllerBindType.SDL_CONTROLLER_BINDTYPE_AXIS, (bit % 2 == 0) ? -1 : 1);

    }
}
