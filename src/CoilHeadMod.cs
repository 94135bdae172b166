/*
 * Runs a freeze-while-watched mode for the local player and shows its countdown in the headset.
 * Each update it reads the disable gesture, builds the menu once, resets on rig or avatar changes,
 * and collects watchers (networked players, NPCs or both, per the chosen mode). It feeds whether
 * anyone is watching into the timer and captures, renews or releases the rig pose from the timer's
 * frozen state. It then publishes the freeze state to peers and refreshes the status line.
 * FixedUpdate and LateUpdate reapply the held pose, and LateUpdate also draws the HUD and
 * outlines; Reset clears all shared state, and update exceptions go through Fail, which turns the
 * mode off.
 */
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using MelonLoader;
using LabFusion.Entities;
using LabFusion.Network;
using UnityEngine;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow;
using System;
using System.Collections.Generic;

[assembly: MelonInfo(typeof(CoilHead.CoilHeadMod), "Coil Head", "1.2.7", null)]

namespace CoilHead;

public sealed class CoilHeadMod : MelonMod
{
    private static readonly Color Gold=new(1,.90f,.08f), Mint=new(.2f,1,.72f);
    private readonly WatchTimer _timer=new();
    private readonly ModSettings _settings=new();
    private readonly PoseLock _pose=new(null, message=>MelonLogger.Warning(message), true);
    private readonly List<LabFusion.Entities.NetworkPlayer> _watchers=[];
    private readonly List<Il2CppSLZ.Marrow.AI.AIBrain> _npcWatchers=[];
    private readonly NpcWatcherScanner _npcScanner=new();
    private readonly WatcherOutline _outline=new();
    private readonly WatcherScanner _scanner=new();
    private readonly DisableGesture _gesture=new();
    private readonly CountdownHud _hud=new();
    private readonly RemoteFreeze _remote=new();
    /// <summary>
    /// The two retry times are unscaled-time gates, set only after a HUD or outline failure, so a
    /// failing display is skipped for a while instead of throwing every frame.
    /// </summary>
    private ObserverMode _mode; private float _nextVisualRetry, _nextHudRetry; private Page? _menuRoot; private BoolElement? _toggle; private FunctionElement? _status; private RigManager? _rig; private Transform? _avatar;
    private bool _enabled,_wasConnected,_showHud=true,_showHighlights=true; private float _nextStatus;
    private readonly FusionPoseSupport _fusion=new();
    /// <summary>
    /// Seconds sent to peers as the current freeze's length; it is recaptured on the first frozen
    /// frame of each freeze.
    /// </summary>
    private int _freezeSegmentSeconds=20;

    public override void OnInitializeMelon()
    {
        // Settings must load before Configure, which takes its four durations from them.
        _settings.Load();
        _timer.Configure(_settings.FreezeSeconds,_settings.CooldownSeconds,_settings.LookSeconds,_settings.ReleaseSeconds);
        SightQuery.ViewAngle=_settings.ViewAngle;
        LoggerInstance.Msg("Coil Head 1.2.7 loaded [shared PC/Quest; Fusion 1.14.3 compatibility checked]. Pose-only freezing; no native rig detours.");
    }

