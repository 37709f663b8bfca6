/*
 * Builds and animates a strawberry plant whose growth is set by the simulation as a 0..1 value.
 * Create picks one of three builds: a continuous morph model loaded from Resources, a set of
 * per-stage prefabs, or six procedural stages made of primitives. It then binds a stage controller
 * when stage rigs exist but no morph does. SetGrowth only stores a target; Update eases the shown
 * growth toward it each frame, and ApplyPose sends that value to the morph, the stage controller
 * or the manual stage switcher before FinishStage publishes StageLabel and DevelopmentPercent.
 * LateUpdate shrinks and hides fruit separately, but only after SetFruitPresent has been called,
 * and AddPotLogo can wrap a cropped logo around the pot's front.
 */
using UnityEngine;

public class PlantGrowthView : MonoBehaviour
{
    /// <summary>
    /// Indexed by stage: ApplyPose maps the growth value or the active stage index into this array,
    /// clamped to its six entries. BuildProcedural builds its six rigs in the same order.
    /// </summary>
    public static readonly string[] StageNames = { "Seedling", "Young plant", "Flowering", "Early fruit", "Ripening", "Ripe strawberries" };

    /// <summary>
    /// One entry per stage model, left null when the continuous morph is used. A null prefab leaves
    /// a default entry with a null root, and the loops that use this array check for that.
    /// </summary>
    private StageRig[] rigs;
    /// <summary>
    /// Starts on the first stage name so the label is valid before ApplyPose first runs.
    /// </summary>
    public string StageLabel { get; private set; } = StageNames[0];
    /// <summary>
    /// Growth times 100, so it stays within 0..100 because ApplyPose clamps growth first.
    /// </summary>
    public float DevelopmentPercent { get; private set; }
    /// <summary>
    /// Starts at full, so LateUpdate restores authored fruit until SetFruitPresent supplies a lower
    /// value.
    /// </summary>
    private float fruitPresent = 1f;

    // --- morph state ---
    private float targetGrowth;
    /// <summary>
    /// The eased growth actually shown; Update moves it toward targetGrowth.
    /// </summary>
    private float visualGrowth;
    /// <summary>
    /// SmoothDamp's velocity state, carried between frames and zeroed when growth snaps to 1.
    /// </summary>
    private float visualVelocity;
    /// <summary>
    /// Fallback rest height for a stage whose measured height is missing or near zero.
    /// </summary>
    private float targetHeight = 0.36f;
    /// <summary>
    /// Highest stage index reached in the manual stage path. It only rises, except when a pose is
    /// applied instantly.
    /// </summary>
    private int living;
    /// <summary>
    /// The single pot shared by all stages: the first one found among the prefabs, or the
    /// procedural pot. It hangs off the plant root, so deactivating a stage never hides it.
    /// </summary>
    private Transform sharedPot;
    private PlantGrowthStageController controller;
    private Lansator.StrawberryGrowth.StrawberryGrowthController morph;
    private FruitNode[] fruitNodes;
    /// <summary>
    /// Set by SetFruitPresent; until then LateUpdate returns at once and never caches fruit.
    /// </summary>
    private bool driveFruit;
    /// <summary>
    /// An override replaces the derived label and also stops the prefix from being applied.
    /// </summary>
    private string stageOverride;
    private string stagePrefix;

    /// <summary>
    /// Shader property IDs are hashed once and reused for every material copy that
    /// SoftenPlantSurfaces edits.
    /// </summary>
    static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");
    static readonly int SmoothMaxId = Shader.PropertyToID("_SmoothnessRemapMax");
    static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    static readonly int ColorId = Shader.PropertyToID("_Color");

    // --- factory ---
    public static PlantGrowthView Create(Transform parent, Vector3 position, GameObject[] prefabs, GameObject continuousPrefab = null)
    {
        // Build first, then bind the controller, then zero both target and shown growth and pose
        // instantly, so the first frame shows the seedling rather than easing in from a leftover
        // value.
        var go = new GameObject("Plant");
        go.transform.SetParent(parent, false);
        go.transform.position = position;
        var view = go.AddComponent<PlantGrowthView>();
        // A null argument falls back to the Resources asset, so the prefab and procedural builds
        // run only when that asset is also absent.
        if (continuousPrefab == null) continuousPrefab = LoadContinuousPrefab();
        // The continuous model wins. The prefab array is used only with at least two non-null
        // entries; otherwise the plant is built procedurally.
        if (continuousPrefab != null) view.BuildFromContinuous(continuousPrefab);
        else if (prefabs != null && HasUsablePrefab(prefabs)) view.BuildFromPrefabs(prefabs);
        else view.BuildProcedural();
        // Only rig-based builds get a stage controller; with a morph the rig array stays null.
        if (view.morph == null && view.rigs != null) view.BindController();
        view.SetGrowth(0f);
        view.visualGrowth = 0f;
        // instant=true also resets living to stage 0.
        view.ApplyPose(0f, true);
        return view;
    }

    // Paints the supplied logo onto the pot. Only the pot changes. The source logo is cropped to
    // its non-transparent bounds and laid onto one curved surface following the pot's front.
    public void AddPotLogo(Texture2D texture)
    {
        // A null texture leaves the plant unchanged.
        if (texture == null)
        {
            return;
        }

        // Searches every descendant, inactive ones included, for an object named exactly "Pot";
        // the first match in hierarchy order is used. Without one, nothing changes.
        Transform pot = null;
        Transform[] transforms = GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < transforms.Length; i++)
        {
            if (transforms[i].name == "Pot") { pot = transforms[i]; break; }
        }
        if (pot == null)
        {
            return;
        }

        // The repaint uses the same terracotta that LogoOnPot puts behind the artwork, so the
        // logo's background matches the pot.
        var liner = pot.GetComponent<Renderer>();
        if (liner != null)
        {
            // Give the pot one clean, opaque terracotta colour so the logo needs no white fallback.
            PaintSurface(liner, new Color(0.74f, 0.40f, 0.20f), 0.28f);
        }

        var cropped = CropOpaque(texture);
        // LogoOnPot always returns a new texture, and that becomes the logo material's texture.
        // Reassigning the parameter makes the sizing below use the flattened copy.
        var flat = LogoOnPot(cropped, new Color(0.74f, 0.40f, 0.20f, 1f));
        // The crop is only an intermediate copy; the caller's own texture is left alone.
        if (cropped != texture) Destroy(cropped);
        texture = flat;

