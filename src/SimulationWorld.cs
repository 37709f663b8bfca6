/*
 * Builds and lights a runtime comparison scene in HDRP, with two plant stations at x = -0.5 and
 * 0.5 on one table. Build makes the instance and Construct runs once, adding the room geometry,
 * both plants and lamps, a harvest sequence on the second plant, the room lights and a
 * high-priority post volume. BuildGreenhouse fills roomFixtures and roomPanels, and
 * EnsurePresentationVolume fills the bloom, occlusion, contact-shadow, GI and probe fields. So
 * each of those must run before RoomLighting.Attach and ApplyRenderQuality read the fields. After
 * construction, callers drive the scene through ApplyRenderQuality, ApplyHarvest and
 * SetLabLighting.
 */
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

public class SimulationWorld
{
    /// <summary>
    /// Exposure in EV for the gradient sky in the presentation volume; the camera itself runs at
    /// the fixed exposure of 7.2 set there.
    /// </summary>
    const float SkyExposureEv = 5.2f;
    /// <summary>
    /// Illuminance in lux given to the directional named Sun in DimSun; the fill gets FillLux, so
    /// the key is about 2.7 times the fill (150 / 55).
    /// </summary>
    const float KeyLux = 150f;
    const float FillLux = 55f;
    /// <summary>
    /// Luminance passed to HdrpMaterialFactory.Backdrop for the backdrop quad.
    /// </summary>
    const float BackdropNits = 38f;

    static readonly Color KeyColor = new Color(1f, 0.96f, 0.9f);

    public PlantGrowthView ConventionalPlant { get; private set; }
    public PlantGrowthView PhotophilPlant { get; private set; }
    public GrowLamp ConventionalLamp { get; private set; }
    public GrowLamp PhotophilLamp { get; private set; }
    public InspectionCamera Orbit { get; private set; }
    HarvestSequence harvest;
    /// <summary>
    /// Overrides inside the runtime profile made by EnsurePresentationVolume; they stay null until
    /// that runs, and ApplyRenderQuality checks each for null before using it.
    /// </summary>
    Bloom bloom;
    ScreenSpaceAmbientOcclusion ambientOcclusion;
    ContactShadows contactShadows;
    GlobalIllumination screenGi;
    /// <summary>
    /// Created in EnsurePresentationVolume; ApplyRenderQuality turns its GameObject off on the Low
    /// tier.
    /// </summary>
    ReflectionProbe tableProbe;

    RoomLighting room;
    /// <summary>
    /// Filled at the end of BuildGreenhouse and read once by Construct when the room lighting is
    /// attached.
    /// </summary>
    Light[] roomFixtures;
    MeshRenderer[] roomPanels;

    /// <summary>
    /// All setup happens in Construct, so an instance made with new and not passed through here has
    /// every field null.
    /// </summary>
    public static SimulationWorld Build(
        Transform parent,
        GameObject[] stagePrefabs,
        GameObject continuousPrefab,
        VolumeProfile skyProfile,
        ExperimentTrialData trial,
        Font font)
    {
        var world = new SimulationWorld();
        world.Construct(parent, stagePrefabs, continuousPrefab, skyProfile, trial, font);
        return world;
    }

    void Construct(
        Transform parent,
        GameObject[] stagePrefabs,
        GameObject continuousPrefab,
        VolumeProfile skyProfile,
        ExperimentTrialData trial,
        Font font)
    {
        // Both anchors sit at y = 0.104, which is the saucer position 0.0984 plus its inner floor
        // height 0.008 scaled by 0.7 (0.0056), so each pot rests on its saucer; x = ±0.5 matches
        // the saucers, tape strips and zone labels.
        var conventionalPos = new Vector3(-0.5f, 0.056f + 0.048f, 0f);
        var photophilPos = new Vector3(0.5f, 0.056f + 0.048f, 0f);
        // The theme is bound before BuildGreenhouse, whose labels read UiTheme.Round, Muted and
        // Gold.
        UiTheme.Bind(HebrewText.Load(font));
        // The tier is known now, before anything draws: the light rigs and
        // the post stack below read it.
        RenderQuality.Load();
        // The geometry, plants, lamps and fixtures hang under this root; the created fill light,
        // the volumes and the probe are made without a parent.
        var comparison = new GameObject("ComparisonWorld");
        comparison.transform.SetParent(parent, false);
        // Must precede RoomLighting.Attach below, since it fills roomFixtures and roomPanels.
        BuildGreenhouse(comparison.transform, trial);
        ConventionalPlant = PlantGrowthView.Create(comparison.transform, conventionalPos, stagePrefabs, continuousPrefab);
        PhotophilPlant = PlantGrowthView.Create(comparison.transform, photophilPos, stagePrefabs, continuousPrefab);
        // Only the second plant carries the logo and the harvest sequence; the first plant only
        // has its fruit driven through ApplyHarvest.
        PhotophilPlant.AddPotLogo(SimulationHud.LoadLogoTexture());
        harvest = HarvestSequence.Create(comparison.transform, photophilPos, PhotophilPlant);
        ConventionalLamp = GrowLamp.Create(comparison.transform, conventionalPos, false);
        PhotophilLamp = GrowLamp.Create(comparison.transform, photophilPos, true);
        // Without a main camera, Orbit stays null and the scene is built with no orbit control.
        Orbit = Camera.main != null ? InspectionCamera.Attach(Camera.main) : null;
        if (Orbit != null) Orbit.FrameBoth();

        // The room owns the fixtures, the sun as key and the fill, and the
        // ceiling panels ride the same dimmer.
        room = RoomLighting.Attach(comparison, WithDirectionals(roomFixtures, DimSun(), AddShadowFill()), roomPanels);
        // Runs before EnsurePresentationVolume, so on a first build the presentation volume does
        // not yet exist to suppress the fallback sky volume.
        EnsureVolume(skyProfile);
        EnsurePresentationVolume();
        // Lights the room at start; SetLabLighting does nothing while room is null.
        SetLabLighting(true);

        // The grow lamps start dark.
        ConventionalLamp.SetOn(false);
        PhotophilLamp.SetOn(false);
        PhotophilLamp.SetCoverageVisible(false);
        // Runs last because it reads the lamps and the post fields set up above.
        ApplyRenderQuality(RenderQuality.Current);
    }