    private void Menu()
    {
        // Called every update; the menu is built only when a BoneMenu root exists and differs from
        // the root it was last built on, so a replaced root gets a fresh page.
        if(Page.Root is null||_menuRoot==Page.Root) return;
        var root=Page.Root.CreatePage("Coil Head",Gold);
        _status=root.CreateFunction("OFF  /  COILHEAD",Color.gray,()=>{});
        _status.SetTooltip("Gold: frozen, including the release delay after sight is lost. Mint: cooldown, free to move. White: ready.");
        _toggle=root.CreateBool("Enable Coil Head",Gold,_enabled,v=>SetEnabled(v));
        _toggle.SetTooltip("Combined look time qualifies each freeze. Brief look-aways keep the same pose for the release delay; the countdown continues. No new freeze in its final 5 seconds.");
        // Reset runs before the mode changes so watchers gathered under the old mode do not count
        // toward a freeze under the new one.
        root.CreateEnum("Who can freeze you",Gold,_mode,v=>{Reset();_mode=(ObserverMode)v;});
        root.CreateFunction("Emergency release / disable",Color.red,()=>SetEnabled(false));
        var more=root.CreatePage("Settings",Mint);
        // Every settings slider resets first, then reconfigures the timer with all four current
        // values, so no partial look or freeze time carries over a change.
        more.CreateFloat("Release delay (seconds)",Color.white,_settings.ReleaseSeconds,.25f,0,5,v=>{Reset();_settings.ReleaseSeconds=v;_timer.Configure(_settings.FreezeSeconds,_settings.CooldownSeconds,_settings.LookSeconds,_settings.ReleaseSeconds);}).SetTooltip("Keep the same frozen pose after everyone looks away. Default 2s. A quick look-back keeps the hold smooth. Countdown expiry and disable always release.");
        more.CreateFloat("Look time before freezing",Color.white,_settings.LookSeconds,.25f,0,10,v=>{Reset();_settings.LookSeconds=v;_timer.Configure(_settings.FreezeSeconds,_settings.CooldownSeconds,_settings.LookSeconds,_settings.ReleaseSeconds);}).SetTooltip("Seconds of combined looks needed before each freeze. Pauses while unseen. Default 2.5s; 0 freezes instantly.");
        more.CreateInt("Freeze duration (seconds)",Color.white,_settings.FreezeSeconds,1,1,120,v=>{Reset();_settings.FreezeSeconds=v;_timer.Configure(_settings.FreezeSeconds,_settings.CooldownSeconds,_settings.LookSeconds,_settings.ReleaseSeconds);});
        more.CreateInt("Cooldown (seconds)",Color.white,_settings.CooldownSeconds,1,0,120,v=>{Reset();_settings.CooldownSeconds=v;_timer.Configure(_settings.FreezeSeconds,_settings.CooldownSeconds,_settings.LookSeconds,_settings.ReleaseSeconds);});
        more.CreateInt("View cone (degrees)",Color.white,_settings.ViewAngle,5,20,100,v=>{Reset();_settings.ViewAngle=v;SightQuery.ViewAngle=_settings.ViewAngle;}).SetTooltip("Full cone around headset forward. Lower values require a more direct look. Default: 60 degrees.");
        more.CreateEnum("Outline color",_settings.Color,_settings.ColorChoice,v=>_settings.ColorChoice=(OutlineColor)v);
        var indicators=root.CreatePage("Display & highlights",Mint);
        indicators.CreateBool("VR countdown",Color.white,_showHud,v=>{_showHud=v;if(!v)_hud.Hide();});
        indicators.CreateBool("Watcher outlines",Gold,_showHighlights,v=>{_showHighlights=v;if(!v)_outline.Clear();});
        _menuRoot=Page.Root;
    }
    private void SetEnabled(bool value)
    {
        // Enabling also passes through Reset, so a session always starts with cleared timer,
        // watchers and pose. The menu toggle is synced here because this is also reached from the
        // gesture and the emergency button.
        _enabled=false; Reset(); _enabled=value; if(_toggle!=null) _toggle.Value=value;
        LoggerInstance.Msg(value ? $"Coil Head enabled. Look time {_settings.LookSeconds}s; release delay {_settings.ReleaseSeconds}s; freeze {_settings.FreezeSeconds}s; cooldown {_settings.CooldownSeconds}s." : "Coil Head disabled; released.");
    }

