/*
 * Builds a procedural grow lamp from untextured primitives: a base, column, boom and rail in world
 * space, plus one aimed spot fixture whose HDRP light is set in candela. Create picks the standard
 * or patented constants, and Build lays out the body and fixture; only the patented build adds a
 * hidden coverage cone. At runtime SetOn only records the target state, and Update eases
 * intensity01 towards it each frame. ApplyIntensity then rescales the light, switches the lens
 * between its dark and glowing materials, and hides the cone while the lamp is off.
 */
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

/// <summary>Lampe de culture : base + colonne + bras + spot orientable, en version standard
/// ou brevetée. Lentille = émission en nits, faisceau en candela.</summary>
public class GrowLamp : MonoBehaviour
{
    /// <summary>Luminous intensity (candela) – the physically correct unit for a spot
    /// light.</summary>
    private const float StandardCandela = 420f;
    /// <summary>
    /// The patented build drives the spot at about 2.9 times the standard intensity (1200 / 420
    /// cd).
    /// </summary>
    private const float PatentedCandela = 1200f;
    /// <summary>
    /// The beam colour tints the spot light, the emissive lens and, for the patented lamp, the
    /// coverage cone alike.
    /// </summary>
    private static readonly Color PatentedBeam = new Color(1f, 0.012f, 0f);
    private static readonly Color StandardBeam = new Color(1f, 0.7f, 0.30f);
    private const float StandardLensNits = 380f;
    private const float PatentedLensNits = 1100f;

    /// <summary>
    /// These are parallel per-fixture arrays indexed the same way; Build sizes them all to one
    /// before MakeFixture fills slot 0.
    /// </summary>
    private Light[] spots;
    /// <summary>
    /// Records which fixtures were built to cast shadows, so SetSpotShadows can turn shadows back
    /// on only where they were wanted.
    /// </summary>
    private bool[] shadowSlots;
    private MeshRenderer[] lenses;
    private Material[] lensOn;
    private GameObject coverage;
    private Material lensOff;
    /// <summary>
    /// This is the full-brightness intensity; it must be set before Build because MakeFixture
    /// applies it to the new light.
    /// </summary>
    private float spotCandela;
    private bool isOn;
    /// <summary>
    /// The current fade level from 0 to 1, separate from isOn, which is the target Update moves
    /// towards.
    /// </summary>
    private float intensity01;

    public static GrowLamp Create(Transform parent, Vector3 potPosition, bool patentedLamp)
    {
        var go = new GameObject(patentedLamp ? "PatentedLamp" : "StandardLamp");
        go.transform.SetParent(parent, false);
        var lamp = go.AddComponent<GrowLamp>();
        // Set before Build, since MakeFixture reads spotCandela when it configures the light.
        lamp.spotCandela = patentedLamp ? PatentedCandela : StandardCandela;
        lamp.Build(potPosition, patentedLamp);
        // Starts dark. intensity01 is still 0, so this puts out the light that MakeFixture lit and
        // Update has nothing to fade: the lamp does not flash on at spawn.
        lamp.SetOn(false);
        return lamp;
    }

