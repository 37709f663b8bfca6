/*
 * Steps a scene built by SimulationBootstrap one frame at a time until 90 simulated days have
 * passed, recording the photophil plant's stage label with the day on every frame. It then checks
 * three things against those samples: the photophil plant is ripe by day 60 and harvested between
 * days 59 and 62, and every label after day 62.5 belongs to the second cycle. Last it checks the
 * end state of the conventional plant, the harvest bowl and the lamp.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class BootstrapTests : SceneTest
{
    [Fact]
    public void StartRunsTheTrialToTheEndOfItsTimeline()
    {
        MainCamera();
        new GameObject("Sun").AddComponent<Light>().type = LightType.Directional;
        var start = new GameObject("Simulation").AddComponent<SimulationBootstrap>();
        var photophil = new List<(float day, string label)>();

        // The loop ends only once World has been built and ElapsedDays has reached 90, so the
        // samples span the whole timeline.
        while (start.World == null || start.ElapsedDays < 90f)
        {
            Frames(1);
            photophil.Add((start.ElapsedDays, start.World.PhotophilPlant.StageLabel));
        }

        Assert.Contains(photophil, p => p.day <= 60f && p.label == "Ripe strawberries");
        Assert.Contains(photophil, p => p.day >= 59f && p.day <= 62f && p.label == "Harvested");
        Assert.All(photophil.Where(p => p.day > 62.5f), p => Assert.StartsWith("Cycle 2 · ", p.label));
        var world = start.World;
        Assert.Equal("Ripe strawberries", world.ConventionalPlant.StageLabel);
        Assert.Contains(world.ConventionalPlant.GetComponentsInChildren<Renderer>(), r => r.transform.parent.name.StartsWith("Berry_") && r.enabled);
        var bowl = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Single(t => t.name == "HarvestBowl");
        Assert.Equal(Vector3.one, bowl.localScale);
        Assert.Contains(bowl.GetComponentsInChildren<Renderer>(), r => r.transform != bowl);
        Assert.True(world.PhotophilLamp.GetComponentInChildren<Light>().enabled);
    }
}
