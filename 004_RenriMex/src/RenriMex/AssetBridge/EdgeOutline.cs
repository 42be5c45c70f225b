using Godot;
using RenriMex.ModLoader;

namespace RenriMex.AssetBridge;

/// <summary>
/// Screen-space outlines for materials that ask for "edges".
///
/// ONE persistent quad: a MeshInstance3D parented to the current camera at (0,0,-1), a 2x2
/// QuadMesh, and one ShaderMaterial running AshMat.EdgePassShader with RenderPriority 127.
/// </summary>
internal static class EdgeOutline
{
    /// <summary>
    /// Hooks SceneTree.ProcessFrame once, so the outline quad follows the current camera.
    /// </summary>
    public static void Ensure(System.Action<string>? log)
    {
        // Lock-free fast path; the check is repeated inside the lock so two racing callers hook
        // only once.
        if (_hooked) return;
        lock (typeof(EdgeOutline))
        {
            if (_hooked) return;
            _hooked = true;
            _log = log;
            // Deferred: the frame hook is attached once the SceneTree is the main loop.
            Callable.From(() =>
            {
                if (Engine.GetMainLoop() is SceneTree tree)
                {
                    tree.ProcessFrame += Frame;
                    _log?.Invoke("[assets] screen-space outline on (a material asked for outline_style \"edges\")");
                }
            }).CallDeferred();
        }
    }

    private static bool _hooked;
    private static MeshInstance3D? _quad;
    private static System.Action<string>? _log;

    private static void Frame()
    {
        // Returns on every frame until a scene tree and a 3D camera exist, so the quad is built
        // lazily.
        if (Engine.GetMainLoop() is not SceneTree tree) return;

        Camera3D? camera = tree.Root.GetViewport()?.GetCamera3D();
        if (camera == null)
            return;

        // Rebuilt if the quad was never made or was freed, for example along with a previous
        // camera.
        if (_quad == null || !GodotObject.IsInstanceValid(_quad))
        {
            var material = new ShaderMaterial();
            material.Shader = new Shader();
            material.Shader.Code = AshMat.EdgePassShader;
            material.RenderPriority = 127; // draw last among the effects
            var node = new MeshInstance3D();
            node.Name = "RenriMexEdgeOutline";
            node.Mesh = new QuadMesh { Size = new Vector2(2.0f, 2.0f) };
            node.MaterialOverride = material;
            // A large margin keeps the quad from being frustum-culled even though the shader
            // places it in screen space.
            node.ExtraCullMargin = 16384;
            node.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            _quad = node;
        }
        // Reparented only when the active camera changes, so a steady camera costs one comparison
        // per frame.
        if (_quad.GetParent() != camera)
        {
            _quad.GetParent()?.RemoveChild(_quad);
            camera.AddChild(_quad);
            _quad.Position = new Vector3(0f, 0f, -1f);
        }
    }
}
