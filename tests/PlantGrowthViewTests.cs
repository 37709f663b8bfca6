/*
 * Exercises PlantGrowthView, which builds a potted plant in one of three ways: procedurally when
 * the prefabs are null, from stage prefabs, or around a continuous blend-shape model. SetGrowth
 * sets a target, and the view eases its pose toward it as frames run. The tests cover the stage
 * labels with their prefix and override, fruit presence scaling, hiding the pot, and the pot logo
 * crop. They also cover a continuous model whose own timer is switched off so that the view alone
 * drives it.
 */
using System.Collections.Generic;
using System.Linq;
using Lansator.StrawberryGrowth;
using UnityEngine;
using Xunit;

public class PlantGrowthViewTests : SceneTest
{
    private static readonly Vector3 Pot = new Vector3(0.5f, 0.104f, 0f);

    private static PlantGrowthView Procedural() => PlantGrowthView.Create(new GameObject("Root").transform, Pot, null);

    /// <summary>
    /// SetGrowth only sets a target, and the frames let the view ease to it, 30 by default.
    /// </summary>
    private static void GrowTo(PlantGrowthView view, float growth, int frames = 30)
    {
        view.SetGrowth(growth);
        Frames(frames);
    }

    [Fact]
    public void ProceduralPlantHasSixStagesOverOnePot()
    {
        var view = Procedural();

        Assert.Single(view.GetComponentsInChildren<Transform>(true), t => t.name == "Pot");
        Assert.Equal(new[] { "Seedling", "YoungPlant", "Flowering", "EarlyFruit", "Ripening", "Ripe" },
            view.GetComponent<PlantGrowthStageController>().growthStages.Select(s => s.name));
        Assert.Equal("Seedling", view.StageLabel);
        Assert.Equal(Pot, view.transform.position);
    }

    [Fact]
    public void GrowthOverFramesWalksTheStageLabels()
    {
        var view = Procedural();
        var labels = new List<string>();
        // Growth steps by 0.04 over 26 steps, and the bound of 1.001 lets float rounding still
        // reach 1. A label is recorded only when it changes, so each stage appears once.
        for (float growth = 0f; growth <= 1.001f; growth += 0.04f)
        {
            GrowTo(view, growth, 8);
            if (labels.LastOrDefault() != view.StageLabel) labels.Add(view.StageLabel);
        }

        // Every stage name appears in order, with none skipped even at eight frames a step.
        Assert.Equal(PlantGrowthView.StageNames, labels);
        Assert.Equal(100f, view.DevelopmentPercent);
        Assert.True(Named<Transform>(view, "Ripe").gameObject.activeSelf);
        Assert.False(Named<Transform>(view, "Seedling").gameObject.activeSelf);
    }

    [Fact]
    public void WithoutTheControllerAFallingTargetNeverUngrowsUnlessPosedInstantly()
    {
        var view = Procedural();
        // Without the controller the view uses its own labels. Lowering the target then changes
        // the percentage but not the pose or the label.
        Object.Destroy(view.GetComponent<PlantGrowthStageController>());
        GrowTo(view, 1f);
        Assert.Equal("Ripe strawberries", view.StageLabel);

        GrowTo(view, 0.2f);
        Assert.Equal("Ripe strawberries", view.StageLabel);
        Assert.Equal(20f, view.DevelopmentPercent, 0);

        // Changing the override poses instantly.
        view.SetStageOverride("Pause");
        view.SetStageOverride(null);
        Assert.Equal("Young plant", view.StageLabel);
        Assert.True(Named<Transform>(view, "YoungPlant").gameObject.activeSelf);
        Assert.False(Named<Transform>(view, "Ripe").gameObject.activeSelf);
    }

    [Fact]
    public void StageOverrideAndPrefix()
    {
        var view = Procedural();

        // The prefix goes before the stage name. An override replaces the whole label, prefix
        // included, and an empty override clears it just as null does.
        view.SetStagePrefix("Cycle 2 · ");
        Assert.Equal("Cycle 2 · Seedling", view.StageLabel);
        view.SetStageOverride("Harvested");
        Assert.Equal("Harvested", view.StageLabel);
        view.SetStageOverride("");
        Assert.Equal("Cycle 2 · Seedling", view.StageLabel);
        view.SetStagePrefix(null);
        Assert.Equal("Seedling", view.StageLabel);
    }

