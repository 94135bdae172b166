// Runs the mod over a stand-in scene, doing the host's part. With "lobby", a Fusion lobby is
// open and a remote player watches too, publishing a freeze of his own.
using CoilHead.Example;
using LabFusion.Player;
using UnityEngine;
using Object = UnityEngine.Object;

bool lobby = args.Contains("lobby");
var scene = Scene.Build();
var mod = Scene.Load();
scene.Walk = new(.2f, 0, 0);
LabFusion.Entities.NetworkPlayer? remote = null;
if (lobby) { scene.OpenLobby(); remote = scene.AddRemote(new(-1.5f, 0, 3)); }
scene.Frame(mod);
// Players, then NPCs, then Both.
Scene.Enable(lobby ? 2 : 1);

string token = Guid.NewGuid().ToString("N");
long sequence = 0;
double start = Time.realtimeSinceStartupAsDouble, nextWrite = 0;
for (int second = 1; second <= 45; second++)
{
    for (int frame = 0; frame < 90; frame++)
    {
        double now = Time.realtimeSinceStartupAsDouble, elapsed = now - start;
        if (elapsed >= 8 && elapsed < 8 + Scene.Step) { Console.WriteLine("-- the NPC turns away"); scene.TurnNpcAway(); }
        // The remote player stays frozen for his first 12 seconds, renewing as RemoteFreeze.Publish does.
        if (remote != null && now >= nextWrite)
        {
            remote.PlayerID!.Metadata!.Metadata.TrySetMetadata("MannequinMod.Pose.v1", elapsed < 12 ? $"F|{token}|{++sequence}|12" : "R");
            nextWrite = now + .4;
        }
        scene.Frame(mod);
    }
    var hud = Object.FindObjectsOfType<UnityEngine.UI.Text>().FirstOrDefault();
    Console.WriteLine($"{second,2}s  {Scene.Status,-40} HUD {(hud != null ? hud.text : "hidden"),-6} pelvis {scene.Rig.physicsRig.m_pelvis.position}  outline draws {Graphics.Draws.Count}");
    if (remote != null)
        Console.WriteLine($"     published {string.Join(", ", LocalPlayer.Metadata!.Metadata.Values.Values)}  remote pelvis {remote.RigRefs!.RigManager!.physicsRig.m_pelvis.position}");
}
mod.OnDeinitializeMelon();
