/*
 * Builds a Fruit group of three sphere berries, each with flesh, seed, calyx and leaf materials,
 * and binds FruitGrowth to it. It then poses the group with pairs of values and checks which
 * berries are active and how they are scaled. It also checks the per-slot property blocks, where
 * the second value moves the flesh colour from green at 0 to red at 1.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class FruitGrowthTests : SceneTest
{
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

    [Fact]
    public void BerriesAppearAlongTheRowAndOnlyTheFleshRipens()
    {
        var group = new GameObject("Fruit");
        var berries = Enumerable.Range(0, 3).Select(i =>
        {
            var berry = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            berry.name = "Berry_" + i;
            berry.transform.SetParent(group.transform, false);
            // Slot 0 holds the flesh material, so the checks below can show that only slot 0 gets
            // a property block and slots 1 to 3 stay empty.
            berry.GetComponent<MeshRenderer>().sharedMaterials = new[] { Named("FruitFlesh"), Named("Fruit_Seed"), Named("Calyx"), Named("Leaf") };
            return berry;
        }).ToArray();
        var growth = group.AddComponent<FruitGrowth>();
        growth.Bind();

        growth.Pose(0.01f, 0f);
        Assert.False(group.activeSelf);

        // The first berries are budding, the last not yet born.
        growth.Pose(0.23f, 0f);
        Assert.True(group.activeSelf);
        Assert.Equal(new[] { true, true, false }, berries.Select(b => b.activeSelf));
        var bud = berries[1].transform.localScale;
        Assert.True(berries[0].transform.localScale.x > bud.x);
        // A budding berry is flatter than it is wide, and under 0.3 across.
        Assert.True(bud.y < bud.x && bud.x < 0.3f);

        growth.Pose(1f, 1f);
        Assert.All(berries, b => Assert.Equal(Vector3.one, b.transform.localScale));
        var block = new MaterialPropertyBlock();
        var first = berries[0].GetComponent<MeshRenderer>();
        first.GetPropertyBlock(block, 0);
        Near(new Color(0.86f, 0.035f, 0.055f), block.GetColor(BaseColor));
        Assert.Same(Texture2D.whiteTexture, block.GetTexture(Shader.PropertyToID("_BaseColorMap")));
        foreach (int slot in new[] { 1, 2, 3 })
        {
            first.GetPropertyBlock(block, slot);
            Assert.True(block.isEmpty);
        }
        // The last berry lags behind the first.
        berries[2].GetComponent<MeshRenderer>().GetPropertyBlock(block, 0);
        // The first berry's flesh has reached a green of 0.035 at this pose, so a green above 0.1
        // shows the last berry is still short of full red.
        Assert.True(block.GetColor(BaseColor).g > 0.1f);

        growth.Pose(1f, 0f);
        first.GetPropertyBlock(block, 0);
        Near(new Color(0.42f, 0.64f, 0.16f), block.GetColor(BaseColor));
    }
}
