using Godot;
using RenriMex.ModLoader;

namespace RenriMex.AssetBridge;

public partial class AssetBridgeLoader
{
    /// <summary>
    /// The hull outline grows along TANGENT. A model whose file carries no tangents gets, on every surface that lacks
    /// them, the smoothed normals of <see cref="OutlineTangents.FromNormals"/> as its tangents, so the hull grows
    /// outward without splitting at hard edges.
    /// </summary>
    private void EnsureTangents(string disk, Node root, bool fileCarriesTangents)
    {
        if (fileCarriesTangents || root == null) return;
        int filled = 0;
        foreach (var mi in AllMeshInstances(root))
        {
            if (mi.Mesh is not ArrayMesh mesh) continue;
            var rebuilt = new ArrayMesh { ResourceName = mesh.ResourceName };
            bool changed = false;
            for (int s = 0; s < mesh.GetSurfaceCount(); s++)
            {
                var arrays = mesh.SurfaceGetArrays(s);
                var positions = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
                var normals = arrays[(int)Mesh.ArrayType.Normal].AsVector3Array();
                if (((long)mesh.SurfaceGetFormat(s) & (long)Mesh.ArrayFormat.FormatTangent) == 0
                    && positions.Length > 0 && normals.Length == positions.Length)
                {
                    arrays[(int)Mesh.ArrayType.Tangent] = OutlineTangents.FromNormals(Flat(positions), Flat(normals));
                    changed = true;
                    filled++;
                }
                rebuilt.AddSurfaceFromArrays(mesh.SurfaceGetPrimitiveType(s), arrays);
                rebuilt.SurfaceSetMaterial(s, mesh.SurfaceGetMaterial(s));
            }
            if (changed) mi.Mesh = rebuilt;
        }
        if (filled > 0) _log?.Invoke($"[assets] '{disk}': {filled} surface(s) had no tangents; smoothed normals were stored as tangents for the outline");
    }
}
