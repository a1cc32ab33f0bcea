using System;
using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices { class ModuleInitializerAttribute : Attribute { } }

/// <summary>Stops SDL's threads (audio, joysticks) before the runner unloads the libraries under them.</summary>
static class SdlShutdown
{
    [ModuleInitializer]
    internal static void Register() => AppDomain.CurrentDomain.DomainUnload += (s, e) => Module1.SDL_Quit();
}