    public override void OnUpdate()
    {
        // The stage string names the step in progress so Fail can report where an exception came
        // from.
        string stage="controller input";
        try
        {
        if(_enabled)
        {
            XRApi? xr=MarrowGame.xr; XRController? left=xr?.LeftController, right=xr?.RightController;
            bool controllersReady=left!=null&&right!=null&&Player.LeftController!=null&&Player.RightController!=null&&Player.LeftController.isActiveAndEnabled&&Player.RightController.isActiveAndEnabled;
            // When the controllers are not ready, the gesture still ticks, with zero triggers and
            // no buttons pressed; a true result turns the mode off.
            if(_gesture.Tick(controllersReady,controllersReady?left!.Trigger:0,controllersReady?right!.Trigger:0,controllersReady&&left!.BButton,controllersReady&&right!.BButton,Time.realtimeSinceStartupAsDouble))
                SetEnabled(false);
        }
        stage="menu"; Menu(); stage="rig setup";
        var rig=Player.RigManager;
        // A different rig or a swapped avatar transform triggers a Reset, because any captured
        // pose belongs to the old body.
        if(_rig!=rig||rig!=null&&_avatar!=rig.avatar?.transform) { Reset(); _rig=rig; _avatar=rig!=null&&rig.avatar!=null ? rig.avatar.transform : null; }
        // Joining or leaving a server clears the gaze and player-scanner caches, whose entries
        // refer to the previous session's players.
        bool connected=NetworkInfo.HasServer; if(connected!=_wasConnected) { PlayerGaze.Clear(); _scanner.Clear(); _wasConnected=connected; }
        // Active needs the mode on, a server when only players can freeze, a physics rig, avatar
        // and head, and either no health component or health above zero.
        bool active=_enabled&&(_mode!=ObserverMode.Players||connected)&&_rig!=null&&_rig.physicsRig!=null&&_avatar!=null&&Player.Head!=null&&(_rig.health==null||_rig.health.curr_Health>0);
        if(active)
        {
            stage="Fusion setup";
            if(connected) _fusion.Ensure(QuestVisuals.Standalone,InstallPcOutgoingHook,LoggerInstance.Msg,LoggerInstance.Warning);
            stage="local pose tracking"; _pose.Track(_rig!);
        }
        else _pose.StopTracking();
        // Player watchers are scanned only with a server and a mode that includes players;
        // otherwise the list and scanner cache are emptied so stale players cannot keep the freeze
        // going.
        stage="Fusion player observation"; if(active&&NetworkInfo.HasServer&&_mode!=ObserverMode.NPCs) _scanner.Scan(Time.unscaledTime,_rig!,_watchers); else { _watchers.Clear(); _scanner.Clear(); }
        stage="NPC observation";
        if(active&&_mode!=ObserverMode.Players) _npcScanner.Scan(Time.unscaledTime,_rig!,_npcWatchers);
        else { _npcWatchers.Clear(); _npcScanner.Clear(); }
        stage="freeze timing";
        int watchCount=_watchers.Count+_npcWatchers.Count;
        bool wasFrozen=_timer.Frozen;
        // Tick gets the active flag, whether anyone watches this frame, and real time, and returns
        // whether the player is frozen now.
        bool frozen=_timer.Tick(active,watchCount>0,Time.realtimeSinceStartupAsDouble);
        if(frozen)
        {
            // Preserve each freeze's remaining time for remote peers.
            if(!wasFrozen)
                _freezeSegmentSeconds=Math.Clamp((int)Math.Ceiling(_timer.FreezeRemaining),1,120);
            // The pose is captured once per freeze, with the remaining time; later frozen frames
            // only renew it.
            if(!_pose.Active) _pose.Capture(_rig!,_timer.FreezeRemaining);
            _pose.Renew();
        }
        else if(wasFrozen || _pose.Active)
            _pose.StopTracking();
        else
            _pose.Release();
        // The release reason is "unseen" when nobody watches this frame, otherwise "freeze limit",
        // meaning the timer ended a freeze that was still being watched.
        if(frozen!=wasFrozen) LoggerInstance.Msg(frozen ? $"Frozen: {_watchers.Count} player(s), {_npcWatchers.Count} NPC(s)." : $"Released: {(watchCount==0 ? "unseen":"freeze limit")}; pose callbacks cleared.");
        stage="Fusion freeze metadata";
        // Peers get a frozen state only while the mode is active on a server.
        _remote.Publish(active&&NetworkInfo.HasServer,_pose.Active,_freezeSegmentSeconds);
        _remote.Update(_rig);
        // The status text refreshes at most five times a second.
        if(Time.unscaledTime>=_nextStatus)
        {
            _nextStatus=Time.unscaledTime+.2f;
            if(_status!=null)
            {
                // The first matching state wins: off, waiting, frozen, cooldown, countdown, look
                // time, then ready.
                _status.ElementName = !_enabled ? "OFF  /  COILHEAD" : !active ? "WAITING  /  PLAYER OR LOBBY" : _pose.Active ? $"FROZEN  /  {_timer.FreezeRemaining:F1}s  /  {watchCount} watching" : _timer.CooldownRemaining>0 ? $"FREE TO MOVE  /  {_timer.CooldownRemaining:F1}s" : _timer.CountdownActive ? $"FREE  /  COUNTDOWN {_timer.FreezeRemaining:F1}s" : _timer.LookElapsed>0 || watchCount>0 ? $"LOOK TIME  /  {_timer.LookElapsed:F2} / {_timer.LookSeconds:F2}s" : "READY  /  UNSEEN";
                _status.ElementColor = !_enabled ? Color.gray : _pose.Active ? Gold : _timer.CooldownRemaining>0 ? Mint : Color.white;
            }
        }
        }catch(Exception ex){Fail(ex,stage);}
    }

