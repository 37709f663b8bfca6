using System;
using System.Linq;
using UnityEngine;

// Plays Unity's part: a fresh scene with the camera and the sun, the start component, and frames run
// until the timeline ends. In place of the screen it prints what the scene holds.
Host.NewScene();
var camera = new GameObject("Main Camera").AddComponent<Camera>();
camera.tag = "MainCamera";
var sun = new GameObject("Sun").AddComponent<Light>();
sun.type = LightType.Directional;
var start = new GameObject("Simulation").AddComponent<SimulationBootstrap>();

const float frame = 1f / 30f;
int reported = -1;
float previous = -1f;
while (start.World == null || start.ElapsedDays > previous)
{
    previous = start.ElapsedDays;
    Host.RunFrame(frame);
    int tenth = Mathf.FloorToInt(start.ElapsedDays / 10f);
    if (tenth != reported)
    {
        reported = tenth;
        Print(start);
    }
}
Print(start);

static void Print(SimulationBootstrap start)
{
    var world = start.World;
    var bowl = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == "HarvestBowl");
    int fruit = bowl == null ? 0 : bowl.GetComponentsInChildren<Renderer>().Count(r => r.enabled && r.GetComponent<MeshFilter>() != null && r.transform != bowl);
    Console.WriteLine($"day {start.ElapsedDays,5:0.0}  standard: {world.ConventionalPlant.StageLabel} ({world.ConventionalPlant.DevelopmentPercent:0}%), lamp {Lit(world.ConventionalLamp)}"
        + $"  |  patented: {world.PhotophilPlant.StageLabel} ({world.PhotophilPlant.DevelopmentPercent:0}%), lamp {Lit(world.PhotophilLamp)}  |  fruit in bowl: {fruit}");
}

static string Lit(GrowLamp lamp) => lamp.GetComponentsInChildren<Light>().Any(l => l.enabled && l.intensity > 0f) ? "lit" : "dark";
