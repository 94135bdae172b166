/*
 * Supplies a shader: off Android it is Shader.Find of the fallback name, while on Android the
 * first request loads one from an asset bundle embedded in the assembly and keeps it. A failed
 * load is recorded in Status and logged, after which requests fall back to Shader.Find. Dispose
 * unloads the bundle and resets state, so the next request loads again.
 */
using MelonLoader;
using System.IO;
using UnityEngine;

namespace CoilHead;

internal static class QuestVisuals
{
    internal const string ResourceName = "CoilHead.Assets.coilhead-shaders-android.bundle";
    private static AssetBundle? _bundle;
    private static Shader? _shader;
    private static bool _attempted;

    internal static bool Standalone =>
        Application.platform == RuntimePlatform.Android;

    internal static string Status { get; private set; } = "Not requested";

    internal static Shader? Find(string fallback)
    {
        if (!Standalone) return Shader.Find(fallback);
        if (!_attempted) Load();
        return _shader != null ? _shader : Shader.Find(fallback);
    }

    private static void Load()
    {
        // Set first, so a failed load isn't retried until Dispose.
        _attempted = true;
        try
        {
            using var stream = typeof(QuestVisuals).Assembly.GetManifestResourceStream(ResourceName);
            // Rejects an empty stream or one over 8 MiB before allocating its buffer.
            if (stream == null || stream.Length <= 0 || stream.Length > 8 * 1024 * 1024)
                throw new InvalidDataException("Embedded Android shader is missing or invalid");
            using MemoryStream ms = new((int)stream.Length);
            stream.CopyTo(ms);
            _bundle = AssetBundle.LoadFromMemory(ms.ToArray());
            _shader = _bundle != null
                ? _bundle.LoadAsset<Shader>(
                    "assets/echolocation/shaders/echovertexcolor.shader")
                : null;
            // A shader the device reports as unsupported counts as a failure, so the fallback is
            // used.
            if (_shader == null || !_shader.isSupported)
                throw new InvalidDataException("Android stereo shader is unsupported");
            Status = "Embedded Android stereo shader loaded";
        }
        catch (Exception ex)
        {
            _shader = null;
            try { ReleaseBundle(); } catch { }
            Status = "Android shader fallback: " + ex.GetBaseException().Message;
            MelonLogger.Warning(Status);
        }
    }

    private static void ReleaseBundle()
    {
        AssetBundle? bundle = _bundle;
        _bundle = null;
        if (bundle != null) bundle.Unload(true);
    }

    internal static void Dispose()
    {
        try { ReleaseBundle(); }
        finally { _shader = null; _attempted = false; Status = "Not requested"; }
    }
}
