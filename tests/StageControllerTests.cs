/*
 * Checks PlantGrowthStageController over three bound stages of one second each, with a
 * quarter-second build-in at the end of each slot. It covers the order of stage and transition
 * events and play, pause, resume, restart and loop. It also covers scrubbing by normalized growth
 * and stepping by stage. Finally, it checks the dissolve material and property blocks set on the
 * incoming and outgoing stages, and their removal when a stage settles or the controller is
 * disabled.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class StageControllerTests : SceneTest
{
    /// <summary>
    /// Records each event as it fires so the order can be compared.
    /// </summary>
    private readonly List<string> events = new List<string>();

    /// <summary>Three stages, each a pot and a canopy; one second a stage, the last quarter of it the build-in.</summary>
    private PlantGrowthStageController Controller(out GameObject[] stages)
    {
        stages = new GameObject[3];
        for (int i = 0; i < stages.Length; i++)
        {
            stages[i] = new GameObject("Stage" + i);
            // Each stage gets a Pot cube with a Planter material and a Canopy cube with a Leaf
            // material. Later asserts show that only the canopy is scaled during a build-in.
            foreach (var (part, material) in new[] { ("Pot", "Planter"), ("Canopy", "Leaf") })
            {
                var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                cube.name = part;
                cube.transform.SetParent(stages[i].transform, false);
                cube.GetComponent<MeshRenderer>().sharedMaterial = Named(material);
            }
        }
        var controller = new GameObject("Plant").AddComponent<PlantGrowthStageController>();
        controller.secondsPerStage = 1f;
        controller.transitionDuration = 0.25f;
        controller.stageStarted.AddListener(i => events.Add("started " + i));
        controller.transitionStarted.AddListener(i => events.Add("transition " + i));
        controller.stageCompleted.AddListener(i => events.Add("completed " + i));
        controller.Bind(stages);
        return controller;
    }

    private static bool[] Active(GameObject[] stages) => stages.Select(s => s.activeSelf).ToArray();

    [Fact]
    public void PlaysThroughEveryStageWithItsEventsInOrder()
    {
        var controller = Controller(out var stages);
        // Binding leaves every stage hidden until play starts.
        Assert.Equal(new[] { false, false, false }, Active(stages));

        controller.Play();
        // Seventy frames of 0.05 s make 3.5 s, which runs past the three one-second stages.
        Frames(70, 0.05f);

        // The last stage has no build-in after it, so it starts but neither transitions nor
        // completes.
        Assert.Equal(new[] { "started 0", "transition 0", "completed 0", "started 1", "transition 1", "completed 1", "started 2" }, events);
        Assert.False(controller.IsPlaying);
        Assert.Equal(1f, controller.NormalizedGrowth);
        Assert.Equal(new[] { false, false, true }, Active(stages));

        // Playing from the end starts over.
        controller.Play();
        Assert.True(controller.IsPlaying);
        Assert.Equal(0f, controller.NormalizedGrowth);
        Assert.Equal(new[] { true, false, false }, Active(stages));
    }

    [Fact]
    public void PauseResumeRestartAndLoop()
    {
        var controller = Controller(out var stages);
        controller.loop = true;
        controller.Play();
        Frames(10, 0.05f);

        controller.Pause();
        float paused = controller.NormalizedGrowth;
        Frames(10, 0.05f);
        Assert.Equal(paused, controller.NormalizedGrowth);

        controller.Resume();
        Frames(10, 0.05f);
        // Normalized growth is played seconds over the three-second length, so 0.5 s adds 0.5 / 3.
        Assert.Equal(paused + 0.5f / 3f, controller.NormalizedGrowth, 3);

        // A loop wraps back to the first stage and keeps playing.
        Frames(50, 0.05f);
        // By now 3.5 s have been played, so the loop has wrapped into stage 0 once.
        Assert.True(controller.IsPlaying);
        Assert.Equal(new[] { true, false, false }, Active(stages));
        Assert.Equal(2, events.Count(e => e == "started 0"));

        Frames(10, 0.05f);
        // Restart resets growth and index at once, but the stage objects switch only on the next
        // frame.
        controller.Restart();
        Assert.True(controller.IsPlaying);
        Assert.Equal(0f, controller.NormalizedGrowth);
        Assert.Equal(0, controller.ActiveStageIndex);
        Frames(1, 0.05f);
        Assert.Equal(new[] { true, false, false }, Active(stages));
    }

    [Fact]
    public void ScrubbingAndSteppingStages()
    {
        var controller = Controller(out var stages);
        controller.Play();

        // 0.3 of three stages is 90 % into the first slot: the build-in to the second stage.
        controller.SetNormalizedGrowth(0.3f);
        // Scrubbing stops playback.
        Assert.False(controller.IsPlaying);
        Assert.True(controller.IsTransitioning);
        Assert.Equal((0, 1), (controller.ActiveStageIndex, controller.IncomingStageIndex));
        Assert.Equal(new[] { true, true, false }, Active(stages));
        // The incoming stage's growth root grows; the pot keeps its size.
        Assert.InRange(Named<Transform>(stages[1].transform, "Canopy").localScale.x, 0.94f, 0.999f);
        Assert.Equal(Vector3.one, Named<Transform>(stages[1].transform, "Pot").localScale);

        controller.SetNormalizedGrowth(0.5f);
        Assert.False(controller.IsTransitioning);
        Assert.Equal(new[] { false, true, false }, Active(stages));
        Assert.Equal(Vector3.one, Named<Transform>(stages[1].transform, "Canopy").localScale);

        // Growth past 1 clamps to the last stage.
        controller.SetNormalizedGrowth(7f);
        Assert.Equal(1f, controller.NormalizedGrowth);
        Assert.Equal(2, controller.ActiveStageIndex);

        controller.SetStage(0, false);
        Assert.Equal(new[] { true, false, false }, Active(stages));
        // SetStage places growth 0.001 s into the stage's slot, here 0.001 / 3.
        Assert.Equal(0.001f / 3f, controller.NormalizedGrowth, 5);
        // Play goes on from the stage that was set, not from where the timeline was scrubbed to.
        controller.Play();
        Frames(1, 0.05f);
        // One 0.05 s frame then adds 0.05 s to that, giving 0.051 / 3.
        Assert.Equal(0.051f / 3f, controller.NormalizedGrowth, 4);
        // Stepping stops at the last stage, so three steps from stage 0 land on stage 2.
        controller.ShowNextStage();
        controller.ShowNextStage();
        controller.ShowNextStage();
        Assert.Equal(2, controller.ActiveStageIndex);
        controller.ShowPreviousStage();
        Assert.Equal(new[] { false, true, false }, Active(stages));
        // So does Resume after an animated step.
        controller.Resume();
        Frames(1, 0.05f);
        Assert.Equal(1, controller.ActiveStageIndex);
        // Resume goes on from 0.001 s into stage 1, plus one frame: 1.051 / 3.
        Assert.Equal(1.051f / 3f, controller.NormalizedGrowth, 4);
        // A negative index clamps to the first stage.
        controller.SetStage(-4, true);
        Assert.Equal(0, controller.ActiveStageIndex);
    }

    [Fact]
    public void BuildInCarriesTheDissolveAndSettlingOrDisablingPutsTheMaterialsBack()
    {
        var controller = Controller(out var stages);
        var leaf = Named<MeshRenderer>(stages[1].transform, "Canopy");
        var pot = Named<MeshRenderer>(stages[1].transform, "Pot");
        var own = leaf.sharedMaterial;
        var block = new MaterialPropertyBlock();

        // 0.3 falls mid build-in, as in the scrubbing test.
        controller.SetNormalizedGrowth(0.3f);

        // The incoming canopy gets the dissolve shader and a block with a threshold and a grow
        // direction of 1. The pot gets a lock. The outgoing canopy shares the threshold, with
        // direction 0.
        Assert.Equal("Photophil/PlantGrowthDissolveHDRP", leaf.sharedMaterial.shader.name);
        leaf.GetPropertyBlock(block, 0);
        float threshold = block.GetFloat(Shader.PropertyToID("_GrowThreshold"));
        Assert.InRange(threshold, 0.01f, 0.99f);
        Assert.Equal(1f, block.GetFloat(Shader.PropertyToID("_GrowDirection")));
        pot.GetPropertyBlock(block, 0);
        Assert.Equal(1f, block.GetFloat(Shader.PropertyToID("_GrowLock")));
        Named<MeshRenderer>(stages[0].transform, "Canopy").GetPropertyBlock(block, 0);
        Assert.Equal((threshold, 0f), (block.GetFloat(Shader.PropertyToID("_GrowThreshold")), block.GetFloat(Shader.PropertyToID("_GrowDirection"))));

        // Once the stage has settled, the canopy's own material comes back and its block is
        // cleared.
        controller.SetNormalizedGrowth(0.5f);
        Assert.Same(own, leaf.sharedMaterial);
        leaf.GetPropertyBlock(block, 0);
        Assert.True(block.isEmpty);

        controller.SetNormalizedGrowth(0.3f);
        // Disabling the controller mid build-in also restores material, scale and block.
        controller.enabled = false;
        Assert.Same(own, leaf.sharedMaterial);
        Assert.Equal(Vector3.one, leaf.transform.localScale);
        leaf.GetPropertyBlock(block, 0);
        Assert.True(block.isEmpty);
    }
}
