using Godot;

namespace BranoLia;

// The RenriMex Hub's bubbly lava-glass button: rounded pill, the lava_glass swatch from the
// 4pmAr reference as the fill, hover makes the lava light up.
public partial class BubbleButton : Button
{
    public Color BaseColor { get; set; } = new Color(1.00f, 0.22f, 0.14f, 1f);

    /// <summary>Small inline pill variant (Copy/Refresh beside a scrollbox title).</summary>
    public bool Compact { get; set; }

    private ShaderMaterial _mat;
    private ColorRect _bg;
    private float _hover, _press, _targetHover, _targetPress;

    // rect_size matches the pill shape; the lava texture is the real reference swatch.
    const string ShaderCode = @"
shader_type canvas_item;
uniform sampler2D lava_tex : source_color;   // a real lava-glass swatch from the 4pmAr reference
uniform float hover = 0.0;
uniform float press = 0.0;
uniform vec2 rect_size = vec2(180.0, 56.0);

float sd_round(vec2 p, vec2 b, float r){
    vec2 q = abs(p) - b + vec2(r);
    return min(max(q.x, q.y), 0.0) + length(max(q, 0.0)) - r;
}

void fragment(){
    vec2 px = UV * rect_size;
    vec2 c = rect_size * 0.5;
    float r = min(rect_size.x, rect_size.y) * 0.5;
    float d = sd_round(px - c, rect_size * 0.5, r);
    float inside = 1.0 - smoothstep(0.0, 1.5, d);   // rounded-pill mask
    if (inside <= 0.0) {
        COLOR = vec4(0.0);
    } else {
        // The real lava-glass look comes straight from the reference texture.
        vec3 col = texture(lava_tex, UV).rgb;
        // Idle slightly dim; the lava lights up on hover.
        col *= 0.90 + hover * 0.55;
        // Glowing rim, intensifying on hover (the bubble 'lights up').
        float edge = 1.0 - smoothstep(0.0, 2.6, -d);
        col = mix(col, vec3(1.0, 0.34, 0.18), edge * (0.22 + hover * 0.55));
        col *= 1.0 - press * 0.12;
        COLOR = vec4(col, inside);
    }
}
";

    public override void _Ready()
    {
        Flat = true;
        FocusMode = FocusModeEnum.None;
        // Compact pills are 84x30 minimum, full ones 176x52.
        CustomMinimumSize = Compact ? new Vector2(84, 30) : new Vector2(176, 52);

        // Clear default button visuals.
        var empty = new StyleBoxEmpty();
        if (Compact)
        {
            // Empty text needs no vertical padding — a taller pill read clearly fatter than
            // the labelled ones beside it.
            empty.ContentMarginLeft = 18;
            empty.ContentMarginRight = 18;
            empty.ContentMarginTop = 4;
            empty.ContentMarginBottom = 4;
        }
        // The same empty box for every state, including disabled, so only the shader fill is
        // drawn.
        foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            AddThemeStyleboxOverride(state, empty);
        foreach (var tc in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
            AddThemeColorOverride(tc, HubTheme.TextPrimary);
        AddThemeFontSizeOverride("font_size", Compact ? 14 : 18);

        _mat = new ShaderMaterial { Shader = new Shader { Code = ShaderCode } };
        // Without the texture the sampler is left unset and the shader samples its default instead
        // of the swatch.
        if (ResourceLoader.Exists("res://assets/ui/lava_glass.png"))
            _mat.SetShaderParameter("lava_tex", GD.Load<Texture2D>("res://assets/ui/lava_glass.png"));

        // The lava glass fill sits behind the label.
        _bg = new ColorRect { Material = _mat, ShowBehindParent = true, MouseFilter = MouseFilterEnum.Ignore };
        _bg.SetAnchorsPreset(LayoutPreset.FullRect);
        // Must come after the material is built, since _Process writes parameters into _mat every
        // frame.
        AddChild(_bg, forceReadableName: false);

        MouseEntered += () => _targetHover = 1f;
        MouseExited += () => _targetHover = 0f;
        ButtonDown += () => _targetPress = 1f;
        ButtonUp += () => _targetPress = 0f;
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        // At rate 7 per second a full hover fade from 0 to 1 takes about 0.14 s.
        _hover = Mathf.MoveToward(_hover, _targetHover, dt * 7.0f);
        // Press tracks faster: 1/12 s, about 0.08 s, for a full swing.
        _press = Mathf.MoveToward(_press, _targetPress, dt * 12.0f);
        _mat.SetShaderParameter("hover", _hover);
        _mat.SetShaderParameter("press", _press);
        // Sent every frame so the pill radius follows resizes; the shader's 180x56 default only
        // applies until then.
        _mat.SetShaderParameter("rect_size", Size);
    }
}
