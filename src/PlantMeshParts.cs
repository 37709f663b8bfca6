/*
 * Splits one readable mesh into child objects by material. Extract sorts each submesh slot into a
 * part by the words in its material's name, and Build copies each part's slots into a new mesh
 * with compacted vertices on a new child of the instance, after which the root renderer is
 * switched off. LocalCanopyBounds reuses the same sorting to measure the non-pot geometry without
 * building anything.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Splits a stage model, one mesh with a material slot per part, into child parts by material:
/// the pot (planter, tray, soil), the canopy (leaves, stems), the bloom and the fruit.
/// </summary>
public static class PlantMeshParts
{
    public struct Parts
    {
        public Transform pot;
        public Transform canopy;
        public Transform bloom;
        public Transform fruit;
    }

    private enum Part { Pot, Canopy, Bloom, Fruit }

    /// <summary>
    /// Each part becomes a child with its own mesh and the root's renderer is turned off. Without a
    /// readable mesh or a pot slot nothing is split, and every part is null.
    /// </summary>
    public static Parts Extract(GameObject instance)
    {
        var parts = new Parts();
        var filter = instance.GetComponent<MeshFilter>();
        var renderer = instance.GetComponent<MeshRenderer>();
        var mesh = filter != null ? filter.sharedMesh : null;
        // Vertices and triangles are read back on the CPU below, which Unity allows only for a
        // readable mesh; after either early return the root renderer stays on.
        if (renderer == null || mesh == null || !mesh.isReadable) return parts;

        var materials = renderer.sharedMaterials;
        // One list per Part, indexed by its int value. A list stays null until a slot lands in
        // that part, and Build turns a null list into a null part.
        var slots = new List<int>[4];
        for (int slot = 0; slot < mesh.subMeshCount; slot++)
        {
            // A slot past the end of the materials array is classified like a missing material,
            // which ends as Canopy. For example, 3 submeshes with 2 materials put slot 2 in the
            // canopy.
            var part = Classify(slot < materials.Length ? materials[slot] : null);
            (slots[(int)part] ??= new List<int>()).Add(slot);
        }
        if (slots[(int)Part.Pot] == null) return parts;

        parts.pot = Build(instance, renderer, mesh, materials, slots[(int)Part.Pot], "Pot");
        parts.canopy = Build(instance, renderer, mesh, materials, slots[(int)Part.Canopy], "Canopy");
        parts.bloom = Build(instance, renderer, mesh, materials, slots[(int)Part.Bloom], "Bloom");
        parts.fruit = Build(instance, renderer, mesh, materials, slots[(int)Part.Fruit], "Fruit");
        renderer.enabled = false;
        return parts;
    }

    /// <summary>The mesh-space bounds of the vertices that the non-pot slots use; empty when there are none.</summary>
    public static Bounds LocalCanopyBounds(Mesh mesh, Material[] materials)
    {
        var bounds = new Bounds(Vector3.zero, Vector3.zero);
        if (mesh == null) return bounds;
        var vertices = mesh.vertices;
        bool any = false;
        for (int slot = 0; slot < mesh.subMeshCount; slot++)
        {
            var material = materials != null && slot < materials.Length ? materials[slot] : null;
            if (Classify(material) == Part.Pot) continue;
            foreach (int index in mesh.GetTriangles(slot))
            {
                // The first vertex seeds the bounds, since growing the zero-size bounds at the
                // origin would always include the origin.
                if (!any) bounds = new Bounds(vertices[index], Vector3.zero);
                else bounds.Encapsulate(vertices[index]);
                any = true;
            }
        }
        return bounds;
    }

    public static Vector3 BottomCenter(Bounds bounds) => new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);

    private static Part Classify(Material material)
    {
        string name = material != null ? material.name.ToLowerInvariant() : string.Empty;
        // Pot words are tested first, so a material named "Flowerpot" matches "pot" and is a Pot
        // before "flower" is checked. A null material gives an empty name and falls through to
        // Canopy.
        if (name.Contains("planter") || name.Contains("pot") || name.Contains("tray") || name.Contains("soil") || name.Contains("perlite")) return Part.Pot;
        if (name.Contains("petal") || name.Contains("flower")) return Part.Bloom;
        if (name.Contains("fruit") || name.Contains("seed") || name.Contains("calyx")) return Part.Fruit;
        return Part.Canopy;
    }

    /// <summary>A child holding only the given slots' triangles, over only the vertices they use.</summary>
    private static Transform Build(GameObject instance, MeshRenderer source, Mesh mesh, Material[] materials, List<int> slots, string partName)
    {
        if (slots == null) return null;
        Vector3[] vertices = mesh.vertices, normals = mesh.normals;
        Vector2[] uvs = mesh.uv;
        // remap takes an old vertex index to its new one, and used lists old indices in first-use
        // order, so new index i is old vertex used[i]. For example, triangles 7,3,7 become 0,1,0
        // with used = [7,3].
        var remap = new Dictionary<int, int>();
        var used = new List<int>();
        var triangles = new int[slots.Count][];
        for (int s = 0; s < slots.Count; s++)
        {
            triangles[s] = mesh.GetTriangles(slots[s]);
            for (int i = 0; i < triangles[s].Length; i++)
            {
                int index = triangles[s][i];
                if (!remap.TryGetValue(index, out int mapped))
                {
                    mapped = used.Count;
                    remap[index] = mapped;
                    used.Add(index);
                }
                triangles[s][i] = mapped;
            }
        }

        var partMesh = new Mesh { name = mesh.name + "_" + partName };
        partMesh.SetVertices(used.ConvertAll(i => vertices[i]).ToArray());
        // A channel is copied only when it has one entry per vertex, so an empty normals or UV
        // array is skipped.
        if (normals.Length == vertices.Length) partMesh.SetNormals(used.ConvertAll(i => normals[i]).ToArray());
        if (uvs.Length == vertices.Length) partMesh.SetUVs(0, used.ConvertAll(i => uvs[i]).ToArray());
        partMesh.subMeshCount = slots.Count;
        var partMaterials = new Material[slots.Count];
        for (int s = 0; s < slots.Count; s++)
        {
            partMesh.SetTriangles(triangles[s], s);
            partMaterials[s] = slots[s] < materials.Length ? materials[slots[s]] : null;
        }
        partMesh.RecalculateBounds();

        var part = new GameObject(partName);
        // Keeping the local pose at identity puts the child exactly on the root, so the copied
        // mesh-space vertices land where the root drew them.
        part.transform.SetParent(instance.transform, false);
        part.AddComponent<MeshFilter>().sharedMesh = partMesh;
        var renderer = part.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = partMaterials;
        renderer.shadowCastingMode = source.shadowCastingMode;
        return part.transform;
    }
}
