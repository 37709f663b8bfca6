/*
 * Checks the grow lamp built by GrowLamp.Create. SetOn eases the spot light toward its intensity
 * and swaps the lens material one frame later. SetSpotShadows sets both the Unity and the HDRP
 * shadow flags. A coverage cone exists only when Create's last argument is true, and it shows only
 * while the lamp is on.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

public class GrowLampTests : SceneTest
{
    private static readonly Vector3 Pot = new Vector3(0.5f, 0.104f, 0f);

    [Fact]
    public void SwitchingOnFadesTheSpotAndSwapsTheLens()
    {
        var lamp = GrowLamp.Create(new GameObject("Root").transform, Pot, true);
        var spot = lamp.GetComponentsInChildren<Light>(true).Single();
        var lens = Named<MeshRenderer>(lamp, "Lens");
        var off = lens.sharedMaterial;
        Assert.False(spot.enabled);
        Assert.Equal(0f, spot.intensity);

        lamp.SetOn(true);
        // One 0.05 s frame brings the spot to 8 % of its 1200 candela target, which is 96. The
        // lens still shows its off material at this point and swaps on the next frame.
        Frames(1, 0.05f);
        Assert.True(spot.enabled);
        Assert.Equal(1200f * 0.08f, spot.intensity, 2);
        Assert.Same(off, lens.sharedMaterial);
        Frames(1, 0.05f);
        Assert.NotSame(off, lens.sharedMaterial);
        // Twenty more frames, one second in all, reach the full 1200.
        Frames(20, 0.05f);
        Assert.Equal(1200f, spot.intensity);
        Assert.Equal(UnityEngine.Rendering.LightUnit.Candela, spot.lightUnit);

        lamp.SetOn(false);
        // Switching off fades first: the spot is still enabled after 0.25 s and is disabled by
        // 0.75 s, with the off lens back.
        Frames(5, 0.05f);
        Assert.True(spot.enabled);
        Frames(10, 0.05f);
        Assert.False(spot.enabled);
        Assert.Same(off, lens.sharedMaterial);
    }

    [Fact]
    public void SpotShadowsFollowTheSwitch()
    {
        var lamp = GrowLamp.Create(new GameObject("Root").transform, Pot, false);
        var spot = lamp.GetComponentsInChildren<Light>(true).Single();

        lamp.SetSpotShadows(false);
        Assert.Equal(LightShadows.None, spot.shadows);
        Assert.False(spot.GetComponent<HDAdditionalLightData>().shadowsEnabled);

        lamp.SetSpotShadows(true);
        Assert.Equal(LightShadows.Soft, spot.shadows);
        Assert.True(spot.GetComponent<HDAdditionalLightData>().shadowsEnabled);
    }

    [Fact]
    public void CoverageConeShowsOnlyWhileThePatentedLampIsOn()
    {
        var root = new GameObject("Root").transform;
        var lamp = GrowLamp.Create(root, Pot, true);
        var cone = Named<Transform>(lamp, "Coverage").gameObject;
        // A lamp created with false builds no Coverage child at all.
        Assert.DoesNotContain(GrowLamp.Create(root, Pot, false).GetComponentsInChildren<Transform>(true), t => t.name == "Coverage");

        // A request to show the cone is ignored while the lamp is off.
        lamp.SetCoverageVisible(true);
        Assert.False(cone.activeSelf);

        lamp.SetOn(true);
        lamp.SetCoverageVisible(true);
        Assert.True(cone.activeSelf);
        // It reaches down along the beam over the pot.
        var bounds = cone.GetComponent<MeshRenderer>().bounds;
        Assert.InRange(Pot.x, bounds.min.x, bounds.max.x);
        // The cone's lowest point must lie between 1 cm below and 5 cm above the pot's height.
        Assert.InRange(Pot.y, bounds.min.y - 0.01f, bounds.min.y + 0.05f);
        var spot = lamp.GetComponentsInChildren<Light>(true).Single();
        Assert.Equal(spot.color, cone.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_BaseColor"));

        // Switching off hides the cone without another SetCoverageVisible call.
        lamp.SetOn(false);
        Assert.False(cone.activeSelf);
    }
}
