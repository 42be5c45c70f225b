using System;
using System.Collections.Generic;

namespace RenriMex.ModLoader;

/// <summary>
/// Smoothed normals for an outline pass, stored as tangents. Vertex copies at the same position
/// (within <see cref="Weld"/>) share one averaged normal, so a hard edge that writes a point
/// several times over, each copy with its own face's normal, still gets one direction to push
/// the outline along and the outline doesn't split at the crease.
///
/// The sums are built in double and reduced to floats once. Because duplicates of one welded
/// position sum the same set of normals however the mesh is stitched, the result depends on
/// geometry alone.
/// </summary>
public static class OutlineTangents
{
    /// <summary>
    /// How close two vertex copies of the same mesh point must be to be the same vertex.
    /// </summary>
    public const float Weld = 0.0001f;

    /// <summary>
    /// Tangents for one surface, four floats per vertex: the smoothed normal's x, y, z and a
    /// fourth component that is always 1.
    /// </summary>
    /// <param name="positions">Positions, three per vertex (x, y, z).</param>
    /// <param name="normals">The surface's own normals, three per vertex, in the same order.</param>
    public static float[] FromNormals(float[] positions, float[] normals)
    {
        // Unlike the mod parsers, this helper throws on bad input, because its input comes from a
        // mesh rather than from a file.
        if (positions == null || normals == null) throw new ArgumentNullException();
        if (positions.Length % 3 != 0 || normals.Length != positions.Length)
            throw new ArgumentException("positions and normals must be the same number of x, y, z triples");

        int n = positions.Length / 3;

        // Smoothed normal per welded position: summed normals, then normalised once.
        var sum = new Dictionary<(long, long, long), (double x, double y, double z)>();
        var keys = new (long, long, long)[n];
        for (int v = 0; v < n; v++)
        {
            var key = (Cell(positions[3 * v]), Cell(positions[3 * v + 1]), Cell(positions[3 * v + 2]));
            keys[v] = key;
            // The first copy at a position finds no entry and starts from (0, 0, 0), so one loop
            // both creates and adds.
            sum.TryGetValue(key, out var a);
            sum[key] = (a.x + normals[3 * v], a.y + normals[3 * v + 1], a.z + normals[3 * v + 2]);
        }

        var tangents = new float[4 * n];
        for (int v = 0; v < n; v++)
        {
            var s = sum[keys[v]];
            double len = Math.Sqrt(s.x * s.x + s.y * s.y + s.z * s.z);
            // Opposite normals that share a position, for example the two sides of a
            // zero-thickness sheet, sum to almost nothing. Normalising that sum would give a
            // direction set by rounding alone.
            if (len < 1e-4)
            {
                // The normals at this position cancel out: fall back to the copy's own normal,
                // and to straight up if that is zero too.
                s = (normals[3 * v], normals[3 * v + 1], normals[3 * v + 2]);
                len = Math.Sqrt(s.x * s.x + s.y * s.y + s.z * s.z);
                if (len < 1e-9) { s = (0, 1, 0); len = 1; }
            }
            tangents[4 * v] = (float)(s.x / len);
            tangents[4 * v + 1] = (float)(s.y / len);
            tangents[4 * v + 2] = (float)(s.z / len);
            // w is fixed at 1 because only x, y and z carry the outline direction.
            tangents[4 * v + 3] = 1f;
        }
        return tangents;
    }

    /// <summary>
    /// A position is rounded to a grid of Weld-sized cells: 0.00014 goes to cell 1 and 0.00016 to
    /// cell 2. Only copies in the same cell share a normal.
    /// </summary>
    private static long Cell(float v) => (long)Math.Round(v / Weld);
}
