using System.Linq;
using UnityEngine;
using Xunit;

// The stand-in's scene is shared state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts in a fresh, empty scene.</summary>
public abstract class SceneTest
{
    protected SceneTest()
    {
        Host.NewScene();
    }

    protected static void Frames(int count, float deltaTime = 1f / 30f)
    {
        for (int i = 0; i < count; i++) Host.RunFrame(deltaTime);
    }

    protected static void Near(Color expected, Color actual)
        => Assert.True(Mathf.Abs(expected.r - actual.r) + Mathf.Abs(expected.g - actual.g) + Mathf.Abs(expected.b - actual.b) + Mathf.Abs(expected.a - actual.a) < 1e-4f, $"{actual} is not {expected}");

    protected static T Named<T>(Component root, string name) where T : Component
        => root.GetComponentsInChildren<T>(true).Single(c => c.name == name);

    protected static Camera MainCamera()
    {
        var camera = new GameObject("Main Camera").AddComponent<Camera>();
        camera.tag = "MainCamera";
        return camera;
    }

    /// <summary>The scene the world expects: a main camera and a directional light named Sun.</summary>
    protected static SimulationWorld BuildWorld(ExperimentTrialData trial, GameObject[] stagePrefabs = null)
    {
        MainCamera();
        new GameObject("Sun").AddComponent<Light>().type = LightType.Directional;
        return SimulationWorld.Build(new GameObject("Root").transform, stagePrefabs, null, null, trial, null);
    }

    protected static Material Named(string name) => new Material(Shader.Find("HDRP/Lit")) { name = name };

    /// <summary>
    /// A stage model as an artist exports it: one mesh with a planter, a soil, a leaf, a petal and a
    /// fruit slot, each a triangle at its own height, the plant standing from y = 0.1 to 0.3.
    /// </summary>
    protected static GameObject StagePrefab(string name, bool withPot = true)
    {
        var heights = new[] { (0f, 0.08f), (0.08f, 0.1f), (0.1f, 0.3f), (0.22f, 0.26f), (0.14f, 0.18f) };
        var names = new[] { withPot ? "Planter" : "Stem", withPot ? "Soil" : "Leaf_Young", "Leaf", "Petal", "Fruit" };
        var vertices = new Vector3[15];
        var mesh = new Mesh { name = name };
        for (int slot = 0; slot < 5; slot++)
        {
            vertices[slot * 3] = new Vector3(-0.1f, heights[slot].Item1, 0f);
            vertices[slot * 3 + 1] = new Vector3(0.1f, heights[slot].Item1, 0.02f);
            vertices[slot * 3 + 2] = new Vector3(0.02f, heights[slot].Item2, 0f);
        }
        mesh.SetVertices(vertices);
        mesh.subMeshCount = 5;
        for (int slot = 0; slot < 5; slot++) mesh.SetTriangles(new[] { slot * 3, slot * 3 + 1, slot * 3 + 2 }, slot);
        var prefab = new GameObject(name);
        prefab.AddComponent<MeshFilter>().sharedMesh = mesh;
        prefab.AddComponent<MeshRenderer>().sharedMaterials = names.Select(Named).ToArray();
        return prefab;
    }
}