    private void Build(Vector3 pot, bool patented)
    {
        var graphite = patented ? new Color(0.11f, 0.11f, 0.13f) : new Color(0.20f, 0.20f, 0.21f);
        var silver = new Color(0.52f, 0.53f, 0.55f);
        var accent = patented ? new Color(0.72f, 0.28f, 0.40f) : new Color(0.55f, 0.28f, 0.95f);
        var beam = patented ? PatentedBeam : StandardBeam;
        var lensNits = patented ? PatentedLensNits : StandardLensNits;

        // This single dark material is shared by every lens whenever the lamp is off or below the
        // glow threshold.
        lensOff = HdrpMaterialFactory.Lit(new Color(0.18f, 0.18f, 0.18f), 0.75f, 0.08f);

        // Rail angulaire posé sur une base stable.
        Box("Base", pot + new Vector3(0f, 0.03f, 0.30f), new Vector3(0.18f, 0.04f, 0.18f), graphite, 0.32f, 0.72f);
        Box("Column", pot + new Vector3(0f, 0.43f, 0.30f), new Vector3(0.032f, 0.78f, 0.032f), graphite, 0.40f, 0.78f);
        Box("Elbow", pot + new Vector3(0f, 0.80f, 0.22f), new Vector3(0.05f, 0.05f, 0.05f), silver, 0.45f, 0.7f);
        Box("Boom", pot + new Vector3(0f, 0.80f, 0.08f), new Vector3(0.036f, 0.036f, 0.36f), graphite, 0.40f, 0.70f);
        Box("Rail", pot + new Vector3(0f, 0.74f, 0.02f), new Vector3(0.18f, 0.028f, 0.028f), silver, 0.5f, 0.82f);
        // Ceiling cord above the boom.
        Box("Cable", pot + new Vector3(0f, 1.49f, 0.22f), new Vector3(0.008f, 1.38f, 0.008f), new Color(0.08f, 0.08f, 0.08f), 0.15f, 0.1f);
        // Plaque d'accent sur le bras.
        Box("Badge", pot + new Vector3(0.08f, 0.76f, 0.08f), new Vector3(0.02f, 0.010f, 0.012f), accent, 0.35f, 0.2f);

        spots = new Light[1];
        shadowSlots = new bool[1];
        lenses = new MeshRenderer[1];
        lensOn = new Material[1];
        spots[0] = MakeFixture(0, "Spot",
            pot + new Vector3(0f, 0.66f, 0.02f),
            pot + new Vector3(0f, 0.36f, 0.00f),
            graphite, silver, beam, lensNits, castShadow: true);
        // The cone is derived from the fixture transform and the spot's inner angle, so it can
        // only be built after MakeFixture has run.
        if (patented) coverage = CoverageCone(spots[0].transform.parent, pot, beam);
    }

    /// <summary>The illustrative coverage cue: a cone along the beam from the lens down to the pot,
    /// at the spot's inner angle, hidden until SetCoverageVisible.</summary>
    private GameObject CoverageCone(Transform fixture, Vector3 pot, Color beam)
    {
        // This matches the Lens disc offset in MakeFixture, so the cone's apex sits on the lens
        // face.
        var lens = fixture.TransformPoint(new Vector3(0f, 0f, 0.075f));
        // The cone length is the pot's depth along the beam axis. With unit scale, the lens is
        // about 0.66 m behind the pot along the axis, minus the 0.075 m offset, so it comes to
        // about 0.585 m.
        float length = Vector3.Dot(pot - lens, fixture.forward);
        // For the 28 degree inner angle, the radius is length times tan(14°), so 0.585 × 0.249
        // gives roughly 0.146 m at the pot.
        float radius = length * Mathf.Tan(spots[0].innerSpotAngle * 0.5f * Mathf.Deg2Rad);
        const int sides = 24;
        // Vertex 0 is left at the default zero and serves as the apex at the lens. Vertices 1 to
        // 24 form the rim circle at distance length along local +z.
        var vertices = new Vector3[sides + 1];
        var triangles = new int[sides * 3];
        for (var i = 0; i < sides; i++)
        {
            var angle = i * Mathf.PI * 2f / sides;
            vertices[i + 1] = new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, length);
            // Each triangle's first index is never written, so it keeps the default 0 and points
            // at the apex. The modulo wraps the last rim vertex back to vertex 1.
            triangles[i * 3 + 1] = i + 1;
            triangles[i * 3 + 2] = (i + 1) % sides + 1;
        }
        var mesh = new Mesh { name = "CoverageCone" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();

        var cone = new GameObject("Coverage");
        cone.transform.SetParent(transform, false);
        // The cone uses the fixture's rotation, so its local +z, which the mesh was built along,
        // follows the beam.
        cone.transform.SetPositionAndRotation(lens, fixture.rotation);
        cone.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = cone.AddComponent<MeshRenderer>();
        r.sharedMaterial = HdrpMaterialFactory.Emissive(beam, 40f);
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // The cone starts inactive, and only SetCoverageVisible(true) while the lamp is on reveals
        // it.
        cone.SetActive(false);
        return cone;
    }

