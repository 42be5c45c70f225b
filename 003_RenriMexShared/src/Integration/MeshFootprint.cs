using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace RenriMex.Shared.Integration;

/// <summary>
/// Reads a GLB mesh's bounding box without loading a 3D importer. The JSON chunk of the file is read directly here
/// rather than through any library.
///
/// Walks the scene the way the format intends, rather than taking a flat union of the POSITION min/max: one mesh can be
/// instantiated by many nodes, so its vertices have to be carried through each node's full transform, and a model is
/// often wrapped in a unit-conversion node, so reading the vertices as authored would give the wrong size.
/// </summary>
public static class MeshFootprint
{
    /// <summary>
    /// The world-space extent of a built mesh, in grid units.
    /// </summary>
    public readonly record struct Extent(double X, double Y, double Z)
    {
        /// <summary>Whole tiles spanned on X at the given tile width. Never below 1 — an object smaller than a tile still
        /// occupies one.</summary>
        public int TilesX(double unitsPerTile) => Tiles(X, unitsPerTile);
        /// <summary>
        /// Same rounding as X: the Z extent divided by the tile width, rounded half away from zero,
        /// floored at one tile.
        /// </summary>
        public int TilesZ(double unitsPerTile) => Tiles(Z, unitsPerTile);

        private static int Tiles(double size, double unitsPerTile)
        {
            // A zero or negative tile width is treated as 1 so the division can't blow up or flip
            // sign; the size is then counted in raw units.
            double per = unitsPerTile <= 0 ? 1 : unitsPerTile;
            // Half rounds up, so 2.5 tiles reports 3 and 2.4 reports 2. Example: size 3.0 at 2.0
            // per tile gives 1.5, which rounds to 2.
            int n = (int)Math.Round(size / per, MidpointRounding.AwayFromZero);
            // Rounding can reach 0 for a sliver such as 0.3 tiles, and the floor lifts it back to
            // 1.
            return Math.Max(1, n);
        }
    }

    /// <summary>Null when the extent can't be read at all — a missing file, a GLB with no JSON chunk, or a mesh with no
    /// POSITION data.</summary>
    public static Extent? Measure(string glbPath)
    {
        Bounds? bounds = MeasureBounds(glbPath);
        return bounds is { } b ? new Extent(b.SizeX, b.SizeY, b.SizeZ) : null;
    }

