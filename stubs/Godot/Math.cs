// Stand-in for the Godot engine (GodotSharp): the math value types and Mathf, with plain arithmetic.
using System.Globalization;

namespace Godot
{
    public partial struct Vector2 : IEquatable<Vector2>
    {
        public float X;
        public float Y;
        public Vector2(float x, float y) { X = x; Y = y; }
        public float Length() => MathF.Sqrt(X * X + Y * Y);
        public static Vector2 Zero => new(0, 0);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
        public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
        public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
        public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);
        public bool Equals(Vector2 o) => X == o.X && Y == o.Y;
        public override bool Equals(object obj) => obj is Vector2 o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X}, {Y})";
    }

    public partial struct Vector2I : IEquatable<Vector2I>
    {
        public int X;
        public int Y;
        public Vector2I(int x, int y) { X = x; Y = y; }
        public static Vector2I operator +(Vector2I a, Vector2I b) => new(a.X + b.X, a.Y + b.Y);
        public static Vector2I operator -(Vector2I a, Vector2I b) => new(a.X - b.X, a.Y - b.Y);
        public static Vector2I operator /(Vector2I v, int d) => new(v.X / d, v.Y / d);
        public static bool operator ==(Vector2I a, Vector2I b) => a.Equals(b);
        public static bool operator !=(Vector2I a, Vector2I b) => !a.Equals(b);
        public static implicit operator Vector2(Vector2I v) => new(v.X, v.Y);
        public bool Equals(Vector2I o) => X == o.X && Y == o.Y;
        public override bool Equals(object obj) => obj is Vector2I o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X}, {Y})";
    }

    public partial struct Vector3 : IEquatable<Vector3>
    {
        public float X;
        public float Y;
        public float Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float Length() => MathF.Sqrt(LengthSquared());
        public float LengthSquared() => X * X + Y * Y + Z * Z;
        public static Vector3 Zero => new(0, 0, 0);
        public static Vector3 One => new(1, 1, 1);
        public static Vector3 Up => new(0, 1, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator *(Vector3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator /(Vector3 v, float d) => new(v.X / d, v.Y / d, v.Z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);
        public bool Equals(Vector3 o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object obj) => obj is Vector3 o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public partial struct Vector3I : IEquatable<Vector3I>
    {
        public int X;
        public int Y;
        public int Z;
        public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }
        public bool Equals(Vector3I o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object obj) => obj is Vector3I o && Equals(o);
        /// <summary>
        /// With no ToString override, this stub prints the type name where GodotSharp's Vector3I
        /// prints its components. It also lacks the == and != operators the real struct has.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    }

    public partial struct Quaternion
    {
        public float X;
        public float Y;
        public float Z;
        public float W;
        /// <summary>
        /// Quaternion, Rect2I and Aabb here have no equality operators or ToString of their own,
        /// unlike GodotSharp's. So == on them does not compile, and ToString gives the type name.
        /// </summary>
        public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public static Quaternion Identity => new(0, 0, 0, 1);
    }

    public partial struct Rect2I
    {
        public Vector2I Position { get; set; }
        public Vector2I Size { get; set; }
        public Rect2I(Vector2I position, Vector2I size) { Position = position; Size = size; }
    }

    public partial struct Aabb
    {
        public Vector3 Position { get; set; }
        public Vector3 Size { get; set; }
        public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }
    }

    public partial struct Color : IEquatable<Color>
    {
        public float R;
        public float G;
        public float B;
        public float A;
        public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
        public Color(Color c, float a = 1f) { R = c.R; G = c.G; B = c.B; A = a; }

        public static Color FromHtml(ReadOnlySpan<char> rgba)
        {
            if (!TryParseHtml(rgba, out var c)) throw new ArgumentOutOfRangeException(nameof(rgba), "Invalid color code: " + rgba.ToString());
            return c;
        }

        public static bool HtmlIsValid(ReadOnlySpan<char> color) => TryParseHtml(color, out _);

        static bool TryParseHtml(ReadOnlySpan<char> s, out Color c)
        {
            c = default;
            if (s.Length > 0 && s[0] == '#') s = s[1..];
            if (s.Length is not (3 or 4 or 6 or 8)) return false;
            bool shortForm = s.Length <= 4;
            int n = shortForm ? s.Length : s.Length / 2;
            var parts = new float[4] { 1, 1, 1, 1 };
            for (int i = 0; i < n; i++)
            {
                var part = shortForm ? new string(s[i], 2) : s.Slice(i * 2, 2).ToString();
                if (!int.TryParse(part, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v)) return false;
                parts[i] = v / 255f;
            }
            c = new Color(parts[0], parts[1], parts[2], parts[3]);
            return true;
        }

        public Color Lerp(Color to, float weight) =>
            new(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);

        public Color Lightened(float amount) => new(R + (1 - R) * amount, G + (1 - G) * amount, B + (1 - B) * amount, A);

        static int Byte(float v) => (int)MathF.Round(Math.Clamp(v, 0f, 1f) * 255f);

        public string ToHtml(bool includeAlpha = true) =>
            $"{Byte(R):x2}{Byte(G):x2}{Byte(B):x2}" + (includeAlpha ? $"{Byte(A):x2}" : "");

        public uint ToRgba32() => (uint)(Byte(R) << 24 | Byte(G) << 16 | Byte(B) << 8 | Byte(A));

        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);
        public bool Equals(Color o) => R == o.R && G == o.G && B == o.B && A == o.A;
        public override bool Equals(object obj) => obj is Color o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(R, G, B, A);
        public override string ToString() => $"({R}, {G}, {B}, {A})";
    }

    public static partial class Colors
    {
        public static Color White => new(1, 1, 1, 1);
        public static Color Transparent => new(1, 1, 1, 0);
    }

    public static partial class Mathf
    {
        public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float MoveToward(float from, float to, float delta) =>
            MathF.Abs(to - from) <= delta ? to : from + MathF.Sign(to - from) * delta;
    }
}
