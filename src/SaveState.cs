using System;

/// <summary>
/// Save states and the rewind history.
/// </summary>
unsafe partial class Module1
{
    internal static bool bCurrentlyRewinding, bReachedEndOfRewind;
    internal static int currentRewindFrame, validRewindFrameCount;

    internal static void bpy() => throw new NotImplementedException();
    /// <summary>The SAVE command.</summary>
    internal static void SaveStateCommand() => throw new NotImplementedException();
    /// <summary>The LOAD command.</summary>
    internal static void LoadStateCommand() => throw new NotImplementedException();
}