    /// <summary>The world-space box itself, for callers that need to place the mesh rather than just size it.</summary>
    public static Bounds? MeasureBounds(string glbPath)
    {
        try
        {
            // An empty string means the file isn't a GLB or has no JSON first chunk. Both cases
            // end in null here.
            string json = ReadJsonChunk(glbPath);
            if (json.Length == 0)
            {
                return null;
            }

            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (!root.TryGetProperty("meshes", out JsonElement meshes))
            {
                return null;
            }

            // A default JsonElement has ValueKind Undefined. MeshBox and the node walk test the
            // kind, so a missing array reads as "no data" rather than throwing.
            JsonElement accessors = root.TryGetProperty("accessors", out JsonElement accessorList) ? accessorList : default;
            JsonElement nodes = root.TryGetProperty("nodes", out JsonElement nodeList) ? nodeList : default;

            // Per-mesh vertex boxes in mesh-local space.
            List<(double[] Min, double[] Max)?> meshBoxes = new List<(double[], double[])?>();
            // meshBoxes is indexed by mesh position. Null entries are kept so that a node's `mesh`
            // index still lines up with the right box.
            foreach (JsonElement mesh in meshes.EnumerateArray())
            {
                meshBoxes.Add(MeshBox(mesh, accessors));
            }

            // The lo/hi accumulators start inverted, so the first point written sets both. They
            // are only read back when `any` is true.
            double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue };
            double[] hi = { double.MinValue, double.MinValue, double.MinValue };
            bool any = false;

            if (nodes.ValueKind == JsonValueKind.Array)
            {
                // Every node listed as some node's child. A node never listed as a child is a root.
                HashSet<int> hasParent = new HashSet<int>();
                foreach (JsonElement node in nodes.EnumerateArray())
                {
                    if (node.TryGetProperty("children", out JsonElement children))
                    {
                        foreach (JsonElement c in children.EnumerateArray())
                        {
                            // Child indices are collected before walking, because a node can be
                            // listed as a child of a node that appears later in the array.
                            hasParent.Add(c.GetInt32());
                        }
                    }
                }

                s_walked = new HashSet<int>();
                int index = 0;
                foreach (JsonElement node in nodes.EnumerateArray())
                {
                    if (!hasParent.Contains(index))
                    {
                        // Only roots start a walk. Children are reached through their parent's
                        // world matrix, so starting them again from identity would add a second,
                        // untransformed copy.
                        Walk(nodes, index, Identity(), meshBoxes, lo, hi, ref any, 0);
                    }

                    index++;
                }
            }

            // No node array, or no node placed a mesh: fall back to the flat union of the mesh boxes.
            if (!any)
            {
                // The boxes are used untransformed here, so any unit-conversion wrapper is lost in
                // this path.
                foreach ((double[] Min, double[] Max)? box in meshBoxes)
                {
                    if (box is null)
                    {
                        continue;
                    }

                    any = true;
                    for (int a = 0; a < 3; a++)
                    {
                        lo[a] = Math.Min(lo[a], box.Value.Min[a]);
                        hi[a] = Math.Max(hi[a], box.Value.Max[a]);
                    }
                }
            }

            if (!any)
            {
                return null;
            }

            return new Bounds(lo[0], lo[1], lo[2], hi[0], hi[1], hi[2]);
        }
        catch
        {
            // A file that's mid-write, or one this reader doesn't understand, is reported as "no measurement" rather than
            // an exception.
            return null;
        }
    }

    /// <summary>World-space axis-aligned bounds.</summary>
    public readonly record struct Bounds(double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ)
    {
        public double SizeX => MaxX - MinX;
        public double SizeY => MaxY - MinY;
        public double SizeZ => MaxZ - MinZ;
    }

    private static string ReadJsonChunk(string glbPath)
    {
        using FileStream stream = File.OpenRead(glbPath);
        using BinaryReader reader = new BinaryReader(stream, Encoding.UTF8);

        // This checks the little-endian magic word at offset 0.
        if (reader.ReadUInt32() != 0x46546C67) // "glTF"
        {
            return ""; // not a GLB
        }
        // The version and the total-length words are read and discarded. Neither is needed to find
        // the first chunk.
        reader.ReadUInt32();
        reader.ReadUInt32();

        uint chunkLength = reader.ReadUInt32();
        uint chunkType = reader.ReadUInt32();
        // Only a JSON chunk in first position is accepted. Any other first chunk counts as
        // unreadable.
        if (chunkType != 0x4E4F534A) // "JSON"
        {
            return "";
        }
        // The format pads chunks with spaces (0x20), so the JSON is complete inside `chunkLength`.
        return Encoding.UTF8.GetString(reader.ReadBytes((int)chunkLength));
    }

    /// <summary>
    /// Unions the accessor min/max of every primitive's POSITION. Primitives without usable bounds
    /// are skipped, and the result is null if none had them.
    /// </summary>
    private static (double[] Min, double[] Max)? MeshBox(JsonElement mesh, JsonElement accessors)
    {
        if (accessors.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        if (!mesh.TryGetProperty("primitives", out JsonElement primitives))
        {
            return null;
        }

        double[] min = { double.MaxValue, double.MaxValue, double.MaxValue };
        double[] max = { double.MinValue, double.MinValue, double.MinValue };
        bool found = false;

        foreach (JsonElement primitive in primitives.EnumerateArray())
        {
            if (!primitive.TryGetProperty("attributes", out JsonElement attributes))
            {
                continue;
            }
            if (!attributes.TryGetProperty("POSITION", out JsonElement accessorIndex))
            {
                continue;
            }

            int idx = accessorIndex.GetInt32();
            if (idx < 0 || idx >= accessors.GetArrayLength())
            {
                continue;
            }

            JsonElement accessor = accessors[idx];
            if (!accessor.TryGetProperty("min", out JsonElement accMin) || !accessor.TryGetProperty("max", out JsonElement accMax))
            {
                continue;
            }
            // Only 3-component bounds are accepted, because the corner code reads exactly three
            // axes.
            if (accMin.GetArrayLength() != 3 || accMax.GetArrayLength() != 3)
            {
                continue;
            }

            found = true;
            for (int i = 0; i < 3; i++)
            {
                min[i] = Math.Min(min[i], accMin[i].GetDouble());
                max[i] = Math.Max(max[i], accMax[i].GetDouble());
            }
        }

        return found ? (min, max) : null;
    }

    // Nodes already entered during the current measurement on this thread. Each node is walked at most once.
    [ThreadStatic]
    private static HashSet<int>? s_walked;

    // Depth is bounded, because a crafted file with a cyclic `children` list would otherwise recurse until the stack
    // gave out — and this runs over mod content the player may not have written.
    private static void Walk(
        JsonElement nodes,
        int index,
        double[] parent,
        List<(double[] Min, double[] Max)?> meshBoxes,
        double[] lo,
        double[] hi,
        ref bool any,
        int depth)
    {
        // The same depth cap also stops a legal but very deep hierarchy past 64 levels.
        // Out-of-range child indices are ignored.
        if (depth > 64 || index < 0 || index >= nodes.GetArrayLength() || (s_walked != null && !s_walked.Add(index)))
        {
            return;
        }

        JsonElement node = nodes[index];
        // The parent comes first: world = parent × local, so the node's own transform is applied
        // to points before its ancestors'.
        double[] world = Multiply(parent, LocalMatrix(node));

        if (node.TryGetProperty("mesh", out JsonElement meshRef))
        {
            int meshIndex = meshRef.GetInt32();
            if (meshIndex >= 0 && meshIndex < meshBoxes.Count && meshBoxes[meshIndex] is { } box)
            {
                // Eight corners, not the min and max of them — with a rotation or a negative scale the corner attaining an
                // extreme isn't the one the bounding box was built from, so transforming only min/max would miss it.
                for (int c = 0; c < 8; c++)
                {
                    // Bits 0, 1 and 2 of c choose min or max on X, Y and Z, which enumerates all
                    // eight box corners.
                    double[] corner =
                    {
                        (c & 1) == 0 ? box.Min[0] : box.Max[0],
                        (c & 2) == 0 ? box.Min[1] : box.Max[1],
                        (c & 4) == 0 ? box.Min[2] : box.Max[2],
                    };
                    double[] p = Transform(world, corner);

                    any = true;
                    for (int a = 0; a < 3; a++)
                    {
                        lo[a] = Math.Min(lo[a], p[a]);
                        hi[a] = Math.Max(hi[a], p[a]);
                    }
                }
            }
        }

        if (node.TryGetProperty("children", out JsonElement children))
        {
            foreach (JsonElement child in children.EnumerateArray())
            {
                Walk(nodes, child.GetInt32(), world, meshBoxes, lo, hi, ref any, depth + 1);
            }
        }
    }

    private static double[] Identity() => new double[]
    {
        1, 0, 0, 0,
        0, 1, 0, 0,
        0, 0, 1, 0,
        0, 0, 0, 1,
    };

    /// <summary>A node's local matrix, column-major. A `matrix` property is used whole; otherwise it is composed from
    /// translation, rotation (a quaternion) and scale.</summary>
    private static double[] LocalMatrix(JsonElement node)
    {
        // A matrix without exactly 16 entries is ignored, and the node falls back to TRS.
        if (node.TryGetProperty("matrix", out JsonElement m) && m.GetArrayLength() == 16)
        {
            double[] raw = new double[16];
            for (int i = 0; i < 16; i++)
            {
                raw[i] = m[i].GetDouble();
            }
            return raw;
        }

        // The defaults are the identity parts: translation 0, scale 1, and quaternion (0,0,0,1).
        double[] t = Read3(node, "translation", 0);
        double[] s = Read3(node, "scale", 1);
        double[] q = { 0, 0, 0, 1 };
        if (node.TryGetProperty("rotation", out JsonElement r) && r.GetArrayLength() == 4)
        {
            for (int i = 0; i < 4; i++)
            {
                q[i] = r[i].GetDouble();
            }
        }

        double x = q[0], y = q[1], z = q[2], w = q[3];
        // This is a column-major rotation from a unit quaternion. A non-normalized quaternion is
        // not rescaled, so it also scales the mesh.
        double[] rot =
        {
            1 - 2 * (y * y + z * z), 2 * (x * y + z * w), 2 * (x * z - y * w),
            2 * (x * y - z * w), 1 - 2 * (x * x + z * z), 2 * (y * z + x * w),
            2 * (x * z + y * w), 2 * (y * z - x * w), 1 - 2 * (x * x + y * y),
        };

        // Each rotation column is scaled by its own axis factor, which gives T·R·S. Translation
        // sits in elements 12 to 14.
        return new double[]
        {
            rot[0] * s[0], rot[1] * s[0], rot[2] * s[0], 0,
            rot[3] * s[1], rot[4] * s[1], rot[5] * s[1], 0,
            rot[6] * s[2], rot[7] * s[2], rot[8] * s[2], 0,
            t[0], t[1], t[2], 1,
        };
    }

    private static double[] Read3(JsonElement node, string name, double fallback)
    {
        double[] v = { fallback, fallback, fallback };
        if (node.TryGetProperty(name, out JsonElement e) && e.GetArrayLength() == 3)
        {
            for (int i = 0; i < 3; i++)
            {
                v[i] = e[i].GetDouble();
            }
        }
        return v;
    }

    private static double[] Multiply(double[] a, double[] b)
    {
        double[] result = new double[16];
        for (int c = 0; c < 4; c++)
        {
            for (int r = 0; r < 4; r++)
            {
                double sum = 0;
                for (int k = 0; k < 4; k++)
                {
                    // Both operands are column-major: element (row r, column c) is at index c*4+r.
                    sum += a[k * 4 + r] * b[c * 4 + k];
                }
                result[c * 4 + r] = sum;
            }
        }
        return result;
    }

    /// <summary>
    /// This applies the affine part only, treating p as a point with w = 1. The bottom row is
    /// assumed to be (0,0,0,1).
    /// </summary>
    private static double[] Transform(double[] m, double[] p) => new double[]
    {
        (m[0] * p[0]) + (m[4] * p[1]) + (m[8] * p[2]) + m[12],
        (m[1] * p[0]) + (m[5] * p[1]) + (m[9] * p[2]) + m[13],
        (m[2] * p[0]) + (m[6] * p[1]) + (m[10] * p[2]) + m[14],
    };
}
