/*
 * Lets System.Text.Json read and write five Godot value structs, which it cannot serialize into
 * named components without help. Each converter reads an object token by token: it lower-cases
 * each property name, moves to its value, and keeps the value only when the name is one of that
 * type's components. Install adds all five converters to an options instance. Default and
 * WriteIndented are copies of the AshJson settings with the converters added, so JSON written here
 * reads back the same way with either instance.
 */
namespace RenriMex.Shared.Core;

using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;

/// <summary>
/// System.Text.Json converters for Godot's <c>Vector3</c>, <c>Vector2</c>, <c>Vector3I</c>, <c>Color</c> and
/// <c>Quaternion</c> structs, plus options instances that carry them.
/// </summary>
/// <remarks>
/// Every type is written as an object with lower-case component names (<c>{"x":1,"y":2,"z":3}</c>,
/// <c>{"r":..,"g":..,"b":..,"a":..}</c>). Reading is lenient: component names are case-insensitive, a missing
/// component keeps its default, and a value that is not an object is skipped and yields the default.
/// A <c>Color</c> may also be read from an HTML colour string.
/// </remarks>
public static class GodotJson
{
    /// <summary>
    /// Any value token that is not a number, such as null, a string or true, reads as 0 instead of
    /// throwing, so {"x":"5"} yields x = 0.
    /// </summary>
    private static float Num(ref Utf8JsonReader r) => r.TokenType == JsonTokenType.Number ? r.GetSingle() : 0f;

    /// <summary>
    /// Installs the converters onto <paramref name="options"/> and returns it. Every options instance that
    /// serializes Godot types must go through this, not just <see cref="Default"/>.
    /// </summary>
    public static System.Text.Json.JsonSerializerOptions Install(System.Text.Json.JsonSerializerOptions options)
    {
        // This changes the instance it is given, so it must run before that instance first
        // serializes anything; System.Text.Json locks an options instance once it has been used.
        options.Converters.Add(new Vector3Converter());
        options.Converters.Add(new Vector2Converter());
        options.Converters.Add(new Vector3IConverter());
        options.Converters.Add(new ColorConverter());
        options.Converters.Add(new QuaternionConverter());
        return options;
    }

        /// <summary>
        /// The copy constructor clones AshJson.Default, so the converters are added to the copy and
        /// AshJson.Default itself never gets them.
        /// </summary>
        public static readonly System.Text.Json.JsonSerializerOptions Default =
            Install(new System.Text.Json.JsonSerializerOptions(AshJson.Default));

        /// <summary>
        /// Built the same way as Default, starting from the indented AshJson settings.
        /// </summary>
        public static readonly System.Text.Json.JsonSerializerOptions WriteIndented =
            Install(new System.Text.Json.JsonSerializerOptions(AshJson.WriteIndented));

        public sealed class Vector3Converter : JsonConverter<Vector3>
        {
            public override Vector3 Read(ref Utf8JsonReader r, System.Type t, JsonSerializerOptions o)
            {
                // A non-object value is skipped whole (an array with all its contents) and reads
                // as the zero vector.
                if (r.TokenType != JsonTokenType.StartObject) { r.Skip(); return default; }
                float x = 0, y = 0, z = 0;
                while (r.Read() && r.TokenType != JsonTokenType.EndObject)
                {
                    if (r.TokenType != JsonTokenType.PropertyName) continue;
                    // Lower-casing makes "X" match "x"; the Read call here moves the reader from
                    // the property name to its value before Num reads it.
                    string k = (r.GetString() ?? "").ToLowerInvariant(); r.Read();
                    float v = Num(ref r);
                    // Unknown keys are read and dropped, and a repeated key keeps its last value;
                    // {"X":1,"q":9,"x":2} reads as (2, 0, 0).
                    if (k == "x") x = v; else if (k == "y") y = v; else if (k == "z") z = v;
                }
                return new Vector3(x, y, z);
            }

            public override void Write(Utf8JsonWriter w, Vector3 v, JsonSerializerOptions o)
            {
                w.WriteStartObject();
                // Components are written as their float values, and Read takes them back with
                // GetSingle.
                w.WriteNumber("x", v.X); w.WriteNumber("y", v.Y); w.WriteNumber("z", v.Z);
                w.WriteEndObject();
            }
        }

        public sealed class Vector2Converter : JsonConverter<Vector2>
        {
            public override Vector2 Read(ref Utf8JsonReader r, System.Type t, JsonSerializerOptions o)
            {
                // Follows the Vector3 reader with only x and y, so a "z" key is ignored.
                if (r.TokenType != JsonTokenType.StartObject) { r.Skip(); return default; }
                float x = 0, y = 0;
                while (r.Read() && r.TokenType != JsonTokenType.EndObject)
                {
                    if (r.TokenType != JsonTokenType.PropertyName) continue;
                    string k = (r.GetString() ?? "").ToLowerInvariant(); r.Read();
                    float v = Num(ref r);
                    if (k == "x") x = v; else if (k == "y") y = v;
                }
                return new Vector2(x, y);
            }