        var filter = pot.GetComponent<MeshFilter>();
        var potMesh = filter != null ? filter.sharedMesh : null;
        // Vertices are read only from a readable mesh; otherwise OuterRadius falls back to its
        // linear profile.
        Vector3[] potVertices = potMesh != null && potMesh.isReadable ? potMesh.vertices : null;
        // With no mesh, a default box of roughly pot size stands in for the bounds.
        Bounds bounds = potMesh != null ? potMesh.bounds : new Bounds(new Vector3(0f, 0.08f, 0f), new Vector3(0.16f, 0.14f, 0.16f));

        // Width over height of the flattened logo; the Max keeps a zero-height texture from
        // dividing by zero.
        float aspect = texture.width / (float)Mathf.Max(1, texture.height);
        // Centre starts 8% of the half-height below the bounds centre.
        float centreY = bounds.center.y - bounds.extents.y * 0.08f; // slightly below the pot's centre
        float radius = OuterRadius(potVertices, centreY);

        // Keep exactly one clean, centred logo.
        float angularExtent = 1.45f;
        // The panel spans 1.45 radians of arc. Its arc length, radius times 1.45 with a 0.07
        // floor, is the logo width, and dividing by aspect gives a height that keeps proportions.
        // Example: radius 0.1 gives width 0.145, and a 2:1 logo is 0.0725 tall.
        float height = Mathf.Max(0.070f, radius * angularExtent) / aspect;
        // The centre is clamped so the panel, with a 10% margin per side (0.55 of its height),
        // stays inside the pot bounds. If the panel is taller than the pot, minV is not below maxV
        // and the clamp is skipped.
        float minV = bounds.min.y + height * 0.55f;
        float maxV = bounds.max.y - height * 0.55f;
        if (maxV > minV)
        {
            centreY = Mathf.Clamp(centreY, minV, maxV);
        }

        // A 21 by 7 vertex grid stored row by row, so a vertex's index is y * 21 + x.
        const int xSegments = 21;
        const int ySegments = 7;
        var vertices = new Vector3[xSegments * ySegments];
        var normals = new Vector3[xSegments * ySegments];
        var uvs = new Vector2[xSegments * ySegments];
        for (int y = 0; y < ySegments; y++)
        {
            // v runs from 0 on the bottom row to 1 on the top row, which also gives the texture's
            // vertical UV.
            float v = y / (float)(ySegments - 1);
            float panelY = centreY + (v - 0.5f) * height;
            // The radius is sampled per row so the panel follows a tapering wall instead of a
            // straight cylinder.
            float bodyRadius = OuterRadius(potVertices, panelY);
            float ds = 0.006f;
            // A central difference over plus and minus 6 mm gives the wall's slope dr/dy. Tilting
            // the normal by minus that slope keeps it perpendicular to a flared wall.
            float dradius = (OuterRadius(potVertices, panelY + ds) - OuterRadius(potVertices, panelY - ds)) / (2f * ds);
            for (int x = 0; x < xSegments; x++)
            {
                float u = x / (float)(xSegments - 1);
                // theta runs around the front face only
                float theta = Mathf.PI - (u - 0.5f) * angularExtent;
                // At u = 0.5, theta is pi, so the logo's centre sits on the pot's local -Z side. u
                // from 0 to 1 sweeps theta from pi + 0.725 down to pi - 0.725.
                float sin = Mathf.Sin(theta), cos = Mathf.Cos(theta);
                Vector3 normal = new Vector3(sin, -dradius, cos).normalized;
                int idx = y * xSegments + x;
                // Each vertex is pushed 1.2 mm out along its normal so the panel sits just off the
                // pot surface instead of coinciding with it.
                vertices[idx] = new Vector3(sin * bodyRadius, panelY, cos * bodyRadius) + normal * 0.0012f;
                normals[idx] = normal;
                uvs[idx] = new Vector2(u, v);
            }
        }

        // 20 by 6 quads with two triangles each: 120 quads and 720 indices.
        var triangles = new int[(xSegments - 1) * (ySegments - 1) * 6];
        int t = 0;
        for (int y = 0; y < ySegments - 1; y++)
        {
            for (int x = 0; x < xSegments - 1; x++)
            {
                // a and b are neighbours on one row, and c and d are directly above them; the
                // index order sets which side of the panel faces out.
                int a = y * xSegments + x, b = a + 1, c = a + xSegments, d = c + 1;
                triangles[t++] = a; triangles[t++] = c; triangles[t++] = b;
                triangles[t++] = b; triangles[t++] = c; triangles[t++] = d;
            }
        }

        Mesh mesh = new Mesh { name = "PotLogo" };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        // Bounds are recalculated from the new vertices so the panel is culled correctly.
        mesh.RecalculateBounds();

