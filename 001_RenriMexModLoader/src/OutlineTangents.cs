using System;
using System.Collections.Generic;

namespace RenriMex.ModLoader;

/// <summary>
/// Per-vertex vectors for the outline passes. Vertices are welded by position on a rounded grid,
/// the normals of every vertex at one welded position are summed and renormalised, and each vertex
/// takes its position's result, so copies of one position split by hard edges or UV seams share a
/// single direction.
/// </summary>
public static class OutlineTangents
{
    /// <summary>
    /// Welding cell in position units: positions that round to the same cell share one vector.
    /// </summary>
    public const float Weld = 1e-4f;

    /// <summary>
    /// Per-vertex outline vectors out of per-vertex normals.
    /// </summary>
    /// <param name="positions">Mesh-local positions, 3 floats per vertex (used for welding).</param>
    /// <param name="normals">Per-vertex normals, 3 floats per vertex.</param>
    /// <returns>4 floats per vertex: the unit direction and w = 1.</returns>
    public static float[] FromNormals(float[] positions, float[] normals)
    {
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(normals);
        if (positions.Length % 3 != 0 || normals.Length != positions.Length)
            throw new ArgumentException("positions and normals must be the same number of x, y, z triples");

        // Callers' arrays are validated above, so count is whole vertices.
        int count = positions.Length / 3;

        // Sum the normals at each welded grid point. Rounding rather than truncating keeps a
        // point on a cell boundary with its neighbours.
        var sum = new Dictionary<(long x, long y, long z), (double x, double y, double z)>();
        // Each vertex's cell key is kept so the second pass can look up its position's sum without
        // recomputing.
        var cells = new (long x, long y, long z)[count];
        for (int i = 0; i < count; i++)
        {
            var key = (Cell(positions[3 * i]), Cell(positions[3 * i + 1]), Cell(positions[3 * i + 2]));
            cells[i] = key;
            // A new key yields a zero default tuple, so the first vertex at a position starts its
            // sum from zero.
            sum.TryGetValue(key, out var total);
            sum[key] = (total.x + normals[3 * i], total.y + normals[3 * i + 1], total.z + normals[3 * i + 2]);
        }

        // Normalise once per POSITION key: a degenerate sum falls back to the vertex's own
        // normal, then +Y.
        var tangent = new float[4 * count];
        for (int i = 0; i < count; i++)
        {
            var direction = sum[cells[i]];
            double length = Math.Sqrt(direction.x * direction.x + direction.y * direction.y + direction.z * direction.z);
            // Opposed normals at one position can cancel, e.g. (0,0,1)+(0,0,-1) sums to zero
            // length, which would divide by zero.
            if (length < 1e-4)
            {
                // Degenerate position: take this vertex's own normal, then +Y.
                direction = (normals[3 * i], normals[3 * i + 1], normals[3 * i + 2]);
                length = Math.Sqrt(direction.x * direction.x + direction.y * direction.y + direction.z * direction.z);
                if (length < 1e-9) { direction = (0, 1, 0); length = 1; }
            }

            // Every output vector is unit length and w is always 1; the direction is shared by all
            // vertices in one cell unless the sum was degenerate.
            tangent[4 * i] = (float)(direction.x / length);
            tangent[4 * i + 1] = (float)(direction.y / length);
            tangent[4 * i + 2] = (float)(direction.z / length);
            tangent[4 * i + 3] = 1f;
        }
        return tangent;
    }

    /// <summary>
    /// With Weld = 1e-4, positions 0.00004 and 0.00006 round to cells 0 and 1, so near neighbours
    /// can still land in different cells.
    /// </summary>
    private static long Cell(float v) => (long)Math.Round(v / Weld);
}
