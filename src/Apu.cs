using System;

/// <summary>
/// Sound: the APU's registers, its frames and the SDL audio device.
/// </summary>
unsafe partial class Module1
{
    /// <summary>
    /// The APU and its Blip_Buffer, the audio device (0: silent) and the last frame's samples.
    /// </summary>
    internal static Nes_Apu* apu;
    internal static Blip_Buffer* apuBuffer;
    internal static uint audioDevice;
    internal static short* apuSamples;
    internal static int apuSampleCount;

    /// <summary>
    /// Ends the APU frame at cycles, reads its samples into apuSamples and queues them. A frame is
    /// dropped while more than 0.2 s waits; a queue run dry first gets 2048 samples of silence, so
    /// a slow frame rate makes a rare gap rather than a short one every few frames.
    /// </summary>
    internal static void ApuEndFrame(int cycles)
    {
        NesApuEndFrame(apu, cycles);
        apuSampleCount = BlipReadSamples(apuBuffer, apuSamples, BlipSize);
        if (audioDevice == 0)
            return;
        uint queued = SDL_GetQueuedAudioSize(audioDevice);
        if (queued == 0)
        {
            short* silence = stackalloc short[2048];
            SDL_QueueAudio(audioDevice, silence, 2048 * 2);
        }
        if (queued < 44100 / 5 * 2)
            SDL_QueueAudio(audioDevice, apuSamples, (uint)apuSampleCount * 2);
    }

    internal static byte ApuWrite(int cycles, ushort address, byte val)
    {
        NesApuWrite(apu, cycles, address, val);
        return val;
    }

    internal static byte ApuRead(int cycles) => NesApuRead(apu, cycles);

    /// <summary>
    /// Sets up the APU with a 44100 Hz buffer for the 1789773 Hz clock and opens a mono S16 device;
    /// where none opens, the program is silent.
    /// </summary>
    internal static void ApuInit()
    {
        apu = (Nes_Apu*)calloc(1, (uint)sizeof(Nes_Apu));
        apuBuffer = awg((Blip_Buffer*)calloc(1, (uint)sizeof(Blip_Buffer)));
        apuSamples = (short*)calloc(1, BlipSize * 2);
        BlipSetRates(apuBuffer, 44100, 1789773);
        awl(apuBuffer, 90);
        NesApuSetup(apu, apuBuffer);
        NesApuReset(apu);
        byte* desired = stackalloc byte[64], obtained = stackalloc byte[64];
        *(int*)desired = 44100;
        *(ushort*)(desired + 4) = 0x8010;
        desired[6] = 1;
        *(ushort*)(desired + 8) = 1024;
        audioDevice = SDL_OpenAudioDevice(null, 0, desired, obtained, 0);
        SDL_PauseAudioDevice(audioDevice, 0);
    }

    internal static void ApuReset()
    {
        NesApuReset(apu);
    }

    /// <summary>The APU part of a save state; the oscillators go through avz/avy/avx/avw.</summary>
    internal static void ApuSave(apu_snapshot_t* s)
    {
        for (int i = 0; i < 0x14; i++)
            s->w40xx[i] = ApuOsc(apu, i >> 2)->regs[i & 3];
        s->w4015 = apu->w4015;
        s->w4017 = apu->w4017;
        s->delay = (ushort)(apu->frame_time - apu->last_time);
        s->step = (byte)apu->frame_step;
        s->irq_flag = apu->irq_flag;
        avz(&s->square1, &apu->square1);
        avz(&s->square2, &apu->square2);
        avy(&s->triangle, &apu->triangle);
        ((byte*)&s->triangle)[3] = (byte)apu->triangle.phase;
        avx(&s->noise, &apu->noise);
        avw(&s->dmc, &apu->dmc);
        s->noise_shift = (ushort)apu->noise.shift;
    }

    internal static void ApuLoad(apu_snapshot_t* s)
    {
        for (int i = 0; i < 0x14; i++)
            ApuOsc(apu, i >> 2)->regs[i & 3] = s->w40xx[i];
        apu->w4015 = s->w4015;
        apu->w4017 = s->w4017;
        apu->frame_time = apu->last_time + s->delay;
        apu->frame_step = s->step;
        apu->irq_flag = s->irq_flag;
        avv(&s->square1, &apu->square1);
        avv(&s->square2, &apu->square2);
        avu(&s->triangle, &apu->triangle);
        apu->triangle.phase = ((byte*)&s->triangle)[3] & 31;
        avt(&s->noise, &apu->noise);
        avs(&s->dmc, &apu->dmc);
        apu->noise.shift = s->noise_shift;
    }
}