        var logoObject = new GameObject("PotLogo");
        // worldPositionStays is false, so the vertices are read in the pot's local space, the same
        // space the pot mesh vertices were sampled in.
        logoObject.transform.SetParent(pot, false);
        logoObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        var logoRenderer = logoObject.AddComponent<MeshRenderer>();
        logoRenderer.sharedMaterial = HdrpMaterialFactory.Logo(texture);
        // The thin decal panel casts no shadow of its own onto the pot.
        logoRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    // Bounds the transparent canvas around the opaque pixels of the delivered brand asset,
    // leaving a small alpha boundary for the sampler.
    private static Texture2D CropOpaque(Texture2D source)
    {
        // GetPixels32 rows start at the bottom, so "bottom" and "top" here count rows upward from
        // the bottom.
        if (source == null) return null;
        Color32[] input = source.GetPixels32();
        int width = source.width, height = source.height;
        // Minima start past the far edges and maxima at -1, so the first qualifying pixel sets all
        // four.
        int left = width, bottom = height, right = -1, top = -1;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                Color32 p = input[y * width + x];
                // A pixel counts as artwork only with alpha of 16 or more and r + g + b of 28 or
                // more, so near-black pixels count as background too. LogoOnPot applies the same
                // test.
                if (p.a < 16 || p.r + p.g + p.b < 28) continue;
                if (x < left) left = x;
                if (y < bottom) bottom = y;
                if (x > right) right = x;
                if (y > top) top = y;
            }
        }
        // With no qualifying pixel, the source itself is returned, and AddPotLogo then skips
        // destroying it.
        if (right < left || top < bottom) return source;

        // Two pixels of padding per side, clamped to the image. Example: artwork in columns 10..49
        // of a 64-wide image crops to columns 8..51, 44 pixels wide.
        const int pad = 2;
        left = Mathf.Max(0, left - pad);
        bottom = Mathf.Max(0, bottom - pad);
        right = Mathf.Min(width - 1, right + pad);
        top = Mathf.Min(height - 1, top + pad);
        var crop = new Texture2D(right - left + 1, top - bottom + 1, TextureFormat.RGBA32, false);
        var pixels = new Color32[crop.width * crop.height];
        for (int y = 0; y < crop.height; y++)
            for (int x = 0; x < crop.width; x++)
                pixels[y * crop.width + x] = input[(bottom + y) * width + (left + x)];
        crop.SetPixels32(pixels);
        // Uploads without mipmaps and leaves the pixels readable, which LogoOnPot needs for its
        // GetPixels32 call.
        crop.Apply(false, false);
        crop.wrapMode = TextureWrapMode.Clamp;
        crop.filterMode = FilterMode.Bilinear;
        crop.name = source.name;
        return crop;
    }

    // Replaces the transparent pixels of the (cropped) logo with the pot's own colour, so it
    // reads as printed artwork on the pot rather than as a floating sticker; opaque artwork
    // pixels are untouched.
    private static Texture2D LogoOnPot(Texture2D source, Color pot)
    {
        var flat = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
        Color32[] pixels = source.GetPixels32();
        // Converts the pot colour to bytes; with alpha 1 the backing is fully opaque.
        Color32 backing = pot;
        for (int i = 0; i < pixels.Length; i++)
        {
            Color32 p = pixels[i];
            // Background and padding pixels become solid pot colour. Pixels that pass the artwork
            // test keep their own values, including their alpha.
            if (p.a < 16 || p.r + p.g + p.b < 28) pixels[i] = backing;
        }
        flat.SetPixels32(pixels);
        flat.Apply(false, false);
        flat.wrapMode = TextureWrapMode.Clamp;
        flat.filterMode = FilterMode.Bilinear;
        flat.name = "PotLogo";
        return flat;
    }

    // Pot body profile: a small radius at the base, widening to the rim, ~86 .. ~119 mm.
    private static float OuterRadius(Vector3[] vertices, float y)
    {
        // Without vertex data, the radius rises linearly from 0.086 at y = 0 to 0.119 at y = 0.161
        // and above. Example: y = 0.08 gives about 0.102.
        if (vertices == null || vertices.Length == 0)
        {
            return Mathf.Lerp(0.086f, 0.119f, Mathf.Clamp01(y / 0.161f));
        }
        // widen the band until vertices at this height are found
        float band = 0.006f;
        float radius = 0f;
        // Up to three passes with bands of 6, 12 and 24 mm. The loop stops at the first pass that
        // finds a vertex off the axis, and the result is the largest horizontal distance from the
        // local Y axis.
        for (int attempt = 0; attempt < 3 && radius <= 0f; attempt++)
        {
            for (int i = 0; i < vertices.Length; i++)
            {
                if (Mathf.Abs(vertices[i].y - y) > band) continue;
                float r = Mathf.Sqrt(vertices[i].x * vertices[i].x + vertices[i].z * vertices[i].z);
                if (r > radius) radius = r;
            }
            band *= 2f;
        }
        // If no pass found a vertex, the linear profile is used for this height.
        return radius > 0f ? radius : Mathf.Lerp(0.086f, 0.119f, Mathf.Clamp01(y / 0.161f));
    }

    // The continuous-morph model is authored as a Resources asset.
    public static GameObject LoadContinuousPrefab()
    {
        // Returns null when the asset is absent, which Create treats as having no continuous
        // model.
        return Resources.Load<GameObject>("StrawberryPlant_Continuous");
    }

    private void BuildFromContinuous(GameObject prefab)
    {
        // The instance's local transform is reset so the model sits exactly at the plant origin.
        var instance = Instantiate(prefab, transform);
        instance.name = "StrawberryPlant_Continuous";
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
        instance.transform.localScale = Vector3.one;
        // The morph controller is looked for on the instance root first, then in its children.
        morph = instance.GetComponent<Lansator.StrawberryGrowth.StrawberryGrowthController>();
        if (morph == null) morph = instance.GetComponentInChildren<Lansator.StrawberryGrowth.StrawberryGrowthController>();
        if (morph != null)
        {
            // The morph is driven from the simulation, not on its own timer, which OnEnable has
            // already started from playAutomatically.
            morph.playAutomatically = false;
            morph.loop = false;
            // Paused at zero growth, the model shows the seedling until ApplyPose drives it.
            morph.Pause();
            morph.SetNormalizedGrowth(0f);
        }
        // Runs on every build that uses the model, even when no morph controller was found.
        SoftenPlantSurfaces(instance);
    }

    // Replaces the model's pot and soil materials with terracotta and earth, recolours the
    // leaves and softens the smoothness of leaves, stems, petals and calyxes.
    private static void SoftenPlantSurfaces(GameObject instance)
    {
        // Renderers on inactive children are included, so parts hidden at this point are
        // recoloured too.
        foreach (var renderer in instance.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null) continue;
            // The getter returns a copy of the array; edits are written back below only when a
            // slot changed.
            var materials = renderer.sharedMaterials;
            bool changed = false;
            for (int slot = 0; slot < materials.Length; slot++)
            {
                var material = materials[slot];
                if (material == null) continue;
                string name = material.name.ToLowerInvariant();
                string holder = renderer.gameObject.name.ToLowerInvariant();

                // Pot and soil are checked first and replace the slot outright. The object name
                // must match exactly, while the material name only needs to contain the word.
                if (holder == "pot" || name.Contains("planter") || name.Contains("pot"))
                {
                    // Matt terracotta.
                    materials[slot] = Clay(new Color(0.74f, 0.40f, 0.20f), 0.28f);
                    changed = true;
                    continue;
                }
                if (holder == "soil" || name.Contains("soil"))
                {
                    materials[slot] = Clay(new Color(0.24f, 0.15f, 0.09f), 0.08f);
                    changed = true;
                    continue;
                }

                bool recolour = false;
                Color green = Color.white;
                float smoothness = -1f, smoothMax = -1f;
                // Leaf materials are recoloured by name: "young" is lighter and "under" is darker.
                // All leaves get smoothness 0.16 and a remap maximum of 0.20.
                if (name.Contains("leaf"))
                {
                    recolour = true;
                    green = name.Contains("young") ? new Color(0.50f, 0.64f, 0.28f)
                          : name.Contains("under") ? new Color(0.34f, 0.48f, 0.26f)
                          : new Color(0.38f, 0.56f, 0.24f);
                    smoothness = 0.16f;
                    smoothMax = 0.20f;
                }
                else if (name.Contains("stem") || name.Contains("petal") || name.Contains("calyx"))
                {
                    smoothness = 0.20f;
                    smoothMax = 0.26f;
                }
                // Materials that match no rule are left as authored.
                if (!recolour && smoothness < 0f) continue;

                // Edits go to a copy, so the shared source material is not modified.
                var copy = new Material(material);
                if (recolour)
                {
                    copy.SetColor(BaseColorId, green);
                    copy.SetColor(ColorId, green);
                }
                if (smoothness >= 0f)
                {
                    copy.SetFloat(SmoothnessId, smoothness);
                    // The remap maximum is set only when the shader exposes that property.
                    if (copy.HasProperty(SmoothMaxId)) copy.SetFloat(SmoothMaxId, smoothMax);
                }
                materials[slot] = copy;
                changed = true;
            }
            if (changed)
            {
                // Clearing the property block keeps earlier overrides from masking the new
                // materials.
                renderer.SetPropertyBlock(null);
                renderer.sharedMaterials = materials;
            }
        }
    }

    // HDRP paint: one lit material for every slot, with any property blocks cleared.
    private static void PaintSurface(Renderer renderer, Color color, float smooth)
    {
        if (renderer == null) return;
        var paint = Clay(color, smooth);
        // One material instance is shared by every slot; a renderer with zero or one slot takes
        // the single-material path.
        int slots = renderer.sharedMaterials != null ? renderer.sharedMaterials.Length : 0;
        if (slots <= 1)
        {
            renderer.SetPropertyBlock(null);
            renderer.sharedMaterial = paint;
            return;
        }
        var all = new Material[slots];
        for (int i = 0; i < slots; i++)
        {
            all[i] = paint;
            // Per-slot property blocks are cleared for each slot being repainted.
            renderer.SetPropertyBlock(null, i);
        }
        renderer.sharedMaterials = all;
    }

    private static Material Clay(Color color, float smooth)
        => HdrpMaterialFactory.Lit(color, smooth, 0f);

    public void SetGrowth(float growth01)
    {
        // Out-of-range input is clamped, so 1.3 becomes 1, which Update then snaps to exactly.
        targetGrowth = Mathf.Clamp01(growth01);
    }

    // Hides the container so only the plant remains.
    public void HideContainer()
    {
        // Every descendant named exactly "Pot" or "Soil" is deactivated, including inactive ones,
        // and nothing here turns them back on. The procedural soil cylinder hangs under Pot, so it
        // is hidden with it.
        var transforms = GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < transforms.Length; i++)
        {
            var name = transforms[i].name;
            if (name == "Pot" || name == "Soil") transforms[i].gameObject.SetActive(false);
        }
    }

    // A fixed label shown instead of the stage name derived from growth.
    public void SetStageOverride(string label)
    {
        // An empty string is stored as null so the equality check and FinishStage treat "cleared"
        // the same way.
        string next = string.IsNullOrEmpty(label) ? null : label;
        if (next == stageOverride) return;
        stageOverride = next;
        // Reposes at once so the label changes immediately. In the manual stage path, instant also
        // resets living to the current stage index.
        ApplyPose(visualGrowth, true);
    }

    public void SetStagePrefix(string prefix)
    {
        string next = string.IsNullOrEmpty(prefix) ? null : prefix;
        if (next == stagePrefix) return;
        stagePrefix = next;
        ApplyPose(visualGrowth, true);
    }

    /// <summary>Hand per-stage fruit rendering to an external decline curve.</summary>
    public void SetFruitDriven(Renderer renderer, bool driven)
    {
        // Does nothing without a morph model or with a null renderer.
        if (morph == null || renderer == null) return;
        morph.SetRendererDriven(renderer, driven);
    }

    // --- Fruit decline driven from outside ---
    public void SetFruitPresent(float present)
    {
        // From the first call on, LateUpdate takes over fruit visibility and scale every frame.
        driveFruit = true;
        fruitPresent = Mathf.Clamp01(present);
    }

    private void LateUpdate()
    {
        if (!driveFruit) return;
        // The fruit list is captured once, on the first driven frame.
        if (fruitNodes == null) CacheFruit();
        // At 0.04 or below, declining fruit is hidden rather than drawn tiny.
        bool visible = fruitPresent > 0.04f;
        for (int i = 0; i < fruitNodes.Length; i++)
        {
            var f = fruitNodes[i];
            if (f.renderer == null) continue;
            // At full presence, the enable state and scale captured at caching are restored
            // exactly.
            if (fruitPresent >= 0.999f)
            {
                // full fruit: leave the authored pose exactly as designed
                f.renderer.enabled = f.rendererEnabled;
                f.transform.localScale = f.scale;
            }
            else
            {
                // shrink/fade only during decline
                f.renderer.enabled = visible && f.rendererEnabled;
                // Scale runs from 20% to 100% of the cached scale; for example, presence 0.5 gives
                // 0.6.
                f.transform.localScale = f.scale * Mathf.Lerp(0.2f, 1f, fruitPresent);
            }
        }
    }

    private void CacheFruit()
    {
        var transforms = GetComponentsInChildren<Transform>(true);
        int count = 0;
        // Two passes: one counts matches so the array is sized exactly, and the second fills it.
        for (int i = 0; i < transforms.Length; i++) if (IsFruit(transforms[i])) count++;
        fruitNodes = new FruitNode[count];
        int c = 0;
        for (int i = 0; i < transforms.Length; i++)
        {
            var t = transforms[i];
            if (!IsFruit(t)) continue;
            var rend = t.GetComponent<Renderer>();
            fruitNodes[c++] = new FruitNode
            {
                transform = t, scale = t.localScale, renderer = rend, rendererEnabled = rend == null || rend.enabled,
            };
        }
    }

    private bool IsFruit(Transform t)
    {
        // Procedural example: the "Fruit" group matches by name. Its "Berry_i" children have no
        // renderer and fail the walk below. Each sphere under a berry walks up to "Fruit", which
        // has no renderer, so the sphere qualifies.
        if (t.name.StartsWith("Fruit")) return true;
        // A renderer inside a Fruit* group that has no renderer of its own, such as a procedural
        // berry, is a fruit node too.
        var group = t.parent;
        while (group != null && group != transform && !group.name.StartsWith("Fruit")) group = group.parent;
        // The walk stops at the plant root, so names above this component are never considered.
        return group != null && group != transform && group.GetComponent<Renderer>() == null && t.GetComponent<Renderer>() != null;
    }

    /// <summary>
    /// A snapshot of one fruit node's authored state, used to restore or scale from.
    /// </summary>
    private struct FruitNode
    {
        public Transform transform;
        public Vector3 scale;
        public Renderer renderer;
        public bool rendererEnabled;
    }

    private void Update()
    {
        // At or near full growth the value snaps to exactly 1 and the velocity is cleared.
        if (targetGrowth >= 0.999f)
        {
            // Settle exactly on the fully grown form and hold it there. A spring with a finite
            // settle threshold rests a hair short of 1.
            visualGrowth = 1f;
            visualVelocity = 0f;
        }
        else
        {
            // Smooth time is 0.16 s and the maximum speed is 2.4 units per second, so going from 0
            // to 1 takes at least about 0.42 s.
            visualGrowth = Mathf.SmoothDamp(visualGrowth, targetGrowth, ref visualVelocity, 0.16f, 2.4f);
        }
        // A non-instant pose, so in the manual path the shown stage never drops back.
        ApplyPose(visualGrowth, false);
    }

    private void BindController()
    {
        // Nothing to bind without stage rigs.
        if (rigs == null || rigs.Length == 0) return;
        // An existing controller on this object is reused; otherwise one is added.
        controller = GetComponent<PlantGrowthStageController>();
        if (controller == null) controller = gameObject.AddComponent<PlantGrowthStageController>();
        controller.playAutomatically = false;   // the simulation drives stages, never a timer
        controller.loop = false;
        // Tuning values are handed to the controller before Bind receives the stages.
        controller.secondsPerStage = 15f;
        controller.transitionDuration = 2.25f;
        controller.startingScale = 0.94f;
        controller.sequentialOrgans = true;
        controller.leafMovementAmount = 0.45f;
        controller.dissolveEdgeWidth = 0.05f;
        controller.dissolveEdgeColor = new Color(0.42f, 1.05f, 0.32f, 1.35f);
        var stages = new GameObject[rigs.Length];
        // Stage roots are passed in rig order, null roots included.
        for (int i = 0; i < rigs.Length; i++) stages[i] = rigs[i].root;
        controller.Bind(stages);
        // Grow each stage's foliage from its own canopy root.
        for (int i = 0; i < rigs.Length; i++)
        {
            // Stages without a canopy keep whatever growth root the controller uses by default.
            if (rigs[i].canopy != null) controller.SetGrowthRoot(i, rigs[i].canopy);
        }
    }

    private void ApplyPose(float growth01, bool instant)
    {
        growth01 = Mathf.Clamp01(growth01);

        if (morph != null)
        {
            morph.SetNormalizedGrowth(growth01);
            // Multiplying by 5.999 keeps growth 1 on index 5 instead of 6. Example: 0.5 gives
            // 2.9995, which floors to stage 2, "Flowering".
            int m = Mathf.Clamp(Mathf.FloorToInt(growth01 * 5.999f), 0, StageNames.Length - 1);
            FinishStage(StageNames[m], growth01);
            return;
        }

        if (rigs == null || rigs.Length == 0) return;

        if (controller != null)
        {
            // The controller chooses the active stage; this code only poses organs. While a
            // transition runs, the incoming stage is posed as well, and canopy scale is left alone
            // on this path.
            controller.SetNormalizedGrowth(growth01);
            int current = controller.ActiveStageIndex;
            PoseLiving(current, OrganInner(current, growth01), growth01, false);
            if (controller.IsTransitioning && controller.IncomingStageIndex >= 0)
            {
                PoseLiving(controller.IncomingStageIndex,
                    OrganInner(controller.IncomingStageIndex, growth01), growth01, false);
            }
            FinishStage(StageNames[Mathf.Clamp(current, 0, StageNames.Length - 1)], growth01);
            return;
        }

        int count = rigs.Length;
        // Manual path example: with 6 rigs, growth 0.55 gives scaled 3.3, so stage 3 with inner
        // progress 0.3.
        float scaled = growth01 * count;
        int index;
        float inner;
        // Within 0.0001 of the end, the last stage is shown fully grown.
        if (scaled >= count - 0.0001f)
        {
            index = count - 1;
            inner = 1f;
        }
        else
        {
            index = Mathf.Clamp(Mathf.FloorToInt(scaled), 0, count - 1);
            inner = scaled - index;
        }

        // Outside instant poses, living only moves forward, so a falling target keeps the later
        // stage on screen.
        if (instant) living = index;
        else if (index > living) living = index;   // never un-grow during an open window

        index = Mathf.Clamp(living, 0, count - 1);
        // Inner progress is recomputed for the stage actually shown. If living is ahead of the
        // growth, scaled minus index is negative and clamps to 0; the last stage uses the
        // overshoot past its start.
        inner = index >= count - 1 ? Mathf.Clamp01(scaled - (count - 1)) : Mathf.Clamp01(scaled - index);

        // Every other stage root is deactivated, leaving the chosen one for PoseLiving to
        // activate.
        for (int i = 0; i < count; i++)
        {
            if (rigs[i].root == null || i == index) continue;
            if (rigs[i].root.activeSelf) rigs[i].root.SetActive(false);
        }
        PoseLiving(index, inner, growth01, true);
        FinishStage(StageNames[Mathf.Clamp(index, 0, StageNames.Length - 1)], growth01);
    }

    private void FinishStage(string label, float growth01)
    {
        // An override wins and also suppresses the prefix; the prefix applies only to derived
        // names.
        string text = string.IsNullOrEmpty(stageOverride) ? label : stageOverride;
        if (!string.IsNullOrEmpty(stagePrefix) && string.IsNullOrEmpty(stageOverride))
        {
            text = stagePrefix + text;
        }
        StageLabel = text;
        DevelopmentPercent = growth01 * 100f;
    }

    // Inner progress of stage `index` while the overall growth is inside its segment.
    private float OrganInner(int index, float growth01)
    {
        // The last stage always reports 1. Earlier stages report 1 once growth has passed their
        // segment, 0 before it, and the fraction inside it.
        int count = rigs.Length;
        float scaled = Mathf.Clamp01(growth01) * count;
        if (index >= count - 1) return 1f;
        if (Mathf.FloorToInt(scaled) > index) return 1f;
        if (Mathf.FloorToInt(scaled) < index) return 0f;
        return scaled - index;
    }

    private float StageHeight(int index)
    {
        // Falls back to targetHeight for a bad index, no rigs, or a height that is near zero.
        if (rigs == null || index < 0 || index >= rigs.Length || rigs[index].restHeight < 0.0001f)
        {
            return targetHeight;
        }
        return rigs[index].restHeight;
    }

    private void PoseLiving(int index, float inner, float growth01, bool scaleCanopy)
    {
        // Rigs with an out-of-range index or a null root are skipped without error.
        if (index < 0 || index >= rigs.Length || rigs[index].root == null) return;
        var root = rigs[index].root;
        if (!root.activeSelf) root.SetActive(true);
        // The root transform is reset on each call, undoing any offset applied elsewhere.
        root.transform.localPosition = Vector3.zero;   // every stage meets at the rim
        root.transform.localRotation = Quaternion.identity;
        root.transform.localScale = Vector3.one;

        var canopy = rigs[index].canopy;
        if (canopy != null && !canopy.gameObject.activeSelf) canopy.gameObject.SetActive(true);
        if (scaleCanopy && canopy != null)
        {
            // Height grows from the emergence ratio to 1, and width starts narrower. Example:
            // procedural stage 1 has emergence 0.13 / 0.21 ≈ 0.62 and starting width about 0.52.
            // At inner 0.5, the eased value is 0.875, giving a height scale of about 0.95.
            float emergence = Emergence(index);
            float eased = EaseOutCubic(inner);
            float heightScale = Mathf.Lerp(emergence, 1f, eased);
            float widthScale = Mathf.Lerp(index == 0 ? Mathf.Min(1f, emergence * 1.45f) : emergence * 0.84f, 1f, eased);
            // A 0.45% breathing sway, offset per stage index so stages don't pulse in step.
            float sway = 1f + 0.0045f * Mathf.Sin(Time.time * 0.85f + index);
            canopy.localScale = new Vector3(widthScale * sway, heightScale * sway, widthScale * sway);
        }

        float flowerAmount = 0f, fruitAmount = 0f;
        // Stage 2 opens flowers between inner 0.14 and 0.66. Stage 3 fades them out while fruit
        // rises, and stage 4 and later show full fruit.
        if (index == 2)
        {
            flowerAmount = Delay(inner, 0.14f, 0.66f);
        }
        else if (index == 3)
        {
            flowerAmount = 1f - Delay(inner, 0f, 0.52f);
            fruitAmount = Delay(inner, 0.06f, 0.78f);
        }
        else if (index >= 4)
        {
            fruitAmount = 1f;
        }

        GrowPart(rigs[index].bloom, flowerAmount);
        PoseFruit(rigs[index].fruit, fruitAmount, FruitRipeness(growth01, index, fruitAmount));
    }

    // The next stage emerges only from a restrained initial vertical bud. Width, stalks,
    // flowers and fruit all arrive later or complete the final silhouette without exploding.
    private float Emergence(int index)
    {
        // Stage 0 starts at 18%. Later stages start at the previous stage's rest height relative
        // to their own, clamped to 0.22..1, so a stage emerges at roughly the size the last one
        // reached.
        if (index <= 0) return 0.18f;
        float previous = StageHeight(index - 1);
        float current = StageHeight(index);
        return Mathf.Clamp(previous / Mathf.Max(0.0001f, current), 0.22f, 1f);
    }

    private static float EaseOutCubic(float t)
    {
        t = Mathf.Clamp01(t);
        float inverse = 1f - t;
        // 1 minus the cube of the remainder: fast at first, flat near 1. For example, 0.5 gives
        // 0.875.
        return 1f - inverse * inverse * inverse;
    }

    private static float FruitRipeness(float growth01, int stageIndex, float fruitAmount)
    {
        // The final stage must be visually ripe rather than merely "fruit exists". Keep the
        // immature ripening stages green, then blend with the lifecycle.
        float lifecycle = SmoothStep(Mathf.InverseLerp(0.52f, 0.92f, growth01));
        float staged = 0f;
        if (stageIndex >= 5) staged = Mathf.Lerp(0.72f, 1f, fruitAmount);
        else if (stageIndex == 4) staged = Mathf.Lerp(0.28f, 0.78f, fruitAmount);
        else if (stageIndex == 3) staged = Mathf.Lerp(0f, 0.22f, fruitAmount);
        return Mathf.Max(lifecycle, staged);
    }

    private static void PoseFruit(Transform fruit, float amount, float ripeness)
    {
        if (fruit == null) return;
        // With a FruitGrowth component the amount and ripeness go to it; otherwise only the amount
        // is used, as a plain scale.
        var grow = fruit.GetComponent<FruitGrowth>();
        if (grow != null) grow.Pose(amount, ripeness);
        else GrowPart(fruit, amount);
    }

    private static void GrowPart(Transform part, float amount)
    {
        if (part == null) return;
        amount = Mathf.Clamp01(amount);
        // Below 2% the part is switched off rather than drawn as a sliver.
        if (amount < 0.02f)
        {
            if (part.gameObject.activeSelf) part.gameObject.SetActive(false);
            return;
        }
        if (!part.gameObject.activeSelf) part.gameObject.SetActive(true);
        // parts attach at their root, so grow outward from there
        float eased = 1f - (1f - amount) * (1f - amount);
        float vertical = Mathf.Lerp(0.06f, 1f, eased);
        float horizontal = Mathf.Lerp(0.16f, 1f, eased);
        part.localScale = new Vector3(horizontal, vertical, horizontal);
        // Rotation is reset on every pose, overriding any authored local rotation.
        part.localRotation = Quaternion.identity;
    }

    private static float Delay(float t, float start, float end)
    {
        // Maps t from the start..end window onto 0..1 with smoothing: 0 before start and 1 after
        // end.
        return SmoothStep(Mathf.InverseLerp(start, end, t));
    }

    private static float SmoothStep(float t)
    {
        t = Mathf.Clamp01(t);
        return t * t * (3f - 2f * t);
    }

    // --- rigs ---

    private struct StageRig
    {
        /// <summary>
        /// root is the stage object and canopy is the handle PoseLiving scales; bloom and fruit are
        /// the organs it grows. restHeight feeds Emergence.
        /// </summary>
        public GameObject root;
        public Transform canopy;
        public Transform bloom;
        public Transform fruit;
        public float restHeight;
    }

    private void BuildFromPrefabs(GameObject[] prefabs)
    {
        // The array length matches the prefab array, nulls included, so stage indices follow
        // prefab order.
        rigs = new StageRig[prefabs.Length];
        for (int i = 0; i < prefabs.Length; i++)
        {
            if (prefabs[i] == null) continue;
            var instance = Instantiate(prefabs[i], transform);
            instance.name = prefabs[i].name;
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            instance.transform.localScale = Vector3.one;

            // split so the platform never animates and the soil never swaps
            var split = PlantMeshParts.Extract(instance);

            // the shared tray is identical in all models; keep exactly one
            if (split.pot != null)
            {
                // The first pot found is moved under the plant root, keeping its world placement,
                // so it stays visible when its own stage is deactivated. Pots from later prefabs
                // are hidden.
                if (sharedPot == null)
                {
                    sharedPot = split.pot;
                    sharedPot.SetParent(transform, true);   // hold the authored world placement
                    sharedPot.localRotation = Quaternion.identity;
                    sharedPot.gameObject.SetActive(true);
                }
                else
                {
                    split.pot.gameObject.SetActive(false);
                }
            }
            // Without a canopy from the split, a model with its own MeshRenderer becomes the
            // canopy as a whole.
            if (split.canopy == null && instance.GetComponent<MeshRenderer>() != null)
            {
                // no pot/soil split possible: the whole model is the plant
                instance.GetComponent<MeshRenderer>().enabled = true;
                split.canopy = instance.transform;
            }

            // fit the plant, not the tray
            var mesh = instance.GetComponent<MeshFilter>() != null ? instance.GetComponent<MeshFilter>().sharedMesh : null;
            var renderMat = instance.GetComponent<MeshRenderer>() != null ? instance.GetComponent<MeshRenderer>().sharedMaterials : null;
            Bounds local = PlantMeshParts.LocalCanopyBounds(mesh, renderMat);

            // pivot at the soil, sway the foliage
            if (split.canopy != null && local.size.y > 0.0001f)
            {
                // The canopy is wrapped in a handle at the bottom centre of its bounds so scaling
                // grows from there. The handle is then placed on the vertical axis at the pivot
                // height, which drops the pivot's x and z.
                var pivotLocal = PlantMeshParts.BottomCenter(local);
                split.canopy = WrapPivot(split.canopy, pivotLocal);
                split.canopy.localPosition = new Vector3(0f, pivotLocal.y, 0f);
                split.canopy.gameObject.AddComponent<LeafSway>().Configure(0.28f, 0.55f);

                // Organs are moved under the canopy handle, keeping their world pose, so they
                // scale and sway with it.
                AttachOrgan(split.bloom, split.canopy);
                AttachOrgan(split.fruit, split.canopy);
            }

            rigs[i] = new StageRig
            {
                root = instance,
                canopy = split.canopy,
                bloom = split.bloom,
                fruit = split.fruit,
                restHeight = local.size.y > 0.0001f ? local.size.y : targetHeight,
            };
            // Each stage starts inactive; ApplyPose activates the one to show.
            instance.SetActive(false);
        }
    }

    private void BuildProcedural()
    {
        // Six stages in the order of StageNames. The arguments are leaf, flower and fruit counts,
        // the fitted height, and the leaf and fruit colours.
        rigs = new StageRig[6];
        rigs[0] = MakeStage("Seedling", 2, 0, 0, 0.13f, new Color(0.28f, 0.55f, 0.16f));
        rigs[1] = MakeStage("YoungPlant", 5, 0, 0, 0.21f, new Color(0.22f, 0.48f, 0.12f));
        rigs[2] = MakeStage("Flowering", 7, 4, 0, 0.28f, new Color(0.20f, 0.46f, 0.12f));
        rigs[3] = MakeStage("EarlyFruit", 7, 2, 3, 0.31f, new Color(0.20f, 0.46f, 0.12f), new Color(0.45f, 0.62f, 0.18f));
        rigs[4] = MakeStage("Ripening", 7, 1, 4, 0.34f, new Color(0.18f, 0.44f, 0.10f), new Color(0.78f, 0.32f, 0.14f));
        rigs[5] = MakeStage("Ripe", 7, 0, 5, 0.36f, new Color(0.17f, 0.42f, 0.10f), new Color(0.72f, 0.05f, 0.08f));
    }

    private StageRig MakeStage(string stageName, int leaves, int flowers, int fruits, float height, Color leafColor, Color fruitColor = default(Color))
    {
        var go = new GameObject(stageName);
        go.transform.SetParent(transform, false);

        var leafMat = HdrpMaterialFactory.Lit(leafColor, 0.2f, 0f);
        var stemMat = HdrpMaterialFactory.Lit(new Color(0.27f, 0.4f, 0.09f), 0.15f, 0f);
        var bloomMat = HdrpMaterialFactory.Lit(new Color(0.96f, 0.95f, 0.86f), 0.35f, 0f);
        // When no fruit colour is passed, a deep red is used.
        var fruitMat = HdrpMaterialFactory.Lit(fruitColor == default(Color) ? new Color(0.7f, 0.03f, 0.04f) : fruitColor, 0.4f, 0f);
        fruitMat.name = "FruitFlesh"; // shared flesh family for the procedural path
        var potMat = HdrpMaterialFactory.Lit(new Color(0.78f, 0.45f, 0.24f), 0.28f, 0.02f);
        var soilMat = HdrpMaterialFactory.Lit(new Color(0.24f, 0.16f, 0.10f), 0.08f, 0f);

        // The pot is built only on the first call and parented to the plant root rather than the
        // stage, so every stage shares it.
        if (sharedPot == null)
        {
            var pot = new GameObject("Pot");
            pot.transform.SetParent(transform, false);
            var bowl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            bowl.transform.SetParent(pot.transform, false);
            bowl.transform.localPosition = new Vector3(0f, 0.04f, 0f);
            bowl.transform.localScale = new Vector3(0.22f, 0.045f, 0.22f);
            StripCollider(bowl);
            bowl.GetComponent<MeshRenderer>().sharedMaterial = potMat;
            var soil = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            soil.transform.SetParent(pot.transform, false);
            soil.transform.localPosition = new Vector3(0f, 0.086f, 0f);
            soil.transform.localScale = new Vector3(0.19f, 0.008f, 0.19f);
            StripCollider(soil);
            soil.GetComponent<MeshRenderer>().sharedMaterial = soilMat;
            sharedPot = pot.transform;
        }

        var canopy = new GameObject("Canopy");
        canopy.transform.SetParent(go.transform, false);
        canopy.AddComponent<LeafSway>().Configure(0.45f, 0.65f);

        {
            // Half as many stalks as leaves, at least one; each stalk is taller than the last.
            int stalks = Mathf.Max(1, leaves / 2);
            for (int i = 0; i < stalks; i++)
            {
                float angle = (i / (float)stalks) * Mathf.PI * 2f + 0.4f;
                var stem = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                stem.transform.SetParent(canopy.transform, false);
                float stemHeight = 0.08f + i * 0.018f;
                stem.transform.localPosition = new Vector3(Mathf.Cos(angle) * 0.03f, 0.09f + stemHeight, Mathf.Sin(angle) * 0.03f);
                stem.transform.localScale = new Vector3(0.012f, stemHeight, 0.012f);
                StripCollider(stem);
                stem.GetComponent<MeshRenderer>().sharedMaterial = stemMat;
            }
        }

        for (int i = 0; i < leaves; i++)
        {
            float angle = (i / (float)leaves) * Mathf.PI * 2f;
            var leaf = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            leaf.transform.SetParent(canopy.transform, false);
            float radius = 0.07f + (i % 3) * 0.02f;
            // Leaves ring the centre at three radii and two heights, alternating by index.
            leaf.transform.localPosition = new Vector3(Mathf.Cos(angle) * radius, 0.16f + (i % 2) * 0.04f, Mathf.Sin(angle) * radius);
            leaf.transform.localScale = new Vector3(0.11f, 0.025f, 0.07f);
            leaf.transform.localRotation = Quaternion.Euler(-25f, angle * Mathf.Rad2Deg, 18f);
            StripCollider(leaf);
            leaf.GetComponent<MeshRenderer>().sharedMaterial = leafMat;
            leaf.AddComponent<LeafSway>().Configure(0.7f, 0.7f);
        }

        Transform flowerRoot = null;
        if (flowers > 0)
        {
            var flowerGo = new GameObject("Bloom");
            flowerGo.transform.SetParent(go.transform, false);
            flowerRoot = flowerGo.transform;
            for (int i = 0; i < flowers; i++)
            {
                float angle = (i / (float)Mathf.Max(1, flowers)) * Mathf.PI * 2f + 0.7f;
                var petal = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                petal.transform.SetParent(flowerRoot, false);
                petal.transform.localPosition = new Vector3(Mathf.Cos(angle) * 0.05f, 0.24f, Mathf.Sin(angle) * 0.05f);
                petal.transform.localScale = Vector3.one * 0.028f;
                StripCollider(petal);
                petal.GetComponent<MeshRenderer>().sharedMaterial = bloomMat;
            }
        }

        Transform fruitRoot = null;
        if (fruits > 0)
        {
            var fruitGo = new GameObject("Fruit");
            fruitGo.transform.SetParent(go.transform, false);
            fruitRoot = fruitGo.transform;
            for (int i = 0; i < fruits; i++)
            {
                float angle = (i / (float)Mathf.Max(1, fruits)) * Mathf.PI * 2f + 1.1f;
                // An empty berry pivot sits at the calyx, and the sphere hangs below it.
                var berry = new GameObject("Berry_" + i);
                berry.transform.SetParent(fruitRoot, false);
                berry.transform.localPosition = new Vector3(Mathf.Cos(angle) * 0.08f, 0.20f + (i % 2) * 0.03f, Mathf.Sin(angle) * 0.08f);

                // pivot at the calyx, tip hangs down
                var child = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                child.transform.SetParent(berry.transform, false);
                child.transform.localPosition = new Vector3(0f, -0.028f, 0f);
                child.transform.localScale = new Vector3(0.045f, 0.055f, 0.045f);
                StripCollider(child);
                // each procedural berry gets its own instance of the shared flesh material
                var flesh = new Material(fruitMat);
                flesh.name = "FruitFlesh";
                child.GetComponent<MeshRenderer>().sharedMaterial = flesh;
            }
            // FruitGrowth is added only to stages that have fruit; PoseFruit falls back to plain
            // scaling without it.
            fruitGo.AddComponent<FruitGrowth>().Bind();
        }

        // Organs follow the canopy so they scale with it.
        if (flowerRoot != null) AttachOrgan(flowerRoot, canopy.transform);
        if (fruitRoot != null) AttachOrgan(fruitRoot, canopy.transform);

        // Fitting scales the whole stage so its combined renderer height equals the target. The
        // shared pot sits outside the stage and is not measured.
        FitHeight(go, height);
        // Procedural stages start inactive, like prefab stages.
        go.SetActive(false);
        return new StageRig { root = go, canopy = canopy.transform, bloom = flowerRoot, fruit = fruitRoot, restHeight = height };
    }

    private static void AttachOrgan(Transform organ, Transform canopy)
    {
        if (organ == null || canopy == null) return;
        // worldPositionStays is true, so organs keep their placement while taking on the canopy's
        // later scale.
        organ.SetParent(canopy, true);
    }

    // Pivot the part at a parent-local point (the soil surface) so it scales from its base,
    // and hand back the grow handle in the part's original local space.
    private static Transform WrapPivot(Transform part, Vector3 localPivot)
    {
        if (part == null) return null;
        // The new handle is inserted under the part's parent at the pivot. The part keeps its
        // world pose while moving under it, so scaling the handle grows the part from that point.
        var grow = new GameObject(part.name + "_Grow").transform;
        grow.SetParent(part.parent, false);
        grow.localPosition = localPivot;
        grow.localRotation = Quaternion.identity;
        grow.localScale = Vector3.one;
        part.SetParent(grow, true);
        return grow;
    }

    private static bool HasUsablePrefab(GameObject[] prefabs)
    {
        // Needs at least two non-null prefabs; a single model cannot show growth between stages.
        if (prefabs == null || prefabs.Length < 2) return false;
        int usable = 0;
        for (int i = 0; i < prefabs.Length; i++)
        {
            if (prefabs[i] != null) usable++;
        }
        return usable >= 2;
    }

    private static void FitHeight(GameObject go, float target)
    {
        // Bounds are world-space and include active renderers only. Example: a stage 0.26 tall
        // with target 0.21 is scaled by about 0.81.
        var renderers = go.GetComponentsInChildren<Renderer>();
        if (renderers.Length == 0) return;
        Bounds b = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++) b.Encapsulate(renderers[i].bounds);
        if (b.size.y < 0.0001f) return;
        go.transform.localScale *= target / b.size.y;
        go.transform.localPosition = Vector3.zero;
    }

    private static void StripCollider(GameObject go)
    {
        var c = go.GetComponent<Collider>();
        // Destroy is deferred to the end of the frame, so the collider still exists until then.
        if (c != null) Destroy(c);
    }
}
