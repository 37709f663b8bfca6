/*
 * Checks that PlantGrowthPipeline reports HDRP, URP or built-in from whichever render pipeline
 * asset is active, along with the matching shader and display names. Also checks that Billboard
 * leaves its rotation alone until a main camera exists. Once one does, the billboard turns so its
 * forward axis runs from the camera to it, with no roll.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace UnityEngine.Rendering.Universal
{
    /// <summary>
    /// Supplies a type with the URP asset's namespace and name, so activating an instance of it is
    /// enough for Current to report URP.
    /// </summary>
    public class UniversalRenderPipelineAsset : RenderPipelineAsset { }
}

public class PipelineAndBillboardTests : SceneTest
{
    [Fact]
    public void PipelineComesFromTheActiveAssetsTypeName()
    {
        // The default pipeline asset is global state, so the finally block puts it back for later
        // tests.
        var active = GraphicsSettings.defaultRenderPipeline;
        try
        {
            Assert.Equal(PlantGrowthPipeline.Kind.HDRP, PlantGrowthPipeline.Current);
            Assert.Equal(("Photophil/PlantGrowthDissolveHDRP", "HDRP"), (PlantGrowthPipeline.ShaderName, PlantGrowthPipeline.DisplayName));
            Assert.Equal("Photophil/PlantGrowthDissolveHDRP", PlantGrowthPipeline.FindDissolveShader().name);

            GraphicsSettings.defaultRenderPipeline = ScriptableObject.CreateInstance<UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset>();
            Assert.Equal(PlantGrowthPipeline.Kind.URP, PlantGrowthPipeline.Current);
            Assert.Equal(("Photophil/PlantGrowthDissolveURP", "URP"), (PlantGrowthPipeline.ShaderName, PlantGrowthPipeline.DisplayName));
            // Only the HDRP shader ships, so the URP project falls back to it.
            Assert.Equal("Photophil/PlantGrowthDissolveHDRP", PlantGrowthPipeline.FindDissolveShader().name);

            GraphicsSettings.defaultRenderPipeline = null;
            Assert.Equal(PlantGrowthPipeline.Kind.BuiltIn, PlantGrowthPipeline.Current);
            Assert.Equal(("Photophil/PlantGrowthDissolveBuiltIn", "Built-in"), (PlantGrowthPipeline.ShaderName, PlantGrowthPipeline.DisplayName));
            // The stage controller's PipelineLabel reads the same display name.
            Assert.Equal("Built-in", new GameObject().AddComponent<PlantGrowthStageController>().PipelineLabel);
        }
        finally
        {
            GraphicsSettings.defaultRenderPipeline = active;
        }
    }

    [Fact]
    public void BillboardFacesTheMainCameraUpright()
    {
        var label = new GameObject("Label");
        label.transform.position = new Vector3(1f, 1.5f, 0f);
        label.AddComponent<Billboard>();
        var turned = Quaternion.Euler(10f, 20f, 30f);
        label.transform.rotation = turned;

        // With no main camera in the scene, the billboard keeps its rotation.
        Frames(1);
        Assert.Equal(turned, label.transform.rotation);

        MainCamera().transform.position = new Vector3(0f, 1f, -2f);
        Frames(1);

        var rotation = label.transform.rotation;
        Assert.Equal((label.transform.position - Camera.main.transform.position).normalized, rotation * Vector3.forward);
        // A level right axis means no roll, and a positive up axis keeps the label from being
        // upside down.
        Assert.Equal(0f, (rotation * new Vector3(1f, 0f, 0f)).y, 5);
        Assert.True((rotation * Vector3.up).y > 0f);
    }
}
