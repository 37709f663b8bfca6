/*
 * Drives a plant's look from one growth value in 0..1: it cross-fades five blend shapes named
 * Stage_01 to Stage_05 on each plant renderer and tints chosen fruit material slots from green to
 * red. Cache finds the blend-shape index for each renderer and stage, and Apply turns the growth
 * value into weights and a tint. Apply writes the tint through one shared MaterialPropertyBlock,
 * and its unforced calls skip all work while the value is unchanged. Update advances growth over
 * cycleDuration seconds in play mode, then either wraps or stops at 1. A parked renderer is moved
 * out of the live arrays, so Apply no longer touches it, and unparking puts it back at the same
 * index.
 */
using UnityEngine;
namespace Lansator.StrawberryGrowth
{
    /// <summary>
    /// Growth driver: one normalized 0..1 progress value fans out to the plant's
    /// five stage blend shapes and to each fruit material's green-to-red colour.
    /// </summary>
    [ExecuteAlways]
    public sealed class StrawberryGrowthController : MonoBehaviour
    {
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int ColorProperty = Shader.PropertyToID("_Color");
        static readonly Color Green = new Color(0.380f, 0.550f, 0.100f, 1f);
        static readonly Color Red = new Color(0.650f, 0.022f, 0.028f, 1f);

        [Range(0f, 1f)] public float normalizedGrowth = 0f;
        [Min(0.1f)] public float cycleDuration = 20f;
        public bool playAutomatically;
        public bool loop;
        [SerializeField] SkinnedMeshRenderer[] plantRenderers;
        [SerializeField] Renderer[] fruitRenderers;
        /// <summary>
        /// This array runs parallel to fruitRenderers, and Apply reads fruitMaterialSlots[r] for
        /// every fruit index, so it must be at least as long; a negative slot skips that fruit.
        /// </summary>
        [SerializeField] int[] fruitMaterialSlots;

        /// <summary>
        /// Each entry [renderer, stage] holds a blend-shape index, or -1 when no shape matches; a
        /// null array means Apply must call Cache first.
        /// </summary>
        int[,] shapeIndices;
        MaterialPropertyBlock block;
        /// <summary>
        /// Growth is kept in 0..1, so the value -1 never matches and forces the next Apply to run
        /// in full.
        /// </summary>
        float lastApplied = -1f;
        bool playing;
        /// <summary>
        /// Each parked renderer is stored at the index it held in the live array, so Unpark can
        /// return it to the same slot.
        /// </summary>
        SkinnedMeshRenderer[] parkedPlants;
        Renderer[] parkedFruit;

        public void Configure(SkinnedMeshRenderer[] plants, Renderer[] fruits, int[] slots)
        {
            plantRenderers = plants;
            fruitRenderers = fruits;
            fruitMaterialSlots = slots;
            Cache();
            // The forced Apply shows the current growth on the new renderers at once.
            Apply(true);
        }

        void OnEnable()
        {
            Cache();
            // The play state restarts from playAutomatically on every enable.
            playing = playAutomatically;
            Apply(true);
        }

        void OnValidate()
        {
            normalizedGrowth = Mathf.Clamp01(normalizedGrowth);
            // The renderer lists may have changed in the Inspector, so the next Apply looks the
            // shapes up again.
            shapeIndices = null;
            // This resets lastApplied so the next Update writes the clamped value again, even if
            // it equals the last one applied.
            lastApplied = -1f;
        }

        void Cache()
        {
            plantRenderers ??= new SkinnedMeshRenderer[0];
            shapeIndices = new int[plantRenderers.Length, 5];
            for (var r = 0; r < plantRenderers.Length; r++)
                for (var stage = 0; stage < 5; stage++)
                {
                    shapeIndices[r, stage] = -1;
                    var mesh = plantRenderers[r] ? plantRenderers[r].sharedMesh : null;
                    if (!mesh) continue;
                    // Stage 0 gives "Stage_01" and stage 4 gives "Stage_05".
                    var target = "Stage_" + (stage + 1).ToString("00");
                    for (var b = 0; b < mesh.blendShapeCount; b++)
                    {
                        var name = mesh.GetBlendShapeName(b);
                        // A shape matches on its exact name or on a name ending in "." plus the
                        // target, and the first match wins.
                        if (name != target && !name.EndsWith("." + target)) continue;
                        shapeIndices[r, stage] = b;
                        break;
                    }
                }
            block ??= new MaterialPropertyBlock();
            lastApplied = -1f;
        }

