using CoilHead.Example;
using MelonLoader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CoilHead.Tests;

/// <summary>Each test starts from fresh preferences and a fresh scene, with the mod loaded as the
/// host loads it and its menu built by a first frame. Log lines are captured.</summary>
public abstract class Host : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new();
    protected readonly Scene Scene;
    protected MelonMod Mod;

    protected Host()
    {
        if (Directory.Exists("UserData")) Directory.Delete("UserData", true);
        Console.SetOut(_log);
        UnityEngine.Application.onBeforeRender = null;
        Scene = Scene.Build();
        Mod = Scene.Load();
        Scene.Frame(Mod);
    }

    protected string Log => _log.ToString();
    protected void Run(double seconds) => Scene.Run(Mod, seconds);
    protected static void Near(UnityEngine.Vector3 expected, UnityEngine.Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"{expected} != {actual}");
    protected const int NPCs = 1, Both = 2;

    public void Dispose() { Mod.OnDeinitializeMelon(); Console.SetOut(_console); }
}