    private void InstallPcOutgoingHook()
    {
        // Passed to the Fusion setup as its hook installer. It finds
        // RigPose.ReadSkeleton(RigSkeleton) and patches it with PoseLock's AfterReadSkeleton as a
        // Harmony postfix, throwing if either method is not found.
        var target=AccessTools.Method(typeof(RigPose),nameof(RigPose.ReadSkeleton),[typeof(RigSkeleton)]);
        var hook=AccessTools.Method(typeof(PoseLock),"AfterReadSkeleton");
        if(target==null||hook==null) throw new MissingMethodException("Fusion outgoing pose signature is unavailable");
        HarmonyInstance.Patch(target,postfix:new HarmonyMethod(hook));
    }

    public override void OnFixedUpdate()
    {
        try
        {
            // The physics step reapplies the held pose only while the mode is on and the timer is
            // frozen; any other step releases it.
            if(_enabled && _timer.Frozen) _pose.Hold();
            else _pose.Release();
            _remote.HoldFixed();
        }
        catch(Exception ex){Fail(ex);}
    }

    // LateUpdate restores the same pose after animation.
    public override void OnLateUpdate()
    {
        try
        {
            if(_enabled && _timer.Frozen) _pose.HoldVisual();
            else _pose.Release();
        }
        catch(Exception ex){Fail(ex);}
        // HUD and outline errors do not turn the mode off. The HUD retries after 2 seconds and is
        // hidden meanwhile; the outlines retry after 10.
        if(Time.unscaledTime>=_nextHudRetry)
        {
            try{_hud.Tick(Time.unscaledTime,_enabled&&_showHud,_timer,_watchers.Count+_npcWatchers.Count);}
            catch(Exception ex){_nextHudRetry=Time.unscaledTime+2;_hud.Hide();LoggerInstance.Warning($"Coil Head HUD retry in 2s: {ex.Message}");}
        }
        // This early return skips only the outlines; the pose and HUD steps above have already
        // run.
        if(Time.unscaledTime<_nextVisualRetry) return;
        try{ if(_enabled&&_showHighlights) _outline.Draw(_watchers,_npcWatchers,Player.Head,_settings.Color); }
        catch(Exception ex){_nextVisualRetry=Time.unscaledTime+10;LoggerInstance.Warning($"Coil Head visual retry in 10s: {ex.Message}");}
    }

    private void Fail(Exception ex,string stage="physics / visual update")
    {
        // Reset is wrapped so a second failure during cleanup is logged instead of escaping from
        // the update method.
        _enabled=false; try{Reset(); if(_toggle!=null) _toggle.Value=false;}catch(Exception inner){LoggerInstance.Error(inner);}
        LoggerInstance.Error($"Coil Head disabled and released during {stage}: {ex}");
    }
    /// <summary>
    /// Publishes not-frozen to peers with the default 20-second segment.
    /// </summary>
    private void Reset() { _pose.StopTracking(); PlayerGaze.Clear(); _timer.Reset(); _gesture.Reset(); _scanner.Clear(); _watchers.Clear(); _npcScanner.Clear(); _npcWatchers.Clear(); _outline.Clear(); _hud.Hide(); _nextVisualRetry=_nextHudRetry=0; _remote.Publish(false,false,20); }
    /// <summary>
    /// Clearing the rig and avatar makes the next update treat the current rig as new and adopt it.
    /// </summary>
    public override void OnSceneWasLoaded(int buildIndex,string sceneName) { Reset(); PlayerGaze.Clear(); _remote.ResetPeers(); _rig=null;_avatar=null; }
    public override void OnDeinitializeMelon() { Reset(); PlayerGaze.Clear(); _remote.ResetPeers(); _outline.Dispose(); _hud.Dispose(); QuestVisuals.Dispose(); }
}

