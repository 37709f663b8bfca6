/*
 * Builds the presentation world from a default trial and checks the lab light switch, the
 * render-quality tiers, the tier stored in PlayerPrefs, camera framing, room text and harvest
 * fruit. Post reads one component type from the shared profile of the volume named
 * PresentationVolume, so the settings that ApplyRenderQuality changes can be read back. RoomLights
 * gathers the lights under the room root that are not spots, plus every directional light in the
 * scene. StoredTierReachesBuild changes a PlayerPrefs key and restores High in its finally block.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

public class WorldTests : SceneTest
{
    /// <summary>
    /// Single throws unless exactly one such volume exists and its profile holds exactly one
    /// component of type T.
    /// </summary>
    private static T Post<T>() where T : VolumeComponent
        => Object.FindObjectsByType<Volume>(FindObjectsSortMode.None).Single(v => v.name == "PresentationVolume").sharedProfile.components.OfType<T>().Single();

    /// <summary>
    /// Spot lights are left out; they belong to the lamps that RenderQualityLadder checks.
    /// Directional lights are collected from the whole scene.
    /// </summary>
    private static Light[] RoomLights(Transform root)
        => root.GetComponentsInChildren<Light>(true).Where(l => l.type != LightType.Spot)
            .Concat(Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Where(l => l.type == LightType.Directional)).ToArray();

    [Fact]
    public void LabLightingSwitchesEveryRoomLightAndThePanels()
    {
        var world = BuildWorld(ExperimentTrialData.CreateDefault());
        var root = world.ConventionalPlant.transform.parent;
        var lights = RoomLights(root);
        var panels = root.GetComponentsInChildren<MeshRenderer>().Where(r => r.name.StartsWith("CeilingPanel")).ToArray();
        Assert.Equal(6, lights.Length);
        Assert.Equal(3, panels.Length);
        // The lit material is captured first, so that turning the lights back on can be checked to
        // restore that same instance, not just an equal one.
        var lit = panels[0].sharedMaterial;
        Assert.NotNull(lit);

        world.SetLabLighting(false);
        Assert.All(lights, l => Assert.False(l.enabled));
        Assert.All(panels, p => Assert.NotSame(lit, p.sharedMaterial));

        world.SetLabLighting(true);
        Assert.All(lights, l => Assert.True(l.enabled));
        Assert.All(panels, p => Assert.Same(lit, p.sharedMaterial));
    }

    [Fact]
    public void RenderQualityLadder()
    {
        var world = BuildWorld(ExperimentTrialData.CreateDefault());
        // The scene must hold exactly one reflection probe.
        var probe = Object.FindObjectsByType<ReflectionProbe>(FindObjectsSortMode.None).Single();
        // Passing true includes inactive children, so the lamp spots are checked even when
        // disabled.
        var spots = world.PhotophilLamp.GetComponentsInChildren<Light>(true).Concat(world.ConventionalLamp.GetComponentsInChildren<Light>(true)).ToArray();
        var ambientOcclusion = Post<ScreenSpaceAmbientOcclusion>();
        var contact = Post<ContactShadows>();

        world.ApplyRenderQuality(RenderQualityLevel.Low);
        Assert.False(ambientOcclusion.active);
        // Contact shadows count as off only if both the component and its enable parameter are
        // off.
        Assert.False(contact.active || contact.enable.value);
        Assert.All(spots, s => Assert.Equal(LightShadows.None, s.shadows));
        Assert.False(probe.gameObject.activeSelf);
        Assert.Equal(0.02f, Post<Bloom>().intensity.value);
        // The render count is taken at Low, while the probe is inactive, so the next step can
        // check that reactivating the probe requests exactly one render.
        int renders = probe.rendersRequested;

        world.ApplyRenderQuality(RenderQualityLevel.Medium);
        Assert.True(ambientOcclusion.active);
        Assert.Equal(0.16f, ambientOcclusion.intensity.value);
        Assert.False(contact.active || contact.enable.value);
        // At Medium the HD light data keeps shadows off, while ambient occlusion comes back at
        // 0.16.
        Assert.All(spots, s => Assert.False(s.GetComponent<HDAdditionalLightData>().shadowsEnabled));
        Assert.True(probe.gameObject.activeSelf);
        Assert.Equal(renders + 1, probe.rendersRequested);

        world.ApplyRenderQuality(RenderQualityLevel.High);
        Assert.Equal(0.26f, ambientOcclusion.intensity.value);
        Assert.True(contact.active && contact.enable.value);
        Assert.All(spots, s => Assert.Equal(LightShadows.Soft, s.shadows));
        Assert.All(spots, s => Assert.True(s.GetComponent<HDAdditionalLightData>().shadowsEnabled));
        // Already active, so not rendered again.
        Assert.Equal(renders + 1, probe.rendersRequested);
        // Global illumination stays disabled even at High.
        Assert.False(Post<GlobalIllumination>().enable.value);
    }

    [Fact]
    public void StoredTierReachesBuild()
    {
        // The finally block sets the key back to High, so later builds read the tier the other
        // tests expect.
        try
        {
            PlayerPrefs.SetInt(RenderQuality.PrefsKey, (int)RenderQualityLevel.Low);
            BuildWorld(ExperimentTrialData.CreateDefault());
            Assert.Equal(RenderQualityLevel.Low, RenderQuality.Current);
            Assert.False(Post<ScreenSpaceAmbientOcclusion>().active);

            // A new scene is needed so that the second build finds one PresentationVolume again.
            Host.NewScene();
            // 7 is not a defined level, and the build falls back to High.
            PlayerPrefs.SetInt(RenderQuality.PrefsKey, 7);
            BuildWorld(ExperimentTrialData.CreateDefault());
            Assert.Equal(RenderQualityLevel.High, RenderQuality.Current);
            Assert.True(Post<ContactShadows>().active);
        }
        finally
        {
            PlayerPrefs.SetInt(RenderQuality.PrefsKey, (int)RenderQualityLevel.High);
        }
    }

    [Fact]
    public void FramedCameraSeesBothPots()
    {
        var world = BuildWorld(ExperimentTrialData.CreateDefault());
        var camera = Camera.main;
        Assert.NotNull(world.Orbit);
        Assert.Same(camera.gameObject, world.Orbit.gameObject);
        // These are the tangents of the half field of view: Unity's fieldOfView is vertical, and
        // the aspect ratio scales it horizontally; for example, 60° gives about 0.577.
        float vertical = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad), horizontal = vertical * camera.aspect;
        // The loops give 16 corner points, 4 × 2 × 2, spanning both pots from x 0.38 to 0.62 on
        // each side, height 0.104 to 0.464, and depth ±0.12.
        foreach (var x in new[] { -0.62f, -0.38f, 0.38f, 0.62f })
            foreach (var y in new[] { 0.104f, 0.104f + 0.36f })
                foreach (var z in new[] { -0.12f, 0.12f })
                {
                    // In camera space, a point is in view if it lies ahead (z > 0) and its x / z
                    // and y / z ratios fit within the tangents.
                    var seen = camera.transform.InverseTransformPoint(new Vector3(x, y, z));
                    Assert.True(seen.z > 0f && Mathf.Abs(seen.x / seen.z) <= horizontal && Mathf.Abs(seen.y / seen.z) <= vertical, $"({x}, {y}, {z}) is out of view");
                }
        Assert.True(camera.transform.position.z < 0f);
    }

    [Fact]
    public void RoomHoldsThePlaquesAndZoneLabels()
    {
        var trial = ExperimentTrialData.CreateDefault();
        // The photoperiod is set before building, so the plaque reads "14 h".
        trial.photoperiodHours = 14f;
        var world = BuildWorld(trial);
        var texts = world.ConventionalPlant.transform.parent.GetComponentsInChildren<TextMeshProUGUI>();

        Assert.Contains(texts, t => t.text == "22 °C   ·   70% RH   ·   14 h photoperiod" && t.color == UiTheme.Muted);
        Assert.Contains(texts, t => t.text == "Rentevio Prirator\nInnovative Illumination for Enhanced Growth" && t.color == UiTheme.Gold);
        // ToDictionary throws on duplicate text, so the two zone labels must differ.
        var zones = texts.Where(t => t.name == "ZoneLabel").ToDictionary(t => t.text);
        Assert.Equal(2, zones.Count);
        var root = world.ConventionalPlant.transform.parent;
        // Each zone label takes the base color of its floor tape: TapeL for the standard side,
        // TapeR for the patented side.
        Assert.Equal(Named<MeshRenderer>(root, "TapeL").sharedMaterial.GetColor("_BaseColor"), zones["Standard Grow Light"].color);
        Assert.Equal(Named<MeshRenderer>(root, "TapeR").sharedMaterial.GetColor("_BaseColor"), zones["Patented Grow Light"].color);
        // Every label must use the one font asset that HebrewText.Load keeps and returns for null.
        Assert.All(texts, t => Assert.Same(HebrewText.Load(null), t.font));
        Assert.NotNull(UiTheme.Round);

        // World-space text reads from the side its forward points away from, upright to the camera.
        var camera = Camera.main.transform;
        // Exactly four canvases carry these names.
        var labels = root.GetComponentsInChildren<Canvas>().Select(c => c.transform).Where(t => t.name is "WorldLabel" or "CompanyPlaque" or "ZoneLabel").ToArray();
        Assert.Equal(4, labels.Length);
        // A positive dot product means the label's forward points away from the camera.
        Assert.All(labels, t => Assert.True(Vector3.Dot(t.forward, t.position - camera.position) > 0f, t.name + " faces the camera"));
        Assert.All(labels, t => Assert.True(Vector3.Dot(t.rotation * Vector3.up, camera.rotation * Vector3.up) > 0f, t.name + " is upside down"));
    }

    [Fact]
    public void ConventionalFruitFadesInBetweenHalfAndSixtyTwoPercent()
    {
        var trial = ExperimentTrialData.CreateDefault();
        var world = BuildWorld(trial, Enumerable.Range(0, 5).Select(i => StagePrefab("Stage" + i)).ToArray());
        // The plant is set to full growth and run for 30 frames before the fruit's full scale is
        // captured.
        world.ConventionalPlant.SetGrowth(1f);
        Frames(30);
        var fruit = world.ConventionalPlant.GetComponentsInChildren<MeshRenderer>().Single(r => r.name == "Fruit");
        var scale = fruit.transform.localScale;

        // Day 62 gives a standard visual growth of 0.48, below the 0.5 where the fruit starts to
        // appear, so it stays hidden.
        world.ApplyHarvest(62f, trial);
        Frames(1);
        Assert.False(fruit.enabled);

        // Visual growth 0.56 is halfway in.
        world.ApplyHarvest(62f + 0.08f / 0.52f * 28f, trial);
        Frames(1);
        Assert.True(fruit.enabled);
        Assert.Equal(scale.y * 0.6f, fruit.transform.localScale.y, 3);

        // Day 90 gives a growth of 1, and the fruit is back at its captured scale.
        world.ApplyHarvest(90f, trial);
        Frames(1);
        Assert.True(fruit.enabled);
        Assert.Equal(scale, fruit.transform.localScale);
    }

    [Fact]
    public void NullTrialLeavesTheHarvestAndFruitAsTheyAre()
    {
        var world = BuildWorld(ExperimentTrialData.CreateDefault(), Enumerable.Range(0, 5).Select(i => StagePrefab("Stage" + i)).ToArray());
        world.ConventionalPlant.SetGrowth(1f);
        Frames(30);
        var fruit = world.ConventionalPlant.GetComponentsInChildren<MeshRenderer>().Single(r => r.name == "Fruit");
        var bowl = Named<Transform>(world.PhotophilPlant.transform.parent, "HarvestBowl");
        var scale = fruit.transform.localScale;
        var label = world.PhotophilPlant.StageLabel;

        // With a null trial, the fruit, the bowl at zero scale and the patented stage label all
        // stay as they were.
        world.ApplyHarvest(62f, null);
        Frames(1);
        Assert.True(fruit.enabled);
        Assert.Equal(scale, fruit.transform.localScale);
        Assert.Equal(Vector3.zero, bowl.localScale);
        Assert.Equal(label, world.PhotophilPlant.StageLabel);
    }
}