    [Fact]
    public void FruitPresenceShrinksHidesAndRestoresTheAuthoredPose()
    {
        var view = PlantGrowthView.Create(new GameObject("Root").transform, Pot, Enumerable.Range(0, 5).Select(i => StagePrefab("Stage" + i)).ToArray());
        GrowTo(view, 1f);
        var fruit = view.GetComponentsInChildren<MeshRenderer>().Single(r => r.name == "Fruit");
        var scale = fruit.transform.localScale;

        // Below a cut-off between 0.03 and 0.05, the fruit is hidden. Its scale is the authored
        // one times Lerp(0.2, 1, p), which is 0.224 at 0.03.
        view.SetFruitPresent(0.03f);
        Frames(1);
        Assert.False(fruit.enabled);
        Assert.Equal(scale.x * Mathf.Lerp(0.2f, 1f, 0.03f), fruit.transform.localScale.x, 4);

        view.SetFruitPresent(0.05f);
        Frames(1);
        Assert.True(fruit.enabled);

        // At 1 the authored scale comes back exactly.
        view.SetFruitPresent(1f);
        Frames(1);
        Assert.True(fruit.enabled);
        Assert.Equal(scale, fruit.transform.localScale);
    }

    [Fact]
    public void HideContainerHidesThePot()
    {
        var view = Procedural();

        view.HideContainer();

        Assert.False(Named<Transform>(view, "Pot").gameObject.activeSelf);
    }

    [Fact]
    public void PotLogoIsCroppedBackFilledAndPutOnThePot()
    {
        var view = Procedural();
        var logo = new Texture2D(10, 8);
        // Pixels run row by row from the bottom, so (x, y) is index y × 10 + x.
        var pixels = new Color32[80];
        // A red 2 × 2 mark at x 4..5, y 3..4 on a transparent canvas.
        foreach (var (x, y) in new[] { (4, 3), (5, 3), (4, 4), (5, 4) }) pixels[y * 10 + x] = new Color32(220, 20, 30, 255);
        logo.SetPixels32(pixels);

        // A null texture adds no panel.
        view.AddPotLogo(null);
        Assert.DoesNotContain(view.GetComponentsInChildren<Transform>(true), t => t.name == "PotLogo");
        view.AddPotLogo(logo);

        var panel = Named<MeshRenderer>(view, "PotLogo");
        Assert.Equal("Pot", panel.transform.parent.name);
        var art = (Texture2D)panel.sharedMaterial.GetTexture("_BaseColorMap");
        // The mark plus two pixels of border each way.
        Assert.Equal((6, 6), (art.width, art.height));
        var cropped = art.GetPixels32();
        // With two pixels of border, the mark's first pixel sits at (2, 2), which is index 2 × 6 +
        // 2.
        Assert.Equal(new Color32(220, 20, 30, 255), cropped[2 * 6 + 2]);
        Color32 pot = new Color(0.74f, 0.40f, 0.20f, 1f);
        // Transparent pixels are filled with the pot colour, as the border corner shows.
        Assert.Equal(pot, cropped[0]);
        Assert.True(panel.GetComponent<MeshFilter>().sharedMesh.vertices.Length > 0);
    }

    [Fact]
    public void ContinuousModelIsInstantiatedAndDrivenByTheView()
    {
        // A prefab with five stage shapes and its own controller, set to play by itself over two
        // seconds.
        var prefab = new GameObject("StrawberryPlant");
        var mesh = new Mesh();
        for (int stage = 1; stage <= 5; stage++) mesh.AddBlendShapeFrame("Stage_0" + stage, 100f, null, null, null);
        var skin = prefab.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = mesh;
        var source = prefab.AddComponent<StrawberryGrowthController>();
        source.playAutomatically = true;
        source.cycleDuration = 2f;
        source.Configure(new[] { skin }, new Renderer[0], new int[0]);

        var view = PlantGrowthView.Create(new GameObject("Root").transform, Pot, null, prefab);
        var instance = Named<Transform>(view, "StrawberryPlant_Continuous");
        var morph = instance.GetComponent<StrawberryGrowthController>();
        var instanceSkin = instance.GetComponent<SkinnedMeshRenderer>();
        // The view instantiates its own copy, switches that copy's automatic play off, and adds no
        // stage controller.
        Assert.NotSame(source, morph);
        Assert.False(morph.playAutomatically);
        Assert.Null(view.GetComponent<PlantGrowthStageController>());

        GrowTo(view, 0.5f, 90);

        // The asserted weights fit a stage position of growth ÷ 0.8 × 4, so 0.5 gives 2.5.
        Assert.Equal(0.5f, morph.normalizedGrowth, 2);
        Assert.Equal("Flowering", view.StageLabel);
        // Between Stage_03 and Stage_04, half each.
        Assert.InRange(instanceSkin.GetBlendShapeWeight(2), 45f, 55f);
        Assert.Equal(100f, instanceSkin.GetBlendShapeWeight(2) + instanceSkin.GetBlendShapeWeight(3), 3);
        // Blend weights are per renderer, so the prefab's own renderer stays at zero.
        Assert.Equal(0f, skin.GetBlendShapeWeight(2));
        // Its own timer stays off: growth holds while frames run.
        Frames(30);
        Assert.Equal(0.5f, morph.normalizedGrowth, 2);
    }
}