    private Light MakeFixture(int index, string objectName, Vector3 hang, Vector3 aim, Color body, Color silver, Color beam, float lensNits, bool castShadow)
    {
        var fixture = new GameObject(objectName);
        fixture.transform.SetParent(transform, false);
        fixture.transform.position = hang;
        // LookAt turns the fixture's +z towards the aim point, and all head parts and the beam are
        // offset along that axis.
        fixture.transform.LookAt(aim);

        // Compact directional head; a thin lens disc glows in the beam colour when on.
        Shape(fixture.transform, PrimitiveType.Cube, "Clamp", new Vector3(0f, 0.04f, -0.08f), Quaternion.identity, new Vector3(0.050f, 0.030f, 0.050f), silver, 0.50f, 0.8f);
        Shape(fixture.transform, PrimitiveType.Cube, "YokeL", new Vector3(-0.070f, 0f, -0.020f), Quaternion.identity, new Vector3(0.012f, 0.090f, 0.012f), silver, 0.45f, 0.75f);
        Shape(fixture.transform, PrimitiveType.Cube, "YokeR", new Vector3(0.070f, 0f, -0.020f), Quaternion.identity, new Vector3(0.012f, 0.090f, 0.012f), silver, 0.45f, 0.75f);
        Shape(fixture.transform, PrimitiveType.Cube, "Pivot", new Vector3(0f, 0f, -0.020f), Quaternion.identity, new Vector3(0.150f, 0.018f, 0.018f), silver, 0.50f, 0.8f);
        Shape(fixture.transform, PrimitiveType.Cylinder, "Can", new Vector3(0f, 0f, -0.010f), Quaternion.Euler(90f, 0f, 0f), new Vector3(0.11f, 0.070f, 0.11f), body, 0.32f, 0.7f);
        Shape(fixture.transform, PrimitiveType.Cylinder, "Flare", new Vector3(0f, 0f, 0.060f), Quaternion.Euler(90f, 0f, 0f), new Vector3(0.15f, 0.022f, 0.15f), silver, 0.48f, 0.55f);
        var lens = Shape(fixture.transform, PrimitiveType.Cylinder, "Lens", new Vector3(0f, 0f, 0.075f), Quaternion.Euler(90f, 0f, 0f), new Vector3(0.100f, 0.008f, 0.100f), new Color(0.18f, 0.18f, 0.18f), 0.8f, 0.05f);
        lenses[index] = lens.GetComponent<MeshRenderer>();
        lenses[index].sharedMaterial = lensOff;
        lensOn[index] = HdrpMaterialFactory.Emissive(beam, lensNits);

        var beamGo = new GameObject("Beam");
        beamGo.transform.SetParent(fixture.transform, false);
        // The light sits 0.18 m in front of the fixture origin, ahead of the lens disc at 0.075 m.
        beamGo.transform.localPosition = new Vector3(0f, 0f, 0.18f);
        beamGo.transform.localRotation = Quaternion.identity;

        // The bounds check makes the slot write harmless if the arrays were not sized for this
        // index.
        if (shadowSlots != null && index >= 0 && index < shadowSlots.Length) shadowSlots[index] = castShadow;
        var sourceLight = beamGo.AddComponent<Light>();
        sourceLight.type = LightType.Spot;
        sourceLight.spotAngle = 64f;
        sourceLight.innerSpotAngle = 28f;
        sourceLight.range = 2.2f;
        sourceLight.color = beam;
        sourceLight.shadows = castShadow ? LightShadows.Soft : LightShadows.None;
        sourceLight.shadowStrength = 0.28f;
        sourceLight.useColorTemperature = false;
        sourceLight.cullingMask = ~0;
        // An existing HDAdditionalLightData is reused if present, so the object never ends up with
        // a second one.
        var hd = beamGo.GetComponent<HDAdditionalLightData>();
        if (hd == null) hd = beamGo.AddComponent<HDAdditionalLightData>();
        hd.EnableShadows(castShadow);
        hd.shapeRadius = 0.09f;
        hd.affectsVolumetric = false;
        hd.volumetricDimmer = 0f;
        hd.applyRangeAttenuation = true;
        hd.useContactShadow.useOverride = true;
        // Contact shadows are overridden to off for this light.
        hd.useContactShadow.@override = false;
        ApplySpot(sourceLight, spotCandela);
        return sourceLight;
    }