/// <summary>Scene-layer XR countdown shown in a corner of the headset view.</summary>
internal sealed class CountdownHud:IDisposable
{
    /// <summary>
    /// Layer and last second start at -1, so the first shown frame always assigns a layer and
    /// writes the text.
    /// </summary>
    private GameObject? _root; private Canvas? _canvas; private UnityEngine.UI.Text? _number;
    private Material? _material; private Font? _font; private int _layer=-1,_lastSecond=-1;

    internal void Tick(float now,bool visible,WatchTimer timer,int watchers)
    {
        // An invisible reading hides the HUD; the canvas is built only when there is something to
        // show and a camera to show it on.
        var r=CountdownReading.Read(visible,timer); if(!r.Visible){Hide();return;}
        var camera=HeadsetView.Camera(); if(camera==null){Hide();return;} if(_root==null) Build();
        // The canvas is reparented to the headset camera with local values kept, so the position
        // below is set in camera space.
        _canvas!.worldCamera=camera; var root=_root!.transform; if(root.parent!=camera.transform) root.SetParent(camera.transform,false);
        // At least 1.15 units, or 0.3 beyond the near plane when that is farther: a near plane of
        // 0.01 gives 1.15, one of 1.0 gives 1.3.
        float distance=Math.Max(1.15f,camera.nearClipPlane+.3f);
        root.localPosition=CornerPosition(camera,distance);
        root.localRotation=Quaternion.identity;
        // Scale grows with distance, so the on-screen size stays fixed: at 1.15 the 110-unit
        // canvas is about 0.11 units wide.
        float size=distance*0.00085f; root.localScale=new(size,size,size);
        // With no layer that the camera renders, the HUD is hidden.
        int layer=HeadsetView.VisibleLayer(camera.cullingMask); if(layer<0){Hide();return;}
        // Child objects are relayered only when the chosen layer changes.
        if(_layer!=layer){foreach(var t in _root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer=layer;_layer=layer;}
        // The text and colour change only when the whole second changes; three seconds or less
        // shows the warmer colour.
        if(_lastSecond!=r.Seconds) { _number!.text=r.Seconds.ToString(); _number.color=r.Seconds<=3?new(1f,.78f,.28f,1):new(1f,.96f,.78f,1); _lastSecond=r.Seconds; }
        if(!_root.activeSelf) _root.SetActive(true);
    }
    private static Vector3 CornerPosition(Camera camera,float distance)
    {
        try
        {
            // If the stereo projection matrices cannot be read, the fixed fallback corner is used.
            var left=camera.GetStereoProjectionMatrix(Camera.StereoscopicEye.Left);
            var right=camera.GetStereoProjectionMatrix(Camera.StereoscopicEye.Right);
            return CountdownPlacement.Position(distance,left[0,0],left[0,2],left[1,1],left[1,2],
                right[0,0],right[0,2],right[1,1],right[1,2]);
        }
        catch{return CountdownPlacement.Fallback(distance);}
    }
    private void Build()
    {
        // Disposing first means a rebuild never leaves an older root or material behind.
        Dispose();
        try
        {
            // Arial is tried first; LegacyRuntime is used if that lookup throws or returns null.
            try{_font=Resources.GetBuiltinResource<Font>("Arial.ttf");}catch{_font=Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");}
            if(_font==null) _font=Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if(_font==null) throw new InvalidOperationException("Countdown font unavailable");
            var shader=QuestVisuals.Standalone ? QuestVisuals.Find("UI/Default") : null;
            _material=shader!=null?new Material(shader):new Material(UnityEngine.UI.Graphic.defaultGraphicMaterial);
            // Render queue 5000 and an Always depth test make the digits draw over scene geometry.
            _material.hideFlags=HideFlags.HideAndDontSave; _material.renderQueue=5000;
            if(_material.HasProperty("_ZTest")) _material.SetInt("_ZTest",(int)UnityEngine.Rendering.CompareFunction.Always);
            if(_material.HasProperty("_ZWrite")) _material.SetInt("_ZWrite",0);
            if(_material.HasProperty("_Cull")) _material.SetInt("_Cull",0);
            if(shader==null || _material.HasProperty("unity_GUIZTestMode"))
                _material.SetInt("unity_GUIZTestMode",(int)UnityEngine.Rendering.CompareFunction.Always);

            _root=new("CoilHead.VR.Countdown",Il2CppInterop.Runtime.Il2CppType.Of<RectTransform>());
            // The root stays inactive until the first visible tick and persists across scene
            // loads.
            _root.hideFlags=HideFlags.HideAndDontSave; _root.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(_root);
            _canvas=_root.AddComponent<Canvas>(); _canvas.renderMode=RenderMode.WorldSpace; _canvas.sortingOrder=32700;
            var rect=_root.GetComponent<RectTransform>(); rect.sizeDelta=new(110,80);
            var numberObject=new GameObject("Seconds",Il2CppInterop.Runtime.Il2CppType.Of<RectTransform>());
            var nr=numberObject.GetComponent<RectTransform>(); nr.SetParent(_root.transform,false); nr.anchorMin=nr.anchorMax=nr.pivot=new(.5f,.5f); nr.sizeDelta=new(110,80);
            _number=numberObject.AddComponent<UnityEngine.UI.Text>(); _number.font=_font; _number.fontSize=56; _number.fontStyle=FontStyle.Bold;
            _number.material=_material; _number.alignment=TextAnchor.MiddleCenter; _number.raycastTarget=false; _number.supportRichText=false;
            var shadow=numberObject.AddComponent<UnityEngine.UI.Shadow>(); shadow.effectColor=new(0,0,0,.85f); shadow.effectDistance=new(1.5f,-1.5f);
        }
        catch{Dispose();throw;}
    }

    /// <summary>
    /// Resetting the last second forces the text to be rewritten the next time the HUD is shown.
    /// </summary>
    internal void Hide() { if(_root!=null&&_root.activeSelf)_root.SetActive(false); _lastSecond=-1; }
    public void Dispose() { Hide(); if(_root!=null)UnityEngine.Object.Destroy(_root); if(_material!=null)UnityEngine.Object.Destroy(_material); _root=null;_canvas=null;_number=null;_material=null;_layer=-1; }
}

/// <summary>Places a whole-screen corner inset through the headset projection itself.</summary>
internal static class CountdownPlacement
{
    /// <summary>
    /// The fallback is a fixed lower-left offset: at distance 1.15 it is (-0.322, -0.253, 1.15).
    /// </summary>
    internal static Vector3 Fallback(float distance)=>new(-distance*.28f,-distance*.22f,distance);
    internal static Vector3 Position(float distance,float lx,float lcx,float ly,float lcy,
        float rx,float rcx,float ry,float rcy)
    {
        // Uses each eye's projection scale and offset, taking the smaller of the two eyes per
        // axis. For example, lx=2 and lcx=0.2 give 0.4.
        float horizontal=Math.Min((1-lcx)/lx,(1-rcx)/rx),vertical=Math.Min((1-lcy)/ly,(1-rcy)/ry);
        // Non-finite or non-positive extents, or non-positive scales, drop to the fallback.
        if(!float.IsFinite(horizontal)||!float.IsFinite(vertical)||horizontal<=0||vertical<=0
            ||lx<=0||ly<=0||rx<=0||ry<=0) return Fallback(distance);
        // Negative x and y put the inset in the lower-left, capped at 30% and 24% of distance. For
        // example, a horizontal value of 0.4 gives 0.152 times distance.
        return new(-distance*Math.Min(horizontal*.38f,.30f),-distance*Math.Min(vertical*.34f,.24f),distance);
    }
}

internal readonly record struct CountdownReading(bool Visible,int Seconds,float Fraction)
{
    internal static CountdownReading Read(bool enabled,WatchTimer timer)
    {
        // The default reading is invisible, with zero seconds.
        if(!enabled||!timer.CountdownActive||timer.FreezeRemaining<=0) return default;
        double remaining=timer.FreezeRemaining;
        // Seconds round up and the fraction is clamped to 0..1: 4.2 s left of a 10 s freeze reads
        // 5 and 0.42.
        return new(true,(int)Math.Ceiling(remaining),(float)Math.Clamp(remaining/timer.FreezeSeconds,0,1));
    }
}
