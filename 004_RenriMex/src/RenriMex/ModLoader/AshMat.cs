/*
 * Defines the .ashmat material contract and the checks built on it: keys with their accepted
 * string values, readers that pick the shader and transparency from a parsed JSON object with a
 * default when the key is absent, and file wrappers that turn any read or parse failure into null.
 * TextureRefs collects the texture paths a material names after checking its declared format, and
 * PartMaterialPath derives a per-part material path beside a scene. It also carries outline shader
 * source: a grown hull, a stencil-limited screen-space edge pass, and a splice that pushes an
 * existing vertex function's depth back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace RenriMex.ModLoader;

/// <summary>The .ashmat contract: its keys, the values they accept and the shaders they select.</summary>
internal static class AshMat
{
	/// <summary>
	/// The value a numeric "format" key must equal; TextureRefs refuses any other integer, while a
	/// missing or non-integer format is not checked.
	/// </summary>
	public const int Format = 1;
	public const string Extension = ".ashmat";

	public const string KeyFormat = "format";
	public const string KeyAlbedoColor = "albedo_color";
	public const string KeyAlbedo = "albedo";
	public const string KeyNormal = "normal";
	public const string KeyNormalScale = "normal_scale";
	public const string KeyRoughness = "roughness";
	public const string KeyRoughnessTexture = "roughness_texture";
	public const string KeyMetallic = "metallic";
	public const string KeyMetallicTexture = "metallic_texture";
	public const string KeyEmission = "emission";
	public const string KeyEmissionEnergy = "emission_energy";
	public const string KeyEmissionTexture = "emission_texture";
	public const string KeyAlphaScissor = "alpha_scissor";
	public const string KeyTransparency = "transparency";
	public const string TransparencyOpaque = "opaque";
	public const string TransparencyAlpha = "alpha";
	public const string TransparencyHash = "hash";
	public const string KeyShader = "shader";
	public const string ShaderStandard = "standard";
	public const string ShaderPbr = "pbr";
	public const string ShaderPlant = "plant";
	public const string KeyOutline = "outline";
	public const string KeyOutlineWidth = "outline_width";
	public const string KeyOutlineOuterOnly = "outline_outer_only";
	public const string KeyOutlineStyle = "outline_style";
	public const string OutlineStyleHull = "hull";
	public const string OutlineStyleEdges = "edges";
	/// <summary>
	/// Written into EdgePassShader's stencil_mode line, so the edge pass draws only on pixels whose
	/// stencil value equals this reference.
	/// </summary>
	public const int EdgeStencilRef = 128;
	public const float OutlineOuterPush = 0.15f;
	/// <summary>
	/// Pushes each vertex out along TANGENT by Width, so the mesh's tangent attribute carries the
	/// growth direction, and cull_front keeps only the back faces of the grown hull. The solid test
	/// uses the same thresholds as IsSolidOutline, and the clip position (2, 2, 2, 1) lies outside
	/// the clip volume.
	/// </summary>
	public const string EdgeHullShader =
		"shader_type spatial;\n" +
		"render_mode blend_mix, depth_draw_opaque, depth_test_default, cull_front, diffuse_toon, specular_disabled, unshaded;\n\n" +
		"uniform float Width = 0.02;\n" +
		"uniform vec4 Color : source_color = vec4(0.0, 0.0, 0.0, 1.0);\n\n" +
		"void vertex() {\n" +
		"\t// solid black: the screen-space pass inks this piece, so the hull goes off screen (no fragments at all)\n" +
		"\tbool solid = Color.a >= 0.999 && max(Color.r, max(Color.g, Color.b)) <= 0.001;\n" +
		"\tvec3 grown = VERTEX + TANGENT * Width;\n" +
		"\tPOSITION = solid ? vec4(2.0, 2.0, 2.0, 1.0) : PROJECTION_MATRIX * (MODELVIEW_MATRIX * vec4(grown, 1.0));\n" +
		"}\n\n" +
		"void fragment() {\n" +
		"\tALBEDO = Color.rgb;\n" +
		"}\n";
	public const string OutlineMaterial = "res://Textures/CustomOutlineMat.tres";
	/// <summary>
	/// Mirrors the hull shader's solid test value for value, so this check and the GPU agree: (0,
	/// 0, 0, 1) is solid, while an alpha of 0.99 or a red of 0.002 is not.
	/// </summary>
	public static bool IsSolidOutline(float r, float g, float b, float a) => a >= 0.999f && r <= 0.001f && g <= 0.001f && b <= 0.001f;
	// Inserts a depth push-back at the end of the vertex function; null when there is no vertex function to close.
	public static string OutlinePushedBack(string code, float metres) {
		if (code == null) { return null; }
		// Only the first "void vertex()" is used, and its body is taken to open at the first '{'
		// after it.
		var at = code.IndexOf("void vertex()", StringComparison.Ordinal);
		var open = at < 0 ? -1 : code.IndexOf('{', at);
		if (open < 0) { return null; }
		// Braces are counted from that opening one; the brace that brings depth back to zero
		// closes vertex(), and the new lines go just before it. In "void vertex() { if (a) { b; }
		// }" depth runs 1, 2, 1, 0, so the insert lands before the last brace; unbalanced code
		// ends the loop and returns null.
		var depth = 0;
		for (var i = open; i < code.Length; i++) {
			if (code[i] == '{') { depth++; continue; }
			if (code[i] != '}') { continue; }
			if (--depth != 0) { continue; }
			// The inserted lines read VERTEX as the function left it and overwrite any POSITION it
			// set: clip x, y and w stay, but depth comes from the same point moved metres farther
			// along view -Z, rescaled by ash_clip.w, so the piece covers the same pixels and only
			// sorts deeper. The invariant "0.0###" format always gives a dot, e.g. 0.15 becomes
			// "0.15" and 2 becomes "2.0", both GLSL float literals.
			return code.Insert(i, string.Create(System.Globalization.CultureInfo.InvariantCulture,
				$"\n\tvec4 ash_view = MODELVIEW_MATRIX * vec4(VERTEX, 1.0);\n" +
				$"\tvec4 ash_clip = PROJECTION_MATRIX * ash_view;\n" +
				$"\tvec4 ash_back = PROJECTION_MATRIX * (ash_view + vec4(0.0, 0.0, -{metres:0.0###}, 0.0));\n" +
				$"\tPOSITION = vec4(ash_clip.xy, ash_back.z / ash_back.w * ash_clip.w, ash_clip.w);\n"));
		}
		return null;
	}
	/// <summary>
	/// An absent key gives "standard" with no error; a present one must be a JSON string equal,
	/// case-sensitively, to an entry of Shaders, and anything else returns null with a message.
	/// </summary>
	public static string ShaderOf(JsonElement root, out string error) {
		error = null;
		if (!root.TryGetProperty(KeyShader, out var el)) { return ShaderStandard; }	// A typo is a refusal, and case too.
		var s = el.ValueKind == JsonValueKind.String ? el.GetString() : null;
		if (s != null && Array.IndexOf(Shaders, s) >= 0) { return s; }
		// For "shader": "PBR" the message reads "it asks for shader 'PBR', and this build builds
		// standard or pbr or plant"; a number or JSON null gives "of the wrong type".
		error = "it asks for shader " + (s == null ? "of the wrong type" : "'" + s + "'") + ", and this build builds " + string.Join(" or ", Shaders);
		return null;
	}
	public static string ShaderProblem(string path) {		// A JSON that does not parse at all is left to whoever loads it.
		try {
			using var doc = JsonDocument.Parse(File.ReadAllText(path));
			// A root that is an array or scalar gives null, as does any read or parse exception,
			// so only an object with a bad "shader" value yields text.
			if (doc.RootElement.ValueKind != JsonValueKind.Object) { return null; }
			ShaderOf(doc.RootElement, out var reason);
			return reason;
		} catch { return null; }
	}
	/// <summary>
	/// Returns null both for a bad shader value and for an unreadable, unparsable or non-object
	/// file, so null alone does not say which; ShaderProblem gives the reason in the first case.
	/// </summary>
	public static string ShaderOfFile(string path) {
		try {
			using var doc = JsonDocument.Parse(File.ReadAllText(path));
			return doc.RootElement.ValueKind == JsonValueKind.Object ? ShaderOf(doc.RootElement, out _) : null;
		} catch { return null; }
	}
	/// <summary>
	/// Same rules as ShaderOf over Transparencies: absent means "opaque", and only an exact listed
	/// string passes, so "Alpha" is refused.
	/// </summary>
	public static string TransparencyOf(JsonElement root, out string error) {
		error = null;
		if (!root.TryGetProperty(KeyTransparency, out var el)) { return TransparencyOpaque; }	// A typo is a refusal, and case too.
		var s = el.ValueKind == JsonValueKind.String ? el.GetString() : null;
		if (s != null && Array.IndexOf(Transparencies, s) >= 0) { return s; }
		error = "it asks for transparency " + (s == null ? "of the wrong type" : "'" + s + "'") + ", and this build builds " + string.Join(" or ", Transparencies);
		return null;
	}
	public static string TransparencyProblem(string path) {		// A JSON that does not parse at all is left to whoever loads it.
		try {
			using var doc = JsonDocument.Parse(File.ReadAllText(path));
			if (doc.RootElement.ValueKind != JsonValueKind.Object) { return null; }
			// As in ShaderProblem, null means either a valid transparency or a file that could not
			// be read as a JSON object.
			TransparencyOf(doc.RootElement, out var reason);
			return reason;
		} catch { return null; }
	}
	public static string PartMaterialPath(string scenePath, string materialName) {
		if (string.IsNullOrWhiteSpace(scenePath) || string.IsNullOrWhiteSpace(materialName)) { return null; }
		// Names that could climb out of the scene's folder or form a bad file name are refused:
		// any "..", any platform-invalid file name character, and slash, backslash or colon
		// explicitly.
		if (materialName.Contains("..") || materialName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || materialName.IndexOfAny(new[] { '/', '\\', ':' }) >= 0) { return null; }
		var dot = scenePath.LastIndexOf('.');
		var slash = scenePath.LastIndexOf('/');
		if (dot <= slash) { return null; }
		return scenePath.Substring(0, dot) + "." + materialName + ".tres";
	}
	/// <summary>
	/// Always returns a list; error is set when the file can't be read or parsed, the root isn't an
	/// object, or an integer format differs from Format, and the shape and format errors return
	/// before any texture key is read.
	/// </summary>
	public static List<string> TextureRefs(string path, out string error) {
		error = null;
		var refs = new List<string>();
		try {
			using var doc = JsonDocument.Parse(File.ReadAllText(path));
			var root = doc.RootElement;
			if (root.ValueKind != JsonValueKind.Object) { error = "it is not a JSON object"; return refs; }
			// Applies only to a number that fits in an int: "format": 2 is refused, while "2", 1.5
			// or a missing key pass.
			if (root.TryGetProperty(KeyFormat, out var fmt) && fmt.ValueKind == JsonValueKind.Number && fmt.TryGetInt32(out var declared) && declared != Format) {
				error = $"it declares format {declared} and this build reads {Format}";
				return refs;
			}
			// Collects non-blank string values in TextureKeys order; values are not checked as
			// paths and repeats are kept, so one texture used as albedo and emission appears
			// twice.
			foreach (var key in TextureKeys) {
				if (root.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String) {
					var value = el.GetString();
					if (!string.IsNullOrWhiteSpace(value)) { refs.Add(value); }
				}
			}
		} catch (Exception e) { error = e.GetType().Name + ": " + e.Message; }
		return refs;
	}
	/// <summary>
	/// Accepted transparency values, in the order TransparencyOf's error lists them.
	/// </summary>
	public static readonly string[] Transparencies = {
		TransparencyOpaque,
		TransparencyAlpha,
		TransparencyHash,
	};
	/// <summary>
	/// Accepted shader values, in the order ShaderOf's error lists them.
	/// </summary>
	public static readonly string[] Shaders = {
		ShaderStandard,
		ShaderPbr,
		ShaderPlant,
	};
	public static readonly string[] OutlineStyles = {
		OutlineStyleHull,
		OutlineStyleEdges,
	};
	/// <summary>
	/// Only these keys count as texture references, so scalar keys such as roughness never reach
	/// TextureRefs' list.
	/// </summary>
	public static readonly string[] TextureKeys = {
		KeyAlbedo,
		KeyNormal,
		KeyRoughnessTexture,
		KeyMetallicTexture,
		KeyEmissionTexture,
	};
	public const string KeySwayStrength = "sway_strength";
	public const string KeySwaySpeed = "sway_speed";
	public const string PlantBase = "res://Textures/Plants/PotatoMat.tres";

	/// <summary>
	/// Static readonly, not const, because it interpolates the int EdgeStencilRef. The vertex stage
	/// uses the mesh's xy directly as clip position at depth 1. Per pixel it rebuilds view depth z
	/// from the depth texture: sil inks when a neighbour sil_px pixels away is farther by a share
	/// sil_rel of z (z = 10 gives nothing below a 0.2 drop, full ink at 0.4); cr marks depth bends
	/// above crease, scaled by pixel footprint, plus depth steps; creases fade as crowd rises from
	/// busy to busy + 2 bending neighbours. Alpha is the stronger signal times ink alpha.
	/// </summary>
	public static readonly string EdgePassShader =
		"shader_type spatial;\n" +
		"render_mode unshaded, depth_test_disabled, depth_draw_never, cull_disabled, fog_disabled, shadows_disabled;\n" +
		$"stencil_mode read, compare_equal, {EdgeStencilRef};\n\n" +
		"uniform sampler2D depth_tex : hint_depth_texture, filter_nearest;\n" +
		"uniform float width_px = 1.0;\n" +
		"uniform float sil_px = 3.0;\n" +
		"uniform float sil_rel = 0.04;\n" +
		"uniform float crease = 1.2;\n" +
		"uniform float busy = 2.0;\n" +
		"uniform float crease_ink = 0.85;\n" +
		"uniform float step_rel = 0.01;\n" +
		"uniform vec4 ink : source_color = vec4(0.0, 0.0, 0.0, 1.0);\n\n" +
		"void vertex() { POSITION = vec4(VERTEX.xy, 1.0, 1.0); }\n\n" +
		"float view_z(vec2 uv, mat4 ip) {\n" +
		"\tfloat d = texture(depth_tex, uv).r;\n" +
		"\tvec4 v = ip * vec4(uv * 2.0 - 1.0, d, 1.0);\n" +
		"\treturn -v.z / v.w;\n" +
		"}\n\n" +
		"float bend(vec2 uv, vec2 d, float pix, mat4 ip) {\n" +
		"\tfloat z0 = view_z(uv, ip);\n" +
		"\treturn abs(view_z(uv + d, ip) + view_z(uv - d, ip) - 2.0 * z0) / max(z0 * pix * length(d * vec2(textureSize(depth_tex, 0))), 1e-6);\n" +
		"}\n\n" +
		"void fragment() {\n" +
		"\tvec2 px = 1.0 / VIEWPORT_SIZE;\n" +
		"\tmat4 ip = INV_PROJECTION_MATRIX;\n" +
		"\tfloat z = view_z(SCREEN_UV, ip);\n" +
		"\tfloat pix = 2.0 / (PROJECTION_MATRIX[1][1] * VIEWPORT_SIZE.y);\n" +
		"\tvec2 dirs[8] = vec2[](vec2(1.0, 0.0), vec2(-1.0, 0.0), vec2(0.0, 1.0), vec2(0.0, -1.0),\n" +
		"\t                      vec2(0.7071, 0.7071), vec2(-0.7071, 0.7071), vec2(0.7071, -0.7071), vec2(-0.7071, -0.7071));\n" +
		// Depth-drop signal: silhouettes against anything farther away
		"\tfloat drop = 0.0;\n" +
		"\tfor (int i = 0; i < 8; i++) drop = max(drop, view_z(SCREEN_UV + dirs[i] * px * sil_px, ip) - z);\n" +
		"\tfloat sil = smoothstep(0.5 * sil_rel * z, sil_rel * z, drop);\n" +
		// Normal-crease signal: view-normal change from depth differences
		"\tfloat h = max(z * pix * width_px, 1e-6);\n" +
		"\tfloat zr = view_z(SCREEN_UV + vec2(px.x, 0.0) * width_px, ip), zl = view_z(SCREEN_UV - vec2(px.x, 0.0) * width_px, ip);\n" +
		"\tfloat zu = view_z(SCREEN_UV + vec2(0.0, px.y) * width_px, ip), zd = view_z(SCREEN_UV - vec2(0.0, px.y) * width_px, ip);\n" +
		"\tfloat slope = length(vec2(zr - zl, zu - zd)) / (2.0 * h);\n" +
		"\tfloat c = 0.0;\n" +
		"\tfor (int i = 0; i < 8; i += 2) c = max(c, bend(SCREEN_UV, dirs[i] * px * width_px, pix, ip));\n" +
		"\tc /= 1.0 + slope;\n" +
		"\tfloat cr = smoothstep(0.7 * crease, crease, c);\n" +
		// Step signal: parallel creases only differ in depth
		"\tfloat st = 0.0;\n" +
		"\tfor (int i = 0; i < 4; i++) st = max(st, view_z(SCREEN_UV + dirs[i] * px * width_px, ip) - z);\n" +
		"\tcr = max(cr, smoothstep(0.5, 1.0, st / (step_rel * z * (1.0 + slope))));\n" +
		// Noise suppressor: fades creases out in a busy patch
		"\tfloat crowd = 0.0;\n" +
		"\tfor (int i = 0; i < 8; i++) {\n" +
		"\t\tvec2 uv2 = SCREEN_UV + dirs[i] * px * width_px * 2.0;\n" +
		"\t\tif (max(bend(uv2, vec2(px.x, 0.0) * width_px, pix, ip), bend(uv2, vec2(0.0, px.y) * width_px, pix, ip)) > crease) crowd += 1.0;\n" +
		"\t}\n" +
		"\tcr *= 1.0 - smoothstep(busy, busy + 2.0, crowd);\n" +
		"\tALBEDO = ink.rgb;\n" +
		"\tALPHA = max(sil, cr * crease_ink) * ink.a;\n" +
		"}\n";
}
