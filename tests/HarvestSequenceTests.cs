/*
 * Drives HarvestSequence.Apply with a time and a length of 60. Each fruit is grouped with its
 * calyx under a wrapper and moves from the plant into a bowl that scales up, and the plant's label
 * follows. Applying an earlier time puts everything back.
 */
using UnityEngine;
using Xunit;

public class HarvestSequenceTests : SceneTest
{
    private static readonly Vector3 Pot = new Vector3(0.5f, 0.104f, 0f);

    /// <summary>
    /// Adds an empty named child at a local position under the plant, standing in for a mesh part.
    /// </summary>
    private static Transform Part(PlantGrowthView plant, string name, Vector3 local)
    {
        var part = new GameObject(name).transform;
        part.SetParent(plant.transform, false);
        part.localPosition = local;
        return part;
    }

    [Fact]
    public void FruitIsCarriedIntoTheBowlWithItsCalyxAndBack()
    {
        var root = new GameObject("Root").transform;
        var plant = PlantGrowthView.Create(root, Pot, null);
        // Fruit_7 pairs with Calyx_7 by number even though Calyx_3 is nearer. Fruit_A has no
        // number, so it pairs with the nearest calyx, Calyx_B. Fruit_C gets no calyx and goes into
        // the bowl on its own.
        var byNumber = Part(plant, "Fruit_7", new Vector3(0.05f, 0.2f, 0f));
        Part(plant, "Calyx_3", new Vector3(0.06f, 0.2f, 0f));
        var farCalyx = Part(plant, "Calyx_7", new Vector3(0.3f, 0.2f, 0f));
        var byNearness = Part(plant, "Fruit_A", new Vector3(-0.05f, 0.2f, 0f));
        var nearCalyx = Part(plant, "Calyx_B", new Vector3(-0.05f, 0.21f, 0f));
        var alone = Part(plant, "Fruit_C", new Vector3(0f, 0.25f, 0.2f));
        var harvest = HarvestSequence.Create(root, Pot, plant);
        var bowl = Named<Transform>(harvest, "HarvestBowl");
        Assert.Equal(Vector3.zero, bowl.localScale);

        // At 57 the bowl is partly grown, but the fruit's wrapper still hangs from the plant.
        harvest.Apply(57f, 60);
        Assert.InRange(bowl.localScale.x, 0.1f, 0.9f);
        Assert.Same(plant.transform, byNumber.parent.parent);

        harvest.Apply(60f, 60);
        Assert.Equal(Vector3.one, bowl.localScale);
        Assert.Equal("Harvested", plant.StageLabel);
        Assert.Equal("Fruit_7_Harvest", byNumber.parent.name);
        Assert.Same(byNumber.parent, farCalyx.parent);
        Assert.Same(byNearness.parent, nearCalyx.parent);
        Assert.Same(bowl, byNumber.parent.parent);
        Assert.Same(bowl, alone.parent);
        Assert.Equal(0.0429f, alone.localPosition.y, 4);
        // Calyx_3 matched no fruit, so it stays on the plant.
        Assert.Equal(plant.transform, Named<Transform>(plant, "Calyx_3").parent);

        harvest.Apply(63f, 60);
        Assert.StartsWith("Cycle 2 · ", plant.StageLabel);

        // Going back to 50 undoes it all: the bowl shrinks to zero, the wrapper returns to the
        // fruit's old local position, and the label resets.
        harvest.Apply(50f, 60);
        Assert.Equal(Vector3.zero, bowl.localScale);
        Assert.Same(plant.transform, byNumber.parent.parent);
        Assert.Equal(new Vector3(0.05f, 0.2f, 0f), byNumber.parent.localPosition);
        Assert.Same(plant.transform, alone.parent);
        Assert.Equal("Seedling", plant.StageLabel);
    }
}