    // The whole quality ladder lives here: shadow authority, screen-space
    // passes and the realtime reflection probe.
    public void ApplyRenderQuality(RenderQualityLevel level)
    {
        // Three tiers by example: High gives lamp spot shadows, contact shadows and occlusion at
        // 0.26. Low turns off occlusion and contact shadows, drops bloom to 0.02 and disables the
        // probe. Any other level gets occlusion at 0.16, bloom at 0.045 and the probe on, with no
        // spot or contact shadows.
        bool high = level == RenderQualityLevel.High;
        bool low = level == RenderQualityLevel.Low;

        if (ConventionalLamp != null) ConventionalLamp.SetSpotShadows(high);
        if (PhotophilLamp != null) PhotophilLamp.SetSpotShadows(high);

        if (ambientOcclusion != null)
        {
            ambientOcclusion.active = !low;
            ambientOcclusion.intensity.Override(high ? 0.26f : 0.16f);
        }
        if (contactShadows != null)
        {
            // Both the component's active flag and its enable parameter are set, so contact
            // shadows follow the tier on every call.
            contactShadows.active = high;
            contactShadows.enable.Override(high);
        }
        if (bloom != null) bloom.intensity.Override(low ? 0.02f : 0.045f);

        // Screen-space GI stays off on every tier.
        if (screenGi != null) screenGi.enable.Override(false);
        if (tableProbe != null)
        {
            // The probe refreshes on awake only, so it is rendered explicitly when a call moves it
            // from inactive to active; staying active, or going to Low, renders nothing.
            bool wasActive = tableProbe.gameObject.activeSelf;
            tableProbe.gameObject.SetActive(!low);
            if (!low && !wasActive) tableProbe.RenderProbe();
        }
    }

    public void ApplyHarvest(float days, ExperimentTrialData trial)
    {
        // A null trial leaves both plants untouched.
        if (trial == null) return;
        if (harvest != null) harvest.Apply(days, trial.rentevioDays);
        if (ConventionalPlant != null)
        {
            // Maps the conventional plant's growth into a 0..1 fruit amount over the window 0.50
            // to 0.62: growth 0.56 gives 0.5, anything at or below 0.50 gives 0, and anything at
            // or above 0.62 gives 1.
            float conventionalLife = Mathf.InverseLerp(0.50f, 0.62f, trial.VisualGrowth(false, days));
            ConventionalPlant.SetFruitPresent(conventionalLife);
        }
    }

    public void SetLabLighting(bool on)
    {
        if (room != null) room.SetOn(on);
    }

