// Stand-in for the Unity engine: attaches physics, animation, audio and particles to the frame loop.
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class ExtrasHooks
    {
        [ModuleInitializer]
        internal static void Attach()
        {
            EngineLoop.FixedStepHooks += Rigidbody.Step;
            EngineLoop.FrameHooks += Animation.Tick;
            EngineLoop.FrameHooks += AudioSource.Tick;
            EngineLoop.FrameHooks += ParticleSystem.Tick;
        }
    }
}
