// Stand-in for the Godot engine (GodotSharp): 3D nodes kept as data (no rendering), and the
// animation player with its libraries.
namespace Godot
{
    public partial class Node3D : Node
    {
        public Vector3 Position { get; set; }
        public Vector3 Rotation { get; set; }
        public Vector3 Scale { get; set; } = new(1, 1, 1);
        public bool Visible { get; set; } = true;
        public void Hide() => Visible = false;
    }

    public partial class VisualInstance3D : Node3D
    {
        public uint Layers { get; set; } = 1;
    }

    public partial class GeometryInstance3D : VisualInstance3D
    {
        public enum ShadowCastingSetting : long { Off = 0, On = 1, DoubleSided = 2, ShadowsOnly = 3 }
        public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
        public float ExtraCullMargin { get; set; }
        public Material MaterialOverride { get; set; }
    }

    public partial class MeshInstance3D : GeometryInstance3D
    {
        public Mesh Mesh { get; set; }
        public Skin Skin { get; set; }
        public Material GetSurfaceOverrideMaterial(int surface) => null;   // nothing sets an override here
    }

    public partial class GpuParticles3D : GeometryInstance3D
    {
        public int Amount { get; set; } = 8;
        public Mesh DrawPass1 { get; set; }
        public bool Emitting { get; set; } = true;
        public bool OneShot { get; set; }
        public double Lifetime { get; set; } = 1;
        public Material ProcessMaterial { get; set; }
        public Aabb VisibilityAabb { get; set; } = new(new Vector3(-4, -4, -4), new Vector3(8, 8, 8));
        /// <summary>
        /// Restart only turns emission back on, while the engine also clears the live particles and
        /// restarts their time.
        /// </summary>
        public void Restart() => Emitting = true;
    }

    public partial class Light3D : VisualInstance3D
    {
        public Color LightColor { get; set; } = new(1, 1, 1, 1);
        public float LightEnergy { get; set; } = 1;
        public bool ShadowEnabled { get; set; }
    }

    public partial class OmniLight3D : Light3D
    {
        public float OmniRange { get; set; } = 5;
    }

    public partial class Camera3D : Node3D
    {
        public bool Current { get; set; }
    }

    public partial class Skeleton3D : Node3D
    {
        readonly List<string> _bones = new();
        public int GetBoneCount() => _bones.Count;
        public void AddBone(string name) => _bones.Add(name);
    }

    public partial class AnimationMixer : Node
    {
        readonly Dictionary<string, AnimationLibrary> _libraries = new();

        public Error AddAnimationLibrary(StringName name, AnimationLibrary library)
        {
            if (_libraries.ContainsKey(name)) return Error.AlreadyExists;
            _libraries[name] = library;
            return Error.Ok;
        }


        /// <summary>"name" looks in the default ("") library, "lib/name" in library "lib".</summary>
        public Animation GetAnimation(StringName name)
        {
            string s = name;
            int slash = s.IndexOf('/');
            string lib = slash < 0 ? "" : s[..slash], anim = slash < 0 ? s : s[(slash + 1)..];
            return _libraries.TryGetValue(lib, out var l) ? l.GetAnimation(anim) : null;
        }

        public string[] GetAnimationList() =>
            _libraries.SelectMany(kv => kv.Value.Animations.Keys.Select(a => kv.Key.Length == 0 ? a : kv.Key + "/" + a)).OrderBy(a => a, StringComparer.Ordinal).ToArray();
    }

    public partial class AnimationPlayer : AnimationMixer
    {
        public string Autoplay { get; set; } = "";
        public StringName CurrentAnimation { get; private set; } = "";
        /// <summary>
        /// Play only records the name, with null falling back to Autoplay, and never checks that
        /// the animation exists or advances it. The engine reports a missing animation and plays a
        /// found one over time.
        /// </summary>
        public void Play(StringName name = null, double customBlend = -1, float customSpeed = 1f, bool fromEnd = false) => CurrentAnimation = name ?? Autoplay;
        public void Stop(bool keepState = false) => CurrentAnimation = "";
        public override void _Ready() { if (!string.IsNullOrEmpty(Autoplay)) Play(Autoplay); }
    }
}