    /// <summary>
    /// Positions are assigned after parenting, so every coordinate here is in world space. The
    /// method places the lab geometry and labels, then ends by creating the ceiling panels and
    /// point fixtures kept for the room lighting.
    /// </summary>
    void BuildGreenhouse(Transform parent, ExperimentTrialData trial)
    {
        var floor = HdrpMaterialFactory.Lit(new Color(0.34f, 0.35f, 0.33f), 0.12f, 0.02f);
        var floorInset = HdrpMaterialFactory.Lit(new Color(0.28f, 0.29f, 0.27f), 0.10f, 0.02f);
        var wall = HdrpMaterialFactory.Lit(new Color(0.46f, 0.47f, 0.44f), 0.07f, 0.01f);
        var ceiling = HdrpMaterialFactory.Lit(new Color(0.50f, 0.51f, 0.48f), 0.07f, 0.01f);
        var steel = HdrpMaterialFactory.Lit(new Color(0.32f, 0.34f, 0.35f), 0.42f, 0.55f);
        var steelDark = HdrpMaterialFactory.Lit(new Color(0.18f, 0.19f, 0.20f), 0.32f, 0.50f);
        var table = HdrpMaterialFactory.Lit(new Color(0.44f, 0.34f, 0.24f), 0.20f, 0.02f);
        var rail = HdrpMaterialFactory.Lit(new Color(0.42f, 0.43f, 0.44f), 0.28f, 0.08f);
        var mat = HdrpMaterialFactory.Lit(new Color(0.20f, 0.19f, 0.17f), 0.08f, 0f);
        var pot = HdrpMaterialFactory.Lit(new Color(0.64f, 0.38f, 0.22f), 0.28f, 0.02f);
        var tape = HdrpMaterialFactory.Lit(new Color(0.42f, 0.52f, 0.60f), 0.18f, 0f);
        var tapeAccent = HdrpMaterialFactory.Lit(new Color(0.55f, 0.18f, 0.30f), 0.18f, 0f);
        var rackSteel = HdrpMaterialFactory.Lit(new Color(0.18f, 0.20f, 0.21f), 0.35f, 0.40f);

        // The floor top sits at y = 0 (centre -0.02, height 0.04), and its 5.2 by 3.6 footprint
        // runs x from -2.6 to 2.6, so the side walls at ±2.55 stand inside it.
        CreateBox(parent, "Floor", new Vector3(0f, -0.02f, 0.18f), new Vector3(5.2f, 0.04f, 3.6f), floor);
        CreateBox(parent, "FloorInset", new Vector3(0f, 0.001f, 0.05f), new Vector3(3.2f, 0.01f, 1.8f), floorInset);
        CreateBox(parent, "LeftWall", new Vector3(-2.55f, 1.18f, 0.18f), new Vector3(0.06f, 2.4f, 3.6f), wall);
        CreateBox(parent, "RightWall", new Vector3( 2.55f, 1.18f, 0.18f), new Vector3(0.06f, 2.4f, 3.6f), wall);
        // The back wall's front face is at z = 1.50; the backdrop at 1.46 and the plaques at 1.39
        // to 1.41 sit just in front of it.
        CreateBox(parent, "Back",   new Vector3(0f, 1.18f, 1.52f), new Vector3(5.2f, 2.4f, 0.04f), HdrpMaterialFactory.Lit(new Color(0.24f, 0.26f, 0.24f), 0.05f, 0.01f));
        CreateBox(parent, "Ceiling", new Vector3(0f, 2.38f, 0.18f), new Vector3(5.2f, 0.05f, 3.6f), ceiling);

        CreateBackdrop(parent);

        // Table layers stack upward: top to 0.08, lip 0.079 to 0.091, mat 0.089 to 0.095, divider
        // 0.094 to 0.098, so each later layer shows above the one before.
        CreateBox(parent, "TableTop", new Vector3(0f, 0.04f, 0f), new Vector3(2.55f, 0.08f, 0.94f), table);
        CreateBox(parent, "TableLip", new Vector3(0f, 0.085f, 0f), new Vector3(2.58f, 0.012f, 0.97f), rail);
        CreateBox(parent, "Mat", new Vector3(0f, 0.092f, 0f), new Vector3(2.35f, 0.006f, 0.82f), mat);
        CreateBox(parent, "Divider", new Vector3(0f, 0.096f, 0f), new Vector3(0.012f, 0.004f, 0.78f), steel);
        // Saucers share x with the plant anchors, and both use the pot material.
        CreateSaucer(parent, "SaucerL", new Vector3(-0.5f, 0.0984f, 0f), pot);
        CreateSaucer(parent, "SaucerR", new Vector3(0.5f, 0.0984f, 0f), pot);

        CreateBox(parent, "TapeL", new Vector3(-0.5f, 0.003f, 0.55f), new Vector3(0.42f, 0.004f, 0.03f), tape);
        CreateBox(parent, "TapeR", new Vector3( 0.5f, 0.003f, 0.55f), new Vector3(0.42f, 0.004f, 0.03f), tapeAccent);

        // Labels here get their font from HebrewText.Load(null), not from the font passed to
        // Build.
        var font = HebrewText.Load(null);
        CreateClimatePlaque(parent, trial);
        CreateWallPlaque(parent, trial.companyName, trial.tagline, font);
        // Each zone label takes its tape's base colour, so label and strip match.
        CreateZoneLabel(parent, new Vector3(-0.5f, 0.006f, 0.62f), trial.conventionalLampName, tape.GetColor("_BaseColor"), font);
        CreateZoneLabel(parent, new Vector3( 0.5f, 0.006f, 0.62f), trial.rentevioLampName, tapeAccent.GetColor("_BaseColor"), font);

        // i picks the corner: i below 2 gives x = -1.15 and even i gives z = -0.36, so i = 0..3
        // yield (-1.15,-0.36), (-1.15,0.36), (1.15,-0.36), (1.15,0.36).
        for (int i = 0; i < 4; i++)
        {
            float lx = i < 2 ? -1.15f : 1.15f;
            float lz = i % 2 == 0 ? -0.36f : 0.36f;
            CreateBox(parent, $"Leg{i}", new Vector3(lx, 0f, lz), new Vector3(0.05f, 0.08f, 0.05f), steelDark);
        }

        CreateBox(parent, "BeamL", new Vector3(-1.7f, 2.28f, 0.18f), new Vector3(0.055f, 0.055f, 3.4f), steel);
        CreateBox(parent, "BeamR", new Vector3( 1.7f, 2.28f, 0.18f), new Vector3(0.055f, 0.055f, 3.4f), steel);
        CreateBox(parent, "BeamC", new Vector3(0f, 2.28f, 0.18f), new Vector3(0.045f, 0.045f, 3.4f), steel);
        CreateBox(parent, "BeamF", new Vector3(0f, 2.28f, -1.42f), new Vector3(5f, 0.055f, 0.055f), steel);
        CreateBox(parent, "BeamB", new Vector3(0f, 2.28f, 1.38f), new Vector3(5f, 0.055f, 0.055f), steel);
        CreateBox(parent, "PostL", new Vector3(-2.42f, 1.14f, -1.42f), new Vector3(0.07f, 2.28f, 0.07f), steel);
        CreateBox(parent, "PostR", new Vector3( 2.42f, 1.14f, -1.42f), new Vector3(0.07f, 2.28f, 0.07f), steel);

        CreateBox(parent, "Rack", new Vector3(2.18f, 0.42f, 1.12f), new Vector3(0.38f, 0.84f, 0.28f), rackSteel);
        CreateBox(parent, "Tank", new Vector3(-2.18f, 0.28f, 1.12f), new Vector3(0.32f, 0.56f, 0.32f), HdrpMaterialFactory.Lit(new Color(0.22f, 0.28f, 0.30f), 0.40f, 0.20f));

        CreateBox(parent, "SensorPole", new Vector3(0f, 0.55f, 0.58f), new Vector3(0.018f, 1.1f, 0.018f), steel);
        CreateBox(parent, "SensorHead", new Vector3(0f, 1.12f, 0.58f), new Vector3(0.05f, 0.04f, 0.05f), HdrpMaterialFactory.Emissive(new Color(0.35f, 0.9f, 0.45f), 18f, 0f));
        CreateBox(parent, "CableTray", new Vector3(0f, 2.22f, 0.18f), new Vector3(3.8f, 0.02f, 0.12f), steelDark);

        // Panel boxes get a null material here; only their renderers are kept, for
        // RoomLighting.Attach.
        roomPanels = new[]
        {
            CreateBox(parent, "CeilingPanelA", new Vector3(-0.85f, 2.26f, 0.05f), new Vector3(1.05f, 0.02f, 0.48f), null).GetComponent<MeshRenderer>(),
            CreateBox(parent, "CeilingPanelB", new Vector3(0.85f, 2.26f, 0.05f), new Vector3(1.05f, 0.02f, 0.48f), null).GetComponent<MeshRenderer>(),
            CreateBox(parent, "CeilingPanelC", new Vector3(0f, 2.26f, 0.72f), new Vector3(0.7f, 0.018f, 0.32f), null).GetComponent<MeshRenderer>()
        };
        // Fixture output is in lumens and range in metres: the two panel lamps give 1800 lm over
        // 4.6, the back lamp 900 over 3.6, and a front fill 1100 over 3.
        roomFixtures = new[]
        {
            Point(parent, "LabLightA", new Vector3(-0.85f, 2.10f, 0.05f), 1800f, 4.6f),
            Point(parent, "LabLightB", new Vector3( 0.85f, 2.10f, 0.05f), 1800f, 4.6f),
            Point(parent, "LabLightC", new Vector3(0f, 2.08f, 0.78f), 900f, 3.6f),
            Point(parent, "FrontFill", new Vector3(0f, 1.15f, -1.15f), 1100f, 3f)
        };
    }