        void Update()
        {
            // Growth advances only in play mode; the Inspector value is applied always.
            if (Application.isPlaying && playing)
            {
                // With cycleDuration 20, each second adds 0.05. Max guards against values below
                // 0.1 set from code, because [Min] only limits the Inspector.
                normalizedGrowth += Time.deltaTime / Mathf.Max(0.1f, cycleDuration);
                if (normalizedGrowth > 1f)
                {
                    if (loop)
                        normalizedGrowth %= 1f;
                    else
                    {
                        normalizedGrowth = 1f;
                        playing = false;
                    }
                }
            }
            // An unforced Apply returns early when growth has not changed since the last Apply.
            Apply(false);
        }

        public void SetNormalizedGrowth(float value)
        {
            normalizedGrowth = Mathf.Clamp01(value);
            if (shapeIndices == null) Cache();
            Apply(true);
        }

        /// <summary>
        /// Stages 0 to 5 map to 0, 0.2 and so on up to 1. Stages 4 and 5 both give Stage_05 full
        /// weight, but stage 4 stays green while stage 5 is fully red.
        /// </summary>
        public void SetStage(int zeroBasedStage) => SetNormalizedGrowth(Mathf.Clamp(zeroBasedStage, 0, 5) / 5f);
        public void Play() => playing = true;
        public void Pause() => playing = false;
        public void Resume() => playing = true;

        public void Restart()
        {
            SetNormalizedGrowth(0f);
            // Playing is set after the reset, so play always starts from zero.
            playing = true;
        }

        void Apply(bool force)
        {
            if (!force && normalizedGrowth == lastApplied) return;
            if (shapeIndices == null) Cache();
            // Growth 0.45 gives scaled 2.25, low 2 and t 0.25. Smoothstep turns t into 0.15625, so
            // Stage_03 gets about 84.4 and Stage_04 about 15.6.
            var scaled = Mathf.Clamp01(normalizedGrowth) * 5f;
            // Capping low at 4 keeps growth 0.8 to 1.0 (scaled 4 to 5) on the last stage: low is 4
            // and t is held at 0, so stage index 4 gets full weight instead of indexing stage 5.
            var low = Mathf.Min(4, Mathf.FloorToInt(scaled));
            var t = low < 4 ? scaled - low : 0f;
            t = t * t * (3f - 2f * t); // smoothstep
            for (var r = 0; r < plantRenderers.Length; r++)
            {
                if (!plantRenderers[r]) continue;
                for (var stage = 0; stage < 5; stage++)
                {
                    var idx = shapeIndices[r, stage];
                    if (idx < 0) continue;
                    // Only the two neighbouring stages get weight, and their weights add up to 1
                    // before scaling to Unity's 0..100 range.
                    var weight = stage == low ? 1f - t : stage == low + 1 ? t : 0f;
                    plantRenderers[r].SetBlendShapeWeight(idx, weight * 100f);
                }
            }

            // The fruit stays green up to growth 0.8 and turns fully red at 1.0. For example, 0.9
            // gives 0.5, which smoothstep keeps at 0.5, the midpoint colour.
            var ripe = Mathf.Clamp01((normalizedGrowth - 0.8f) / 0.2f);
            ripe = ripe * ripe * (3f - 2f * ripe);
            var tint = Color.Lerp(Green, Red, ripe);
            if (fruitRenderers != null && fruitMaterialSlots != null)
                for (var r = 0; r < fruitRenderers.Length; r++)
                {
                    if (!fruitRenderers[r] || fruitMaterialSlots[r] < 0) continue;
                    // Clearing and then reading the slot's block keeps any other overrides already
                    // on that slot. The colour is written under both property names so shaders
                    // using either name pick it up.
                    block.Clear();
                    fruitRenderers[r].GetPropertyBlock(block, fruitMaterialSlots[r]);
                    block.SetColor(BaseColor, tint);
                    block.SetColor(ColorProperty, tint);
                    fruitRenderers[r].SetPropertyBlock(block, fruitMaterialSlots[r]);
                }
            lastApplied = normalizedGrowth;
        }

