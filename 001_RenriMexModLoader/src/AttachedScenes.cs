using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;

namespace RenriMex.ModLoader;

/// <summary>
/// Postfix on the game's <c>MeshRenderer.StartRendering</c>. When the renderer's attached scene belongs to a mod
/// (<c>AssetBridge.Owns</c>), the scene's visual meshes join the renderer's culling list. On a <c>BuildSite</c>
/// ghost the scene is also hidden. Scenes that are not a mod's are left alone.
/// </summary>
internal static class AttachedScenes
{
    /// <summary>
    /// Members are resolved once in Install; Postfix only runs after Install has confirmed every
    /// one of them is non-null.
    /// </summary>
    private static Func<object, object>? _attached;
    private static Func<object, object>? _culling;
    private static Func<object, object>? _owner;
    private static Type? _buildSite;
    private static MethodInfo? _onMove;

    /// <summary>
    /// Stays null until a scene exposes SceneFilePath, FindChildren and Visible, so a failed lookup
    /// is tried again on the next attach.
    /// </summary>
    private static PropertyInfo? _sceneFile;   // resolved from Node's metadata at the first attach
    private static PropertyInfo? _visible;
    private static MethodInfo? _findChildren;
    /// <summary>
    /// Counts fitted mod scenes only so the first fitting is logged once; later fittings are not
    /// logged.
    /// </summary>
    private static int _fitted;

    public static void Install(Harmony harmony)
    {
        try
        {
            var meshRenderer = GameTypes.Resolve("Ascent.Entities.MeshRenderer");
            _buildSite = GameTypes.Resolve("Ascent.Entities.BuildSite");
            var startRendering = meshRenderer == null ? null
                : AccessTools.Method(meshRenderer, "StartRendering");
            _onMove = meshRenderer == null ? null : AccessTools.Method(meshRenderer, "OnMove");
            _attached = GameTypes.Reader(meshRenderer, "AttachedEffect");
            _culling = GameTypes.Reader(meshRenderer, "CullingItems");
            _owner = GameTypes.Reader(meshRenderer, "Owner");
            // Any missing member skips patching entirely, so Postfix never runs with a null
            // member.
            if (startRendering == null || _onMove == null || _buildSite == null
                || _attached == null || _culling == null || _owner == null)
            {
                AshLog.Warn("Attached scenes: MeshRenderer members missing — a mod's attached glass will show "
                    + "on blueprints and ignore floor culling.");
                return;
            }
            harmony.Patch(startRendering,
                postfix: new HarmonyMethod(typeof(AttachedScenes).GetMethod(
                    nameof(Postfix), BindingFlags.NonPublic | BindingFlags.Static)!));
            AshLog.Info("Attached scenes installed — a mod's attached scene follows its building's "
                + "floor culling and hides on blueprints.");
        }
        catch (Exception ex)
        {
            // An exception here leaves the game unpatched; loading continues without
            // attached-scene fitting.
            AshLog.Error("Attached scenes failed to install", ex);
        }
    }

    private static void Postfix(object __instance)
    {
        try
        {
            var scene = _attached!(__instance);
            if (scene == null) return;
            // FindChildren and SceneFilePath are looked up on the Node base type, since the
            // concrete scene type varies per attach.
            if (_sceneFile == null)
            {
                // SceneFilePath and FindChildren are declared on Node; walk up to it.
                var node = scene.GetType();
                while (node != null && node.Name != "Node") node = node.BaseType;
                if (node == null) return;
                _sceneFile = node.GetProperty("SceneFilePath");
                _findChildren = node.GetMethod("FindChildren",
                    new[] { typeof(string), typeof(string), typeof(bool), typeof(bool) });
                _visible = scene.GetType().GetProperty("Visible");
                if (_sceneFile == null || _findChildren == null || _visible == null)
                {
                    _sceneFile = null;     // retry on a later attach's build
                    return;
                }
            }
            // Only scenes whose file path AssetBridge owns are touched; unsaved scenes with no
            // path and the game's own scenes pass through unchanged.
            if (_sceneFile.GetValue(scene) is not string path || string.IsNullOrEmpty(path)
                || !AssetBridge.Owns(path)) return;
            if (_culling!(__instance) is IList lists)
            {
                // Join the scene's visual meshes to the renderer's culling list, then let it refresh.
                if (_findChildren!.Invoke(scene, new object[] { "*", "VisualInstance3D", true, false })
                        is IEnumerable meshes)
                {
                    // Checking Contains keeps repeated StartRendering calls from adding the same
                    // mesh twice to the culling list.
                    foreach (var mesh in meshes)
                        if (!lists.Contains(mesh)) lists.Add(mesh);
                    // OnMove is invoked after the list changes so the renderer refreshes culling
                    // with the new meshes.
                    _onMove!.Invoke(__instance, null);
                }
            }
            // A build-site ghost does not show the mod's scene.
            if (_buildSite!.IsInstanceOfType(_owner!(__instance)))
                _visible!.SetValue(scene, false);
            // The ghost check runs after the culling join, so a build-site scene is still in the
            // culling list even though it is hidden.
            if (++_fitted == 1) AshLog.Info($"Attached scenes: fitted the first mod scene ({path}).");
        }
        catch
        {
            // Construction never dies on the hook; the mod's scene misses its fitting for that one build.
        }
    }
}
