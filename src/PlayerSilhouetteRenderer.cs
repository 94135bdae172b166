/*
 * Draws see-through tinted silhouettes of a watcher's body by copying each renderer's mesh into a
 * cached snapshot and passing it to Graphics.DrawMesh with an alpha-blended material set to ignore
 * depth. BeginFrame must run each frame before Draw: it resets the per-frame bake and draw
 * budgets, retries creating the material, and every half second drops stale cache entries. Draw
 * walks up to eight renderers of a SilhouetteTarget, rebaking skinned meshes on a timer and
 * copying static meshes once. In scan mode it freezes the snapshot and matrix taken at the latest
 * scan time. The cache is capped by entry count and total vertices, evicting the least recently
 * seen entry first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace CoilHead;

/// <summary>A watcher's renderers under one root, drawn in turn from NextMesh.</summary>
internal sealed class SilhouetteTarget
{
    /// <summary>
    /// The true argument collects inactive children too, so renderers that are switched on later
    /// are already in the list; Draw filters them each frame.
    /// </summary>
    internal SilhouetteTarget(Transform root) { AvatarRoot = root; Renderers = root.GetComponentsInChildren<Renderer>(true); }
    internal Transform AvatarRoot { get; }
    internal Renderer[] Renderers { get; }
    /// <summary>
    /// Where Draw starts its walk; it moves only after a bake, so the next frame's single bake goes
    /// to the following renderer.
    /// </summary>
    internal int NextMesh;
    internal bool Alive => AvatarRoot != null && AvatarRoot.gameObject.activeInHierarchy;
}

internal sealed class PlayerSilhouetteRenderer : IDisposable
{
    private const int MaxMeshVertices = 120_000, MaxCachedVertices = 1_000_000;
    private readonly Action<string> _warning;
    private Material? _material;
    private MaterialPropertyBlock? _block;
    private Mesh? _voiceMarker;
    /// <summary>
    /// Per-frame budgets refilled by BeginFrame: one new bake, 96 draw calls and 120,000 baked
    /// vertices shared by all targets.
    /// </summary>
    private int _bakes, _draws, _attempts, _bakeVertices, _cachedVertices;
    private float _now, _nextAttempt, _nextCleanup, _nextWarning;
    private bool _disposed;

    internal bool Ready => !_disposed && _material is not null;

    private sealed class CachedMesh
    {
        internal Renderer Renderer = null!;
        internal Mesh Source = null!, Mesh = null!;
        internal Transform AvatarRoot = null!;
        internal Transform? RootBone;
        internal Vector3 BakedScale;
        internal bool HasSnapshot;
        internal int Vertices;
        internal Il2CppStructArray<Color>? White;
        /// <summary>
        /// Starts at negative infinity so the first finite scan time always counts as newer.
        /// </summary>
        internal float NextBake, LastSeen, ScanTime = float.NegativeInfinity;
        internal Matrix4x4 ScanMatrix;
        internal bool HasScanMatrix;
    }

    private readonly Dictionary<int, CachedMesh> _meshes = new();
    private readonly List<int> _expired = new();
    internal PlayerSilhouetteRenderer(Action<string> warning) => _warning = warning;

    internal void BeginFrame(float now)
    {
        // Budgets are refilled even when disposed; Draw still returns early in that case.
        _now = now; _bakes = 1; _draws = 96; _bakeVertices = MaxMeshVertices;
        if (_disposed) return;
        EnsureMaterial();
        if (now < _nextCleanup) return;
        // Keys are gathered first because removing from a Dictionary while enumerating it throws.
        // An entry goes once its renderer is destroyed or unseen for more than 12 seconds.
        _nextCleanup = now + 0.5f; _expired.Clear();
        foreach (var item in _meshes)
            if (item.Value.Renderer == null || now - item.Value.LastSeen > 12f) _expired.Add(item.Key);
        foreach (int key in _expired) Remove(key);
    }

    internal void Draw(float now, SilhouetteTarget target, bool visible, float alpha, int layer, Color color,
        bool forceRed = false, float scanTime = float.NaN, float voiceGlow = 0f)
    {
        if (_disposed || _material == null || !target.Alive || alpha < 0.01f) return;
        var drawColor = color;
        if (voiceGlow > 0f)
        {
            // Blends toward near-white by up to 60 percent: voiceGlow 0.5 gives 0.5 × 0.6 = 30
            // percent.
            drawColor = Color.Lerp(drawColor, new Color(1f, 1f, .95f, alpha), Mathf.Clamp01(voiceGlow) * 0.6f);
        }
        // One block is shared by every submesh drawn for this target in this call.
        _block!.Clear(); _block.SetColor("_Color", drawColor);
        int count = Math.Min(target.Renderers.Length, 8), remaining = 64;
        // Walks renderers round-robin from NextMesh: with 5 renderers and NextMesh 3 the order is
        // 3, 4, 0, 1, 2.
        int first = count > 0 ? target.NextMesh % count : 0;
        for (int offset = 0; offset < count; offset++)
        {
            if (remaining <= 0 || _draws <= 0) break;
            int index = (first + offset) % count;
            var renderer = target.Renderers[index];
            try {
                // A renderer is skipped when it is disabled, inactive, or no longer under the
                // avatar root.
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy ||
                    renderer.transform != target.AvatarRoot && !renderer.transform.IsChildOf(target.AvatarRoot)) continue;
                var skinned = renderer.TryCast<SkinnedMeshRenderer>();
                var source = skinned != null ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
                if (source == null || source.vertexCount == 0 || source.vertexCount > MaxMeshVertices) continue;
                int sourceVertices = source.vertexCount;
                int key = renderer.GetInstanceID();
                var rootBone = skinned != null ? skinned.rootBone : null;
                var drawScale = skinned != null ? skinned.transform.lossyScale : Vector3.one;
                if (!EchoMeshSpace.SameScale(drawScale, drawScale)) continue;

                _meshes.TryGetValue(key, out var cached);
                // The cache is keyed by renderer instance ID, so a changed mesh, root, root bone
                // or vertex count makes the snapshot invalid and it is discarded.
                bool sameSource = cached != null && cached.Renderer == renderer && cached.Source == source
                    && cached.AvatarRoot == target.AvatarRoot && cached.RootBone == rootBone && cached.Vertices == sourceVertices;
                if (cached != null && !sameSource) { Remove(key); cached = null; }
                if (cached == null)
                {
                    // A new entry is made only while this frame's bake budget remains; otherwise a
                    // later frame tries again.
                    if (_bakes <= 0 || sourceVertices > _bakeVertices) continue;
                    while (_meshes.Count >= 128 || _cachedVertices + sourceVertices > MaxCachedVertices) EvictOldest();
                    cached = new CachedMesh { Renderer = renderer, Source = source, AvatarRoot = target.AvatarRoot, RootBone = rootBone, Vertices = sourceVertices,
                        Mesh = new Mesh { name = "CoilHead.WatcherSilhouette", hideFlags = HideFlags.HideAndDontSave } };
                    _meshes[key] = cached; _cachedVertices += sourceVertices;
                }
                cached.LastSeen = now;
                bool hasScan = float.IsFinite(scanTime);
                bool scanNewer = hasScan && scanTime > cached.ScanTime;
                bool scaleChanged = skinned != null && cached.HasSnapshot && !EchoMeshSpace.SameScale(cached.BakedScale, drawScale), baked = false;
                // Bakes only when not scanning or when the scan is newer than the one kept, and
                // only when the timer is due or a skinned mesh's scale changed.
                if ((!hasScan || scanNewer) && (now >= cached.NextBake || scaleChanged) && _bakes > 0 && sourceVertices <= _bakeVertices)
                {
                    _bakes--; _bakeVertices -= sourceVertices; target.NextMesh = (index + 1) % count;
                    // Clearing the flag first means a bake that throws leaves no snapshot to draw,
                    // and the NextBake set beside it delays the retry by 0.2 seconds.
                    cached.HasSnapshot = false;
                    cached.NextBake = now + 0.2f;
                    if (skinned != null) skinned.BakeMesh(cached.Mesh, true);
                    else {
                        // A static mesh is copied whole instead of baked. Its NextBake becomes
                        // infinite, so it is copied only once per cache entry.
                        UnityEngine.Object.Destroy(cached.Mesh);
                        cached.Mesh = UnityEngine.Object.Instantiate(source);
                        cached.Mesh.hideFlags = HideFlags.HideAndDontSave;
                    }
                    cached.Mesh.RecalculateBounds();
                    int vc = cached.Mesh.vertexCount;
                    // All-white vertex colors let the material color alone tint the mesh. The
                    // array is reused while the vertex count stays the same.
                    if (cached.White == null || cached.White.Length != vc)
                    { cached.White = new Il2CppStructArray<Color>(vc); for (int c = 0; c < vc; c++) cached.White[c] = Color.white; }
                    cached.Mesh.SetColors(cached.White);
                    cached.BakedScale = drawScale;
                    cached.HasSnapshot = baked = true;
                    cached.NextBake = skinned != null
                        ? now + (sourceVertices > MaxMeshVertices ? 0.35f : 0.2f)
                        : float.PositiveInfinity;
                }
                // Outside scan mode, a skinned snapshot baked at another scale is not drawn, since
                // it would appear at the wrong size.
                if (!cached.HasSnapshot || cached.Mesh.vertexCount == 0 ||
                    !hasScan && skinned != null && !EchoMeshSpace.SameScale(cached.BakedScale, drawScale)) continue;
                Matrix4x4 matrix;
                // An older or equal scan reuses the stored matrix, so the frozen snapshot stays
                // where it was captured.
                if (hasScan && !scanNewer && cached.HasScanMatrix) matrix = cached.ScanMatrix;
                else if (!EchoMeshSpace.TryGetDrawMatrix(renderer, skinned, cached.Mesh, out matrix))
                {
                    if (now >= _nextWarning) { _nextWarning = now + 10f; _warning("Skipped an invalid or oversized watcher mesh snapshot."); }
                    continue;
                }
                // A scan is kept only once the snapshot shows it; until then the bake is retried.
                if (scanNewer && (baked || skinned == null)) { cached.ScanTime = scanTime; cached.ScanMatrix = matrix; cached.HasScanMatrix = true; }
                // Each submesh costs one call against both the global and the per-target budget.
                for (int s = 0; s < cached.Mesh.subMeshCount; s++)
                {
                    if (remaining <= 0 || _draws <= 0) break;
                    Graphics.DrawMesh(cached.Mesh, matrix, _material, layer, null, s, _block,
                        UnityEngine.Rendering.ShadowCastingMode.Off, false, null, UnityEngine.Rendering.LightProbeUsage.Off, null);
                    _draws--; remaining--;
                }
            } catch (Exception e) {
                if (now >= _nextWarning) { _nextWarning = now + 10f; _warning($"Player echo mesh: {e.Message}"); }
            }
        }
    }

    private void EnsureMaterial()
    {
        // Retries every 2 seconds for the first five attempts and every 10 seconds from the sixth.
        if (_material != null || _now < _nextAttempt) return;
        _attempts++;
        _nextAttempt = _now + (_attempts >= 6 ? 10f : 2f);
        foreach (string name in new[] { "Hidden/Internal-Colored", "GUI/Text Shader" })
        {
            var shader = QuestVisuals.Find(name);
            if (shader == null || !shader.isSupported) continue;
            var candidate = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, renderQueue = 5_000 };
            // Internal-Colored is rejected without depth properties to set. The GUI text shader is
            // accepted without them.
            if (name == "Hidden/Internal-Colored" && (!candidate.HasProperty("_ZTest") || !candidate.HasProperty("_ZWrite")))
            { UnityEngine.Object.Destroy(candidate); continue; }
            if (candidate.HasProperty("_Color")) candidate.SetColor("_Color", Color.white);
            if (candidate.HasProperty("_MainTex")) candidate.SetTexture("_MainTex", Texture2D.whiteTexture);
            // With ZTest Always, no depth writes, no culling, alpha blending and render queue
            // 5000, silhouettes show through walls.
            Set(candidate, "_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            Set(candidate, "_ZWrite", 0); Set(candidate, "_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            Set(candidate, "_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            Set(candidate, "_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _material = candidate; _block = new MaterialPropertyBlock();
            return;
        }
        // Warns only on the first and sixth failed attempts to avoid log spam.
        if (_attempts == 1 || _attempts == 6) _warning("Player echo highlight shader unavailable.");
    }

    private void EvictOldest()
    {
        int key = 0; float oldest = float.PositiveInfinity;
        // If entries tie, the first one found is evicted.
        foreach (var item in _meshes) if (item.Value.LastSeen < oldest) { oldest = item.Value.LastSeen; key = item.Key; }
        Remove(key);
    }

    private void Remove(int key)
    {
        if (!_meshes.TryGetValue(key, out var cached)) return;
        if (cached.Mesh != null) UnityEngine.Object.Destroy(cached.Mesh);
        // Keeps the running vertex total in step with the cache, which the eviction loop in Draw
        // depends on.
        _cachedVertices -= cached.Vertices; _meshes.Remove(key);
    }

    internal void Reset()
    {
        foreach (var cached in _meshes.Values) if (cached.Mesh != null) UnityEngine.Object.Destroy(cached.Mesh);
        // Zeroing the attempt state lets EnsureMaterial retry at once. An existing material is
        // kept.
        _meshes.Clear(); _cachedVertices = 0; _attempts = 0; _nextAttempt = 0f; _nextCleanup = 0f;
        if (_voiceMarker != null) UnityEngine.Object.Destroy(_voiceMarker);
        _voiceMarker = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Once disposed, BeginFrame stops before material setup and Draw returns at once.
        _disposed = true; Reset();
        if (_material != null) UnityEngine.Object.Destroy(_material);
        _material = null; _block = null;
    }

    private static void Set(Material material, string name, int value)
    { if (material.HasProperty(name)) material.SetInt(name, value); }
}
