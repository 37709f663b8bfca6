/*
 * Checks StrawberryGrowthController. Normalized growth sets the stage shapes' blend weights,
 * blending two neighbours at a time. It also tints the fruit's flesh slot from an unripe to a ripe
 * colour through a property block. Playback runs over cycleDuration with or without loop, and
 * renderers can be parked and later handed back.
 */
using System.Linq;
using System.Reflection;
using Lansator.StrawberryGrowth;
using UnityEngine;
using Xunit;

public class StrawberryGrowthControllerTests : SceneTest
{
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    private SkinnedMeshRenderer plant;
    private MeshRenderer fruit;

    /// <summary>Stage shapes, one behind a prefix, and a fruit whose slot 1 is the flesh.</summary>
    private StrawberryGrowthController Controller()
    {
        var go = new GameObject("Plant");
        var mesh = new Mesh();
        // Stage_02 sits behind a Body. prefix, and an extra Wilt shape follows. The weights show
        // that the prefixed shape is matched and Wilt is never set.
        foreach (var name in new[] { "Stage_01", "Body.Stage_02", "Stage_03", "Stage_04", "Stage_05", "Wilt" }) mesh.AddBlendShapeFrame(name, 100f, null, null, null);
        plant = go.AddComponent<SkinnedMeshRenderer>();
        plant.sharedMesh = mesh;
        fruit = GameObject.CreatePrimitive(PrimitiveType.Sphere).GetComponent<MeshRenderer>();
        // Slot 0 is the calyx and slot 1 the flesh, and Configure is told that only slot 1 is
        // tinted.
        fruit.sharedMaterials = new[] { Named("Calyx"), Named("Fruit") };
        var controller = go.AddComponent<StrawberryGrowthController>();
        controller.cycleDuration = 1f;
        controller.Configure(new[] { plant }, new Renderer[] { fruit }, new[] { 1 });
        return controller;
    }

    private float[] Weights() => new[] { 0, 1, 2, 3, 4, 5 }.Select(plant.GetBlendShapeWeight).ToArray();

    private Color Tint()
    {
        var block = new MaterialPropertyBlock();
        fruit.GetPropertyBlock(block, 1);
        return block.GetColor(BaseColor);
    }

    [Fact]
    public void GrowthBlendsAdjacentStagesAndRipensOverTheLastFifth()
    {
        var controller = Controller();

        controller.SetNormalizedGrowth(0.1f);
        // The asserted points fit a stage position of growth ÷ 0.8 × 4. So 0.1 gives 0.5, half
        // each of the first two shapes, and 0.6 gives 3, Stage_04 alone.
        Assert.Equal(new[] { 50f, 50f, 0f, 0f, 0f, 0f }, Weights());
        controller.SetNormalizedGrowth(0.6f);
        Assert.Equal(new[] { 0f, 0f, 0f, 100f, 0f, 0f }, Weights());
        Near(new Color(0.380f, 0.550f, 0.100f), Tint());
        // A stage past the last clamps to it and to growth 1.
        controller.SetStage(9);
        Assert.Equal(1f, controller.normalizedGrowth);
        Assert.Equal(new[] { 0f, 0f, 0f, 0f, 100f, 0f }, Weights());
        Near(new Color(0.650f, 0.022f, 0.028f), Tint());
        // 0.9 is halfway through the last fifth, so the tint is an even mix of the unripe and ripe
        // colours.
        controller.SetNormalizedGrowth(0.9f);
        Near(Color.Lerp(new Color(0.380f, 0.550f, 0.100f), new Color(0.650f, 0.022f, 0.028f), 0.5f), Tint());
        var calyx = new MaterialPropertyBlock();
        fruit.GetPropertyBlock(calyx, 0);
        // The calyx slot never gets a block.
        Assert.True(calyx.isEmpty);

        // A plant renderer added in the Inspector is driven from the next Update.
        var added = new GameObject("Added").AddComponent<SkinnedMeshRenderer>();
        added.sharedMesh = plant.sharedMesh;
        // Sets the private list and calls OnValidate as the Inspector would. The next frame then
        // drives the new renderer: at 0.9, the last shape sits at 100.
        typeof(StrawberryGrowthController).GetField("plantRenderers", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(controller, new[] { plant, added });
        typeof(StrawberryGrowthController).GetMethod("OnValidate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(controller, null);
        Frames(1);
        Assert.Equal(100f, added.GetBlendShapeWeight(4));

        // Disabling the controller clears the flesh slot's block.
        controller.enabled = false;
        fruit.GetPropertyBlock(calyx, 1);
        Assert.True(calyx.isEmpty);
    }

    [Fact]
    public void PlayPauseRestartWithAndWithoutLoop()
    {
        var controller = Controller();
        controller.Restart();
        // Ten 0.05 s frames of a one-second cycle give 0.5.
        Frames(10, 0.05f);
        Assert.Equal(0.5f, controller.normalizedGrowth, 4);

        controller.Pause();
        Frames(10, 0.05f);
        Assert.Equal(0.5f, controller.normalizedGrowth, 4);

        controller.Play();
        // Without loop, 0.75 s more stops at 1, and a later SetNormalizedGrowth is not played on
        // from.
        Frames(15, 0.05f);
        Assert.Equal(1f, controller.normalizedGrowth);
        controller.SetNormalizedGrowth(0.2f);
        Frames(5, 0.05f);
        Assert.Equal(0.2f, controller.normalizedGrowth, 4);

        controller.loop = true;
        controller.Restart();
        // With loop, 1.5 s wraps back to 0.5.
        Frames(30, 0.05f);
        Assert.Equal(0.5f, controller.normalizedGrowth, 3);
    }

    [Fact]
    public void ParkedRenderersAreNoLongerDriven()
    {
        var controller = Controller();
        controller.SetNormalizedGrowth(0.5f);

        // Parking zeroes the shapes and leaves the flesh at the ripe colour. Later growth changes
        // then skip the parked renderers.
        controller.SetRendererDriven(plant, false);
        controller.SetRendererDriven(fruit, false);
        Assert.Equal(new float[6], Weights());
        Near(new Color(0.650f, 0.022f, 0.028f), Tint());
        controller.SetNormalizedGrowth(0.1f);
        Assert.Equal(new float[6], Weights());
        Near(new Color(0.650f, 0.022f, 0.028f), Tint());

        // Handed back, the renderers are driven again from the next frame.
        controller.SetRendererDriven(plant, true);
        controller.SetRendererDriven(fruit, true);
        Frames(1);
        Assert.Equal(new[] { 50f, 50f, 0f, 0f, 0f, 0f }, Weights());
        Near(new Color(0.380f, 0.550f, 0.100f), Tint());
    }
}