    public void SetSpotShadows(bool enabled)
    {
        if (spots == null) return;
        for (var index = 0; index < spots.Length; index++)
        {
            if (spots[index] == null) continue;
            // Disabling clears shadows on every spot, while enabling only restores them where
            // shadowSlots was true at build time.
            var cast = enabled && shadowSlots != null && index < shadowSlots.Length && shadowSlots[index];
            spots[index].shadows = cast ? LightShadows.Soft : LightShadows.None;
            var hd = spots[index].GetComponent<HDAdditionalLightData>();
            if (hd != null) hd.EnableShadows(cast);
        }
    }

    public void SetOn(bool on)
    {
        // Only the target changes here. The immediate ApplyIntensity reuses the current fade
        // level, which in Create is still 0.
        isOn = on;
        // Update fades intensity01 towards the new state.
        ApplyIntensity();
    }

    public void SetCoverageVisible(bool visible)
    {
        // Asking for the cone while the lamp is off keeps it hidden, and turning the lamp on later
        // does not show it by itself.
        if (coverage != null) coverage.SetActive(visible && isOn);
    }

    private void Update()
    {
        // ~0.6 s d'allumage/extinction.
        intensity01 = Mathf.MoveTowards(intensity01, isOn ? 1f : 0f, Time.deltaTime * 1.6f);
        ApplyIntensity();
    }

    private void ApplyIntensity()
    {
        if (spots != null)
            for (var index = 0; index < spots.Length; index++)
            {
                if (spots[index] == null) continue;
                // Below 0.01 the light component is switched off entirely instead of rendering at
                // a near-zero intensity.
                spots[index].enabled = intensity01 > 0.01f;
                // The intensity scales linearly with the fade, so at intensity01 = 0.5 the
                // standard spot gives 210 cd.
                ApplySpot(spots[index], spotCandela * intensity01);
            }
        if (lenses != null)
            for (var index = 0; index < lenses.Length; index++)
            {
                if (lenses[index] == null) continue;
                // The lens starts glowing only above 0.12, later than the light turns on, and it
                // falls back to lensOff when no matching lensOn entry exists.
                var material = intensity01 > 0.12f && lensOn != null && index < lensOn.Length ? lensOn[index] : lensOff;
                lenses[index].sharedMaterial = material;
            }
        // This hides the cone as soon as the lamp is switched off, without waiting for the fade to
        // finish.
        if (coverage != null && !isOn) coverage.SetActive(false);
    }

    private static void ApplySpot(Light light, float candela)
    {
        if (light == null) return;
        // The unit is set on every call, so the intensity value is always read as candela.
        light.lightUnit = UnityEngine.Rendering.LightUnit.Candela;
        light.intensity = candela;
    }

    private GameObject Box(string objectName, Vector3 position, Vector3 scale, Color color, float smoothness, float metallic)
    {
        // Passing false makes position and rotation world-space, and the part still ends up
        // parented to the lamp.
        return Shape(transform, PrimitiveType.Cube, objectName, position, Quaternion.identity, scale, color, smoothness, metallic, false);
    }

    private static GameObject Shape(Transform parent, PrimitiveType type, string objectName, Vector3 position, Quaternion rotation, Vector3 scale, Color color, float smoothness, float metallic, bool local = true)
    {
        var go = GameObject.CreatePrimitive(type);
        go.name = objectName;
        go.transform.SetParent(parent, false);
        if (local)
        {
            go.transform.localPosition = position;
            go.transform.localRotation = rotation;
        }
        else
        {
            go.transform.position = position;
            go.transform.rotation = rotation;
        }
        // Scale is always applied as local scale, including for parts placed in world space.
        go.transform.localScale = scale;
        var collider = go.GetComponent<Collider>();
        // Colliders are removed, so no lamp part takes part in physics or raycasts.
        if (collider != null) Destroy(collider);
        var r = go.GetComponent<MeshRenderer>();
        // Each part gets its own new Lit material, and none of the parts cast shadows.
        r.sharedMaterial = HdrpMaterialFactory.Lit(color, smoothness, metallic);
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return go;
    }
}