            public override void Write(Utf8JsonWriter w, Vector2 v, JsonSerializerOptions o)
            {
                w.WriteStartObject();
                w.WriteNumber("x", v.X); w.WriteNumber("y", v.Y);
                w.WriteEndObject();
            }
        }

        /// <summary>Integer vector, written as an <c>{"x","y","z"}</c> object of whole numbers.</summary>
        public sealed class Vector3IConverter : JsonConverter<Godot.Vector3I>
        {
            public override Godot.Vector3I Read(ref Utf8JsonReader r, System.Type t, JsonSerializerOptions o)
            {
                if (r.TokenType != JsonTokenType.StartObject) { r.Skip(); return default; }
                int x = 0, y = 0, z = 0;
                while (r.Read() && r.TokenType != JsonTokenType.EndObject)
                {
                    if (r.TokenType != JsonTokenType.PropertyName) continue;
                    string k = (r.GetString() ?? "").ToLowerInvariant(); r.Read();
                    // Unlike the float readers, GetInt32 throws a FormatException for a number
                    // that is not a whole Int32, such as 1.5, rather than reading it as 0.
                    int v = r.TokenType == JsonTokenType.Number ? r.GetInt32() : 0;
                    if (k == "x") x = v; else if (k == "y") y = v; else if (k == "z") z = v;
                }
                return new Godot.Vector3I(x, y, z);
            }

            public override void Write(Utf8JsonWriter w, Godot.Vector3I v, JsonSerializerOptions o)
            {
                w.WriteStartObject();
                w.WriteNumber("x", v.X); w.WriteNumber("y", v.Y); w.WriteNumber("z", v.Z);
                w.WriteEndObject();
            }
        }

        public sealed class ColorConverter : JsonConverter<Color>
        {
            public override Color Read(ref Utf8JsonReader r, System.Type t, JsonSerializerOptions o)
            {
                if (r.TokenType == JsonTokenType.String)
                {
                    string str = r.GetString() ?? "";
                    // A string must be a valid HTML colour for HtmlIsValid to pass; any other
                    // string reads as opaque white, not as the all-zero default.
                    return Color.HtmlIsValid(str) ? Color.FromHtml(str) : new Color(1, 1, 1, 1);
                }
                // Other non-object values also read as opaque white, so a bad colour stays
                // visible.
                if (r.TokenType != JsonTokenType.StartObject) { r.Skip(); return new Color(1, 1, 1, 1); }
                // Alpha starts at 1 and the other channels at 0, so {"r":1} reads as opaque red
                // and {} reads as opaque black.
                float rr = 0, gg = 0, bb = 0, aa = 1;
                while (r.Read() && r.TokenType != JsonTokenType.EndObject)
                {
                    if (r.TokenType != JsonTokenType.PropertyName) continue;
                    string k = (r.GetString() ?? "").ToLowerInvariant(); r.Read();
                    float v = Num(ref r);
                    if (k == "r") rr = v; else if (k == "g") gg = v; else if (k == "b") bb = v; else if (k == "a") aa = v;
                }
                return new Color(rr, gg, bb, aa);
            }

            public override void Write(Utf8JsonWriter w, Color c, JsonSerializerOptions o)
            {
                w.WriteStartObject();
                w.WriteNumber("r", c.R); w.WriteNumber("g", c.G); w.WriteNumber("b", c.B); w.WriteNumber("a", c.A);
                w.WriteEndObject();
            }
        }

        public sealed class QuaternionConverter : JsonConverter<Quaternion>
        {
            public override Quaternion Read(ref Utf8JsonReader r, System.Type t, JsonSerializerOptions o)
            {
                // A non-object value reads as the identity rotation; the all-zero default
                // quaternion is not a valid rotation.
                if (r.TokenType != JsonTokenType.StartObject) { r.Skip(); return Quaternion.Identity; }
                // w starts at 1, so an empty object also reads as identity; {"w":0} on its own
                // gives the all-zero quaternion.
                float x = 0, y = 0, z = 0, w = 1;
                while (r.Read() && r.TokenType != JsonTokenType.EndObject)
                {
                    if (r.TokenType != JsonTokenType.PropertyName) continue;
                    string k = (r.GetString() ?? "").ToLowerInvariant(); r.Read();
                    float v = Num(ref r);
                    if (k == "x") x = v; else if (k == "y") y = v; else if (k == "z") z = v; else if (k == "w") w = v;
                }
                return new Quaternion(x, y, z, w);
            }

            public override void Write(Utf8JsonWriter w, Quaternion q, JsonSerializerOptions o)
            {
                w.WriteStartObject();
                w.WriteNumber("x", q.X); w.WriteNumber("y", q.Y); w.WriteNumber("z", q.Z); w.WriteNumber("w", q.W);
                w.WriteEndObject();
            }
        }
}
