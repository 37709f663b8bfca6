/*
 * Checks how PlantMeshParts splits a stage prefab by its submesh materials. The Planter and Soil
 * submeshes become a shared pot, and the rest becomes a canopy set under a Canopy_Grow pivot at
 * the soil line. Models without those materials are left whole. LeafSway rocks a leaf about its
 * rest rotation.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class PlantMeshPartsTests : SceneTest
{
    [Fact]
    public void StagePrefabsAreSplitIntoOnePotAndPivotedCanopies()
    {
        var view = PlantGrowthView.Create(new GameObject("Root").transform, Vector3.zero, new[] { StagePrefab("StageA"), StagePrefab("StageB") });

        // Only the first stage's pot is moved to the view root and shown. Later stages keep theirs
        // inactive, so one pot stands for all of them.
        var pots = view.GetComponentsInChildren<Transform>(true).Where(t => t.name == "Pot").ToArray();
        Assert.Equal(2, pots.Length);
        Assert.Same(view.transform, pots[0].parent);
        Assert.True(pots[0].gameObject.activeSelf);
        Assert.Equal("StageB", pots[1].parent.name);
        Assert.False(pots[1].gameObject.activeSelf);
        Assert.Equal(new[] { "Planter", "Soil" }, pots[0].GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.name));
        foreach (var stage in new[] { "StageA", "StageB" })
        {
            var root = Named<Transform>(view, stage);
            // The stage root's full mesh is no longer drawn; its parts are drawn instead.
            Assert.False(root.GetComponent<MeshRenderer>().enabled);
            var grow = Named<Transform>(root, "Canopy_Grow");
            // The plant's bounds start at the soil line, y = 0.1.
            Assert.Equal(0.1f, grow.localPosition.y, 4);
            Assert.Equal(new[] { "Canopy", "Bloom", "Fruit" }, Enumerable.Range(0, grow.childCount).Select(i => grow.GetChild(i).name));
            // The canopy part's own bounds also start at 0.1, so the pot triangles below the soil
            // line are not part of it.
            Assert.Equal(0.1f, grow.GetChild(0).GetComponent<MeshRenderer>().bounds.min.y, 4);
        }

        // At full growth only the last stage shows, with its grow pivot at full scale.
        view.SetGrowth(1f);
        Frames(60);

        Assert.False(Named<Transform>(view, "StageA").gameObject.activeSelf);
        Assert.True(Named<Transform>(view, "StageB").gameObject.activeSelf);
        Assert.Equal(Vector3.one, Named<Transform>(view, "StageB").GetComponentsInChildren<Transform>().Single(t => t.name == "Canopy_Grow").localScale);
    }

    [Fact]
    public void ModelWithoutAPotIsTakenWhole()
    {
        var prefab = StagePrefab("Plain", withPot: false);

        // Without Planter and Soil materials, Extract finds neither a canopy nor a pot.
        var parts = PlantMeshParts.Extract(Object.Instantiate(prefab, null));
        Assert.Null(parts.canopy);
        Assert.Null(parts.pot);

        var view = PlantGrowthView.Create(new GameObject("Root").transform, Vector3.zero, new[] { prefab, StagePrefab("Plain2", withPot: false) });
        var instance = Named<Transform>(view, "Plain");
        // Such a model keeps its own renderer and gets no child parts and no pot.
        Assert.True(instance.GetComponent<MeshRenderer>().enabled);
        Assert.Equal(0, instance.childCount);
        Assert.DoesNotContain(view.GetComponentsInChildren<Transform>(true), t => t.name == "Pot");
    }

    [Fact]
    public void CanopyBoundsLeaveOutThePotAndAreEmptyWithoutAMesh()
    {
        var prefab = StagePrefab("Stage");
        var mesh = prefab.GetComponent<MeshFilter>().sharedMesh;

        // The Leaf triangle spans 0.1 to 0.3. The planter and soil triangles below it are left
        // out, and the petal and fruit triangles lie inside that range.
        var bounds = PlantMeshParts.LocalCanopyBounds(mesh, prefab.GetComponent<MeshRenderer>().sharedMaterials);

        Assert.Equal(0.1f, bounds.min.y, 4);
        Assert.Equal(0.3f, bounds.max.y, 4);
        Assert.Equal(new Vector3(bounds.center.x, 0.1f, bounds.center.z), PlantMeshParts.BottomCenter(bounds));
        // No mesh gives an empty box.
        Assert.Equal(Vector3.zero, PlantMeshParts.LocalCanopyBounds(null, null).size);
    }

    [Fact]
    public void LeafSwayMovesAboutItsRestWithinItsAmount()
    {
        var leaf = new GameObject("Leaf");
        leaf.transform.localRotation = Quaternion.Euler(0f, 30f, 0f);
        var rest = leaf.transform.localRotation;
        leaf.AddComponent<LeafSway>().Configure(2f, 1f);

        float widest = 0f;
        for (int frame = 0; frame < 40; frame++)
        {
            Frames(1);
            // The angle between two rotations is 2 acos |dot|, and Min keeps a dot that rounds
            // past 1 inside Acos's range.
            float angle = 2f * Mathf.Rad2Deg * (float)System.Math.Acos(Mathf.Min(1f, Mathf.Abs(Quaternion.Dot(rest, leaf.transform.localRotation))));
            widest = Mathf.Max(widest, angle);
        }

        // Over forty frames the leaf must move at least half a degree and never past the 2 given
        // to Configure, allowing for rounding.
        Assert.InRange(widest, 0.5f, 2.01f);
    }
}