        /// <summary>
        /// Park or restore one renderer. A parked renderer is no longer driven
        /// by this controller.
        /// </summary>
        public void SetRendererDriven(Renderer renderer, bool driven)
        {
            if (renderer == null) return;
            if (driven) Unpark(renderer);
            else Park(renderer);
            // This makes the next Update write growth again, including to a renderer that was just
            // restored.
            lastApplied = -1f;
        }

        void Park(Renderer renderer)
        {
            if (plantRenderers != null)
            {
                // The parked array is rebuilt whenever its length no longer matches, which drops
                // any entries parked earlier.
                if (parkedPlants == null || parkedPlants.Length != plantRenderers.Length)
                    parkedPlants = new SkinnedMeshRenderer[plantRenderers.Length];
                for (var i = 0; i < plantRenderers.Length; i++)
                {
                    // A renderer listed at several indices is parked at each of them.
                    if (plantRenderers[i] != renderer) continue;
                    // Zero every shape before parking.
                    var plant = plantRenderers[i];
                    var sharedMesh = plant.sharedMesh;
                    if (sharedMesh != null)
                        for (var s = 0; s < sharedMesh.blendShapeCount; s++)
                            plant.SetBlendShapeWeight(s, 0f);
                    parkedPlants[i] = plant;
                    plantRenderers[i] = null;
                }
            }
            if (fruitRenderers == null || fruitMaterialSlots == null) return;
            if (parkedFruit == null || parkedFruit.Length != fruitRenderers.Length)
                parkedFruit = new Renderer[fruitRenderers.Length];
            block ??= new MaterialPropertyBlock();
            for (var i = 0; i < fruitRenderers.Length; i++)
            {
                if (fruitRenderers[i] != renderer) continue;
                var slot = fruitMaterialSlots[i];
                if (slot >= 0)
                {
                    block.Clear();
                    fruitRenderers[i].GetPropertyBlock(block, slot);
                    // Parked fruit is left fully red.
                    block.SetColor(BaseColor, Red);
                    block.SetColor(ColorProperty, Red);
                    fruitRenderers[i].SetPropertyBlock(block, slot);
                }
                parkedFruit[i] = fruitRenderers[i];
                fruitRenderers[i] = null;
            }
        }

        void Unpark(Renderer renderer)
        {
            // Both arrays bound the loop, because Configure may have replaced the live arrays with
            // ones of a different length.
            if (parkedPlants != null && plantRenderers != null)
                for (var i = 0; i < parkedPlants.Length && i < plantRenderers.Length; i++)
                {
                    if (parkedPlants[i] != renderer) continue;
                    plantRenderers[i] = parkedPlants[i];
                    parkedPlants[i] = null;
                }
            if (parkedFruit == null || fruitRenderers == null) return;
            for (var i = 0; i < parkedFruit.Length && i < fruitRenderers.Length; i++)
            {
                if (parkedFruit[i] != renderer) continue;
                fruitRenderers[i] = parkedFruit[i];
                parkedFruit[i] = null;
            }
        }

        void OnDisable()
        {
            // Removing the per-slot blocks returns each live fruit to its material's own colour.
            // Parked fruit has been nulled here, so its red override stays.
            if (fruitRenderers == null || fruitMaterialSlots == null) return;
            for (var r = 0; r < fruitRenderers.Length; r++)
                if (fruitRenderers[r] && fruitMaterialSlots[r] >= 0)
                    fruitRenderers[r].SetPropertyBlock(null, fruitMaterialSlots[r]);
        }
    }
}