    /// <summary>
    /// Returns the fixtures followed by key, then fill. A null fixtures array counts as empty and
    /// null lights are skipped, so with no Sun the result is the fixtures plus the fill.
    /// </summary>
    static Light[] WithDirectionals(Light[] fixtures, Light key, Light fill)
    {
        var all = new List<Light>(fixtures ?? new Light[0]);
        if (key != null) all.Add(key);
        if (fill != null) all.Add(fill);
        return all.ToArray();
    }

    /// <summary>
    /// A missing or undecodable image means no backdrop at all.
    /// </summary>
    static void CreateBackdrop(Transform parent)
    {
        var texture = LoadBackdropTexture();
        if (texture == null) return;

        // Width follows the image aspect at a fixed height of 2.3, capped at 5: a 1920 by 1080
        // image gives 2.3 × 1.778 ≈ 4.09, while a 3:1 image would give 6.9 and is clamped to 5.
        // Max(1, height) keeps the division off zero.
        float aspect = (float)texture.width / Mathf.Max(1, texture.height);
        float width = Mathf.Min(5f, 2.3f * aspect);
        var backdrop = GameObject.CreatePrimitive(PrimitiveType.Quad);
        backdrop.name = "Backdrop";
        backdrop.transform.SetParent(parent, false);
        backdrop.transform.position = new Vector3(0f, 1.18f, 1.46f);
        backdrop.transform.rotation = Quaternion.identity;
        backdrop.transform.localScale = new Vector3(width, 2.3f, 1f);
        // The collider is removed as for the boxes, and the backdrop neither casts nor receives
        // shadows.
        var quadCollider = backdrop.GetComponent<Collider>();
        if (quadCollider != null) Object.Destroy(quadCollider);
        var renderer = backdrop.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = HdrpMaterialFactory.Backdrop(texture, BackdropNits);
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

    static Texture2D LoadBackdropTexture()
    {
        string path = SimulationHud.RuntimeTexturePath("SimulationBackdrop.png");
        if (!File.Exists(path)) return null;
        // The 2 by 2 size is only a placeholder; LoadImage replaces size and contents from the
        // file bytes and returns false when decoding fails.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!texture.LoadImage(File.ReadAllBytes(path))) return null;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        texture.name = "SimulationBackdrop";
        return texture;
    }

    void CreateClimatePlaque(Transform parent, ExperimentTrialData trial)
    {
        // Not billboarded, it sits on the back wall above the company plaque. The 0 format rounds
        // the photoperiod to whole hours, so 16.4 shows as 16.
        CreateWorldLabel(
            parent,
            new Vector3(0f, 1.90f, 1.39f),
            $"22 °C   ·   70% RH   ·   {trial.photoperiodHours:0} h photoperiod",
            UiTheme.Muted, HebrewText.Load(null),
            new Vector2(760f, 48f), 0.0018f, false);
    }

    /// <summary>
    /// Creates an unshadowed point lamp; lightUnit is set before intensity, so the value is taken
    /// in lumens.
    /// </summary>
    static Light Point(Transform parent, string objectName, Vector3 position, float lumens, float range)
    {
        var fixture = new GameObject(objectName);
        fixture.transform.SetParent(parent, false);
        fixture.transform.position = position;
        var light = fixture.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = range;
        // A flat, neutral-white lamp.
        light.color = new Color(0.97f, 0.97f, 0.96f);
        // Shadows are off on both the Light and its HD data.
        light.shadows = LightShadows.None;
        light.cullingMask = ~0;
        light.lightUnit = LightUnit.Lumen;
        light.intensity = lumens;
        // Reuses existing HD data or adds it, since the HD-specific settings below need it.
        var hd = fixture.GetComponent<HDAdditionalLightData>();
        if (hd == null) hd = fixture.AddComponent<HDAdditionalLightData>();
        hd.EnableShadows(false);
        hd.shapeRadius = 0.35f;
        hd.affectsVolumetric = false;
        hd.volumetricDimmer = 0f;
        hd.applyRangeAttenuation = true;
        return light;
    }

    // Flat, billboarded legend, readable from any camera.
    static void CreateWorldLabel(
        Transform parent, Vector3 position, string caption, Color color, TMP_FontAsset font,
        Vector2? size = null, float scale = 0.0022f, bool billboard = true)
    {
        // Canvas pixels times scale give metres: the default 520 by 64 at 0.0022 is about 1.14 by
        // 0.14 m, and the climate plaque's 760 by 48 at 0.0018 is about 1.37 by 0.09 m.
        var label = new GameObject("WorldLabel");
        label.transform.SetParent(parent, false);
        label.transform.position = position;
        label.transform.localScale = Vector3.one * scale;
        // Without a billboard, the label's forward points at the back wall, away from the camera
        // side, so it reads from there.
        if (billboard) label.AddComponent<Billboard>();
        else label.transform.rotation = Quaternion.identity;

        var canvas = label.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.sortingOrder = 8;
        label.GetComponent<RectTransform>().sizeDelta = size ?? new Vector2(520f, 64f);

        var bg = new GameObject("Bg", typeof(RectTransform));
        var bgRect = bg.GetComponent<RectTransform>();
        bgRect.SetParent(label.transform, false);
        bgRect.anchorMin = Vector2.zero;
        bgRect.anchorMax = Vector2.one;
        bgRect.offsetMin = bgRect.offsetMax = Vector2.zero;
        var bgImage = bg.AddComponent<Image>();
        // Falls back to HebrewText.WhiteSprite when the theme has no rounded sprite.
        bgImage.sprite = UiTheme.Round != null ? UiTheme.Round : HebrewText.WhiteSprite();
        bgImage.type = Image.Type.Sliced;
        bgImage.color = new Color(0.045f, 0.055f, 0.05f, 0.82f);

        var textObject = new GameObject("Text", typeof(RectTransform));
        var rect = textObject.GetComponent<RectTransform>();
        rect.SetParent(label.transform, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;

        var text = textObject.AddComponent<TextMeshProUGUI>();
        HebrewText.Style(text, 26f, color, font, TextAlignmentOptions.Center);
        // Auto sizing lets TextMesh Pro fit the caption between 16 and 28 inside the full-canvas
        // rect.
        text.enableAutoSizing = true;
        text.fontSizeMin = 16f;
        text.fontSizeMax = 28f;
        text.fontStyle = FontStyles.Bold;
        text.characterSpacing = 1.5f;
        HebrewText.Apply(text, caption);
    }

    // A small, flat label lying face up.
    static void CreateZoneLabel(Transform parent, Vector3 position, string caption, Color color, TMP_FontAsset font)
    {
        var label = new GameObject("ZoneLabel");
        label.transform.SetParent(parent, false);
        label.transform.position = position;
        // The 90 degree tilt lays the text flat, face up with its top away from the camera, so it
        // reads from the camera side.
        label.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        // 280 by 40 at 0.0016 is about 0.45 by 0.06 m, close to the 0.42 m tape strip it labels.
        // It sits at y = 0.006, just above the tape's top at 0.005, and 0.07 further toward the
        // back wall.
        label.transform.localScale = Vector3.one * 0.0016f;
        label.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        label.GetComponent<RectTransform>().sizeDelta = new Vector2(280f, 40f);
        // The text sits on the label object itself, with no background card.
        var text = label.AddComponent<TextMeshProUGUI>();
        HebrewText.Style(text, 22f, color, font, TextAlignmentOptions.Center);
        text.fontStyle = FontStyles.Bold;
        text.characterSpacing = 8f;
        HebrewText.Apply(text, caption);
    }

    // The company plaque: light text on a dark card.
    static void CreateWallPlaque(Transform parent, string company, string tagline, TMP_FontAsset font)
    {
        var plaque = new GameObject("CompanyPlaque");
        plaque.transform.SetParent(parent, false);
        plaque.transform.position = new Vector3(0f, 1.68f, 1.41f);
        plaque.transform.rotation = Quaternion.identity;                                 // reads from the camera side, its forward into the wall
        // 920 by 120 at 0.0026 is about 2.39 by 0.31 m.
        plaque.transform.localScale = Vector3.one * 0.0026f;
        plaque.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        plaque.GetComponent<RectTransform>().sizeDelta = new Vector2(920f, 120f);

        var bg = new GameObject("Bg", typeof(RectTransform));
        var bgRect = bg.GetComponent<RectTransform>();
        bgRect.SetParent(plaque.transform, false);
        bgRect.anchorMin = Vector2.zero; bgRect.anchorMax = Vector2.one;
        bgRect.offsetMin = bgRect.offsetMax = Vector2.zero;
        var bgImage = bg.AddComponent<Image>();
        bgImage.sprite = UiTheme.Round != null ? UiTheme.Round : HebrewText.WhiteSprite();
        bgImage.type = Image.Type.Sliced;
        bgImage.color = new Color(0.05f, 0.07f, 0.06f, 0.88f);

        var textObject = new GameObject("Text", typeof(RectTransform));
        var rect = textObject.GetComponent<RectTransform>();
        rect.SetParent(plaque.transform, false);
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
        // Text is inset 20 px left and right and 10 px top and bottom inside the card; word
        // wrapping keeps the company line and tagline within it.
        rect.offsetMin = new Vector2(20f, 10f); rect.offsetMax = new Vector2(-20f, -10f);
        var text = textObject.AddComponent<TextMeshProUGUI>();
        HebrewText.Style(text, 28f, UiTheme.Gold, font, TextAlignmentOptions.Center);
        text.enableWordWrapping = true;
        text.fontStyle = FontStyles.Bold;
        text.lineSpacing = 8f;
        HebrewText.Apply(text, company + "\n" + tagline);
    }

    /// <summary>
    /// Built on first use and shared by every saucer, so both saucers and any later builds reuse
    /// one mesh.
    /// </summary>
    static Mesh saucerMesh;

    // A shallow saucer: a flat floor, a wall that widens toward the brim,
    // a bevelled rim and a short lap.
    static void CreateSaucer(Transform parent, string objectName, Vector3 position, Material material)
    {
        if (saucerMesh == null) saucerMesh = BuildSaucerMesh();
        var saucer = new GameObject(objectName);
        saucer.transform.SetParent(parent, false);
        saucer.transform.position = position;
        // Scale 0.7 makes the outer radius 0.14 m (0.200 × 0.7) and the rim top 0.0203 m (0.029 ×
        // 0.7).
        saucer.transform.localScale = Vector3.one * 0.7f;
        saucer.AddComponent<MeshFilter>().sharedMesh = saucerMesh;
        var mr = saucer.AddComponent<MeshRenderer>();
        mr.sharedMaterial = material;
    }

    // Profile stations (radius, height), lathed around the vertical axis.
    static Mesh BuildSaucerMesh()
    {
        // Stations run from the centre of the underside out along the base, up over the rim
        // (highest at 0.029, radius 0.188), down the inner wall and back to the centre at the
        // inner floor height 0.008. The first and last stations lie on the axis.
        var source = new[]
        {
            new Vector2(0f, 0f), new Vector2(0.186f, 0f), new Vector2(0.194f, 0.004f),
            new Vector2(0.200f, 0.014f), new Vector2(0.198f, 0.024f), new Vector2(0.188f, 0.029f),
            new Vector2(0.176f, 0.024f), new Vector2(0.168f, 0.012f), new Vector2(0.158f, 0.008f), new Vector2(0f, 0.008f)
        };
        // 10 stations × 72 segments give 720 vertices, one ring per station at 5° steps.
        int stations = source.Length, segments = 72;
        var vertices = new Vector3[stations * segments];
        var normals = new Vector3[vertices.Length];
        var uvs = new Vector2[vertices.Length];

        // Each station's normal is perpendicular to the chord between its
        // neighbours; stations on the axis point straight down or up.
        var stationNormals = new Vector2[stations];
        for (int i = 0; i < stations; i++)
        {
            // End stations clamp the neighbour index and use themselves as one end of the chord.
            var a = source[Mathf.Max(0, i - 1)];
            var b = source[Mathf.Min(stations - 1, i + 1)];
            var along = (b - a).normalized;
            // Turning the chord direction by -90° gives the normal. At station 1 the chord runs
            // from (0,0) to (0.194,0.004), so along ≈ (1,0.02) and outward ≈ (0.02,-1), pointing
            // down like the underside. At station 8 the chord runs back toward the axis, so the
            // normal comes out pointing up.
            var outward = new Vector2(along.y, -along.x);
            if (source[i].x < 0.001f) outward = i == 0 ? Vector2.down : Vector2.up;
            // A near-zero result falls back to straight up.
            stationNormals[i] = outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector2.up;
        }
        for (int i = 0; i < stations; i++)
            for (int s = 0; s < segments; s++)
            {
                float phi = s / (float)segments * Mathf.PI * 2f;
                float cos = Mathf.Cos(phi), sin = Mathf.Sin(phi);
                int index = i * segments + s;
                vertices[index] = new Vector3(cos * source[i].x, source[i].y, sin * source[i].x);
                normals[index] = new Vector3(cos * stationNormals[i].x, stationNormals[i].y, sin * stationNormals[i].x);
                // u goes around the circle and v up the profile, 0 at the first station and 1 at
                // the last.
                uvs[index] = new Vector2(s / (float)segments, i / (float)(stations - 1));
            }
        // Each pair of adjacent rings gives 72 quads of two triangles: 9 × 72 × 6 = 3888 indices.
        var triangles = new int[(stations - 1) * segments * 6];
        int cursor = 0;
        for (int i = 0; i < stations - 1; i++)
            for (int s = 0; s < segments; s++)
            {
                // The modulo joins the last segment back to segment 0, closing each ring without a
                // duplicate seam vertex.
                int a = i * segments + s, b = i * segments + (s + 1) % segments;
                int c = (i + 1) * segments + s, d = (i + 1) * segments + (s + 1) % segments;
                triangles[cursor++] = a; triangles[cursor++] = c; triangles[cursor++] = b;
                triangles[cursor++] = b; triangles[cursor++] = c; triangles[cursor++] = d;
            }
        var mesh = new Mesh { name = "PotSaucer" };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        // Normals were set explicitly, so only bounds are recalculated.
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Position is set after parenting, so it is in world space while localScale stays relative to
    /// the parent. The collider is destroyed, leaving only visuals, and the GameObject is returned
    /// so callers can keep its renderer.
    /// </summary>
    static GameObject CreateBox(Transform parent, string objectName, Vector3 position, Vector3 scale, Material material)
    {
        var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        box.name = objectName;
        box.transform.SetParent(parent, false);
        box.transform.position = position;
        box.transform.localScale = scale;
        var collider = box.GetComponent<Collider>();
        if (collider != null) Object.Destroy(collider);
        box.GetComponent<MeshRenderer>().sharedMaterial = material;
        return box;
    }

    // The scene's sun stays as the shadow-casting key directional; the lab's
    // own point lamps are the light that reads as the room.
    static Light DimSun()
    {
        // Every directional named exactly Sun becomes a soft-shadowed 150 lux key. If several
        // match, the last one found is returned; with none, the result is null.
        Light dim = null;
        foreach (var candidate in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            if (candidate.type == LightType.Directional && candidate.name == "Sun")
            {
                dim = candidate;
                candidate.lightUnit = LightUnit.Lux;
                candidate.intensity = KeyLux;
                candidate.color = KeyColor;
                candidate.shadows = LightShadows.Soft;
                candidate.shadowStrength = 0.42f;
                candidate.cullingMask = ~0;
                // Yaw -28 here and 152 on the fill differ by 180°, so key and fill reach the
                // plants from opposite sides.
                candidate.transform.rotation = Quaternion.Euler(48f, -28f, 0f);
                var data = candidate.GetComponent<HDAdditionalLightData>();
                if (data == null) data = candidate.gameObject.AddComponent<HDAdditionalLightData>();
                data.EnableShadows(true);
                data.angularDiameter = 9f;
                data.affectsVolumetric = false;
                data.volumetricDimmer = 0f;
                // Contact shadows are forced on for the key through the override.
                data.useContactShadow.useOverride = true;
                data.useContactShadow.@override = true;
            }
        return dim;
    }

    static Light AddShadowFill()
    {
        // One fill: reuse the first other directional, or create one.
        Light fill = null;
        foreach (var candidate in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            if (candidate.type == LightType.Directional && candidate.name != "Sun") { fill = candidate; break; }
        // A newly made fill is named Sun (1), not Sun, so a later DimSun skips it while a later
        // AddShadowFill reuses it.
        if (fill == null)
        {
            fill = new GameObject("Sun (1)").AddComponent<Light>();
            fill.type = LightType.Directional;
        }
        fill.lightUnit = LightUnit.Lux;
        fill.intensity = FillLux;
        fill.color = new Color(0.9f, 0.93f, 1f);
        // Unshadowed, with contact shadows forced off below, so only the key draws shadows.
        fill.shadows = LightShadows.None;
        fill.transform.rotation = Quaternion.Euler(20f, 152f, 0f);
        var data = fill.GetComponent<HDAdditionalLightData>();
        if (data == null) data = fill.gameObject.AddComponent<HDAdditionalLightData>();
        data.EnableShadows(false);
        data.affectsVolumetric = false;
        data.volumetricDimmer = 0f;
        data.useContactShadow.useOverride = true;
        data.useContactShadow.@override = false;
        return fill;
    }

    static void EnsureVolume(VolumeProfile skyProfile)
    {
        // The scene's own volumes win; the sky profile is only a fallback.
        if (Object.FindObjectsByType<Volume>(FindObjectsSortMode.None).Length != 0) return;
        // With no scene volumes and no profile passed, no sky volume is made and the presentation
        // volume alone sets the sky.
        if (skyProfile == null) return;
        var sky = new GameObject("Sky and Fog Volume").AddComponent<Volume>();
        sky.isGlobal = true;
        sky.sharedProfile = skyProfile;
    }

    void EnsurePresentationVolume()
    {
        // Global with priority 100, so its overrides beat lower-priority scene volumes; the
        // profile is created in memory on each call.
        var volume = new GameObject("PresentationVolume").AddComponent<Volume>();
        volume.isGlobal = true;
        volume.priority = 100f;

        // Neutral lab post.
        var profile = ScriptableObject.CreateInstance<VolumeProfile>();
        var environment = profile.Add<VisualEnvironment>(true);
        // Gradient sky with dynamic ambient, so ambient light comes from this gradient at
        // SkyExposureEv.
        environment.skyType.Override((int)SkyType.Gradient);
        environment.skyAmbientMode.Override(SkyAmbientMode.Dynamic);
        var gradient = profile.Add<GradientSky>(true);
        gradient.top.Override(new Color(0.42f, 0.46f, 0.50f));
        gradient.middle.Override(new Color(0.32f, 0.34f, 0.34f));
        gradient.bottom.Override(new Color(0.22f, 0.22f, 0.21f));
        gradient.gradientDiffusion.Override(1.15f);
        gradient.exposure.Override(SkyExposureEv);
        var fog = profile.Add<Fog>(true);
        fog.enabled.Override(false);
        fog.enableVolumetricFog.Override(false);

        var indirectLighting = profile.Add<IndirectLightingController>(true);
        indirectLighting.indirectDiffuseLightingMultiplier.Override(1.2f);
        indirectLighting.reflectionLightingMultiplier.Override(0.65f);

        // Fixed exposure, deliberately not the automatic mode.
        var exposure = profile.Add<Exposure>(true);
        exposure.mode.Override(ExposureMode.Fixed);
        // With a fixed 7.2 EV, image brightness depends only on the lux and lumen values set on
        // the lights, not on what the camera sees.
        exposure.fixedExposure.Override(7.2f);

        var tonemapping = profile.Add<Tonemapping>(true);
        tonemapping.mode.Override(TonemappingMode.Neutral);

        var color = profile.Add<ColorAdjustments>(true);
        color.postExposure.Override(0f);
        color.contrast.Override(5f);
        color.saturation.Override(5f);
        var whiteBalance = profile.Add<WhiteBalance>(true);
        whiteBalance.temperature.Override(6f);
        whiteBalance.tint.Override(-2f);
        var lift = profile.Add<LiftGammaGain>(true);
        lift.lift.Override(new Vector4(1f, 1f, 1f, 0.05f));
        lift.gamma.Override(new Vector4(1f, 1f, 1f, 0.02f));
        lift.gain.Override(new Vector4(1f, 1f, 1f, 0f));
        var shadowMidHigh = profile.Add<ShadowsMidtonesHighlights>(true);
        shadowMidHigh.shadows.Override(new Vector4(1f, 1f, 1f, 0.06f));
        shadowMidHigh.midtones.Override(new Vector4(1f, 1f, 1f, 0.02f));
        shadowMidHigh.highlights.Override(new Vector4(1f, 1f, 1f, -0.06f));

        // Three independent levers: threshold controls who emits, scatter
        // controls how far the glow travels, and intensity controls how much
        // energy is returned to the image.
        bloom = profile.Add<Bloom>(true);
        // These starting values match the non-Low tier; ApplyRenderQuality overrides the intensity
        // afterwards.
        bloom.intensity.Override(0.045f);
        bloom.threshold.Override(1.12f);
        bloom.scatter.Override(0.42f);
        bloom.tint.Override(Color.white);

        // A light, soft vignette.
        var vignette = profile.Add<Vignette>(true);
        vignette.intensity.Override(0.08f);
        vignette.smoothness.Override(0.55f);
        vignette.roundness.Override(0.8f);
        var depthOfField = profile.Add<DepthOfField>(true);
        depthOfField.focusMode.Override(DepthOfFieldMode.Off);

        var reflection = profile.Add<ScreenSpaceReflection>(true);
        reflection.enabled.Override(false);
        reflection.enabledTransparent.Override(false);

        // These fields are kept for ApplyRenderQuality. The 0.26 occlusion here is the High value,
        // and contact shadows start on until the tier call at the end of Construct sets them.
        screenGi = profile.Add<GlobalIllumination>(true);
        screenGi.enable.Override(false);
        ambientOcclusion = profile.Add<ScreenSpaceAmbientOcclusion>(true);
        ambientOcclusion.intensity.Override(0.26f);
        ambientOcclusion.directLightingStrength.Override(0.08f);
        ambientOcclusion.radius.Override(0.22f);
        ambientOcclusion.temporalAccumulation.Override(true);
        ambientOcclusion.ghostingReduction.Override(0.7f);

        contactShadows = profile.Add<ContactShadows>(true);
        contactShadows.enable.Override(true);
        contactShadows.length.Override(0.06f);
        contactShadows.opacity.Override(0.45f);
        contactShadows.maxDistance.Override(4.5f);
        contactShadows.fadeDistance.Override(1.2f);

        volume.sharedProfile = profile;

        // The probe is stored with the other objects that ApplyRenderQuality controls by tier.
        tableProbe = AddTableProbe();
    }

    static ReflectionProbe AddTableProbe()
    {
        // The nested initializer sets the position on the new object's own transform. The 3.4 by
        // 2.4 by 2.2 probe box centred at y = 0.45 spans the table and the plants above it.
        var probeObject = new GameObject("TableProbe") { transform = { position = new Vector3(0f, 0.45f, 0.05f) } };
        probeObject.AddComponent<HDAdditionalReflectionData>();
        // Adding the HD reflection data also brings a ReflectionProbe, which is fetched here.
        var probe = probeObject.GetComponent<ReflectionProbe>();
        probe.mode = ReflectionProbeMode.Realtime;
        // OnAwake refresh means the probe renders when it wakes; ApplyRenderQuality renders it
        // again when it is reactivated.
        probe.refreshMode = ReflectionProbeRefreshMode.OnAwake;
        probe.boxProjection = true;
        probe.size = new Vector3(3.4f, 2.4f, 2.2f);
        probe.intensity = 0.4f;
        probe.resolution = 128;
        probe.hdr = true;
        probe.shadowDistance = 4f;
        return probe;
    }
}
