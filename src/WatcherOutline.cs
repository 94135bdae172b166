using Il2CppSLZ.Marrow.AI;
using LabFusion.Entities;
using MelonLoader;
using UnityEngine;

namespace CoilHead;

/// <summary>
/// Draws each watcher's silhouette, a player's avatar or an NPC's body, in the chosen colour on
/// the layer the headset camera renders. A target is kept while its root stays the same.
/// </summary>
internal sealed class WatcherOutline : IDisposable
{
    private readonly PlayerSilhouetteRenderer _renderer = new(message => MelonLogger.Warning(message));
    private Dictionary<Transform, SilhouetteTarget> _targets = new(), _drawn = new();

    internal void Draw(List<NetworkPlayer> players, List<AIBrain> npcs, Transform? head, Color color)
    {
        var camera = HeadsetView.Camera();
        if (head == null || camera == null) return;
        int layer = HeadsetView.VisibleLayer(camera.cullingMask);
        if (layer < 0) return;
        float now = Time.unscaledTime;
        _renderer.BeginFrame(now);
        foreach (var player in players)
        {
            var avatar = player.RigRefs?.RigManager?.avatar;
            if (avatar != null) Draw(now, avatar.transform, layer, color);
        }
        foreach (var npc in npcs) if (npc != null) Draw(now, npc.transform, layer, color);
        // Targets not drawn this frame are dropped, so a departed watcher's root is not kept.
        (_targets, _drawn) = (_drawn, _targets); _drawn.Clear();
    }

    private void Draw(float now, Transform root, int layer, Color color)
    {
        if (!_targets.TryGetValue(root, out var target)) target = new(root);
        _drawn[root] = target;
        _renderer.Draw(now, target, true, color.a, layer, color);
    }

    internal void Clear() { _renderer.Reset(); _targets.Clear(); _drawn.Clear(); }
    public void Dispose() { Clear(); _renderer.Dispose(); }
}
