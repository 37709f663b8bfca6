/*
 * Drives a plant model through an ordered list of stage objects along one normalized timeline from
 * 0 to 1. BuildCache scans each stage's renderers once, sorts every material slot into canopy,
 * bloom, fruit, pot or hidden, measures the stage's living height, collects bones that sway, and
 * then deactivates the stage. Playback in Update, or the public setters, turns a timeline position
 * into a settled stage or a from/to pair through Decode; ApplySettled or ApplyTransition then
 * activates the right stage objects, scales their growth roots and swaps organ slots to one shared
 * dissolve material that is fed per slot through a property block. RestoreStage puts the original
 * materials, shadows and scales back whenever a stage leaves a transition, and again on disable
 * and destroy. The stage, transition and completion events fire from the apply methods, which
 * track lastSettled and lastTransitionFrom so that no event repeats.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Plays a plant through its growth stages: each stage holds at full size, then the
/// next stage builds in from the soil with an energy edge along the dissolve front.
///
/// Setting <see cref="NormalizedGrowth"/> advances through every stage and across
/// every transition; the first stage is already present in the very first frame.
/// </summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(40)]
public class PlantGrowthStageController : MonoBehaviour
{
    /// <summary>
    /// The list index is the stage number used by every API here; null entries are skipped and keep
    /// a null cache slot.
    /// </summary>
    [Header("Stages")]
    [Tooltip("FBX / prefab instances in growth order. Pot/soil should be excluded or tagged as pot.")]
    public List<GameObject> growthStages = new List<GameObject>();
    /// <summary>
    /// When set, OnEnable starts playback, and Restart keeps playing even if playback had stopped.
    /// </summary>
    public bool playAutomatically = false;
    /// <summary>
    /// On reaching the end of the timeline, Update jumps back to 0 instead of holding the last
    /// stage.
    /// </summary>
    public bool loop = false;

    [Header("Timing")]
    [Min(0.05f)] public float secondsPerStage = 15f;
    /// <summary>How long each two-stage build-in takes to read on screen.</summary>
    [Min(0.05f)] public float transitionDuration = 2.2f;
    /// <summary>
    /// Maps transition progress to the incoming stage's scale between startingScale and 1; an empty
    /// curve falls back to linear.
    /// </summary>
    public AnimationCurve growthCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    /// <summary>
    /// Remaps the raw progress inside a transition slot into the blend passed on as the dissolve
    /// threshold; an empty curve falls back to linear.
    /// </summary>
    public AnimationCurve dissolveCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    /// <summary>Scale the incoming stage starts at before growing to full size.</summary>
    [Range(0.85f, 0.99f)] public float startingScale = 0.94f;

    [Header("Look")]
    [Min(0f)] public float leafMovementAmount = 0.55f;
    /// <summary>
    /// Passed unchanged to the dissolve shader for every organ slot during a transition.
    /// </summary>
    [Range(0.005f, 0.2f)] public float dissolveEdgeWidth = 0.045f;
    /// <summary>
    /// HDR colour, so components above 1 are allowed and brighten the edge beyond white.
    /// </summary>
    [ColorUsage(true, true)] public Color dissolveEdgeColor = new Color(0.42f, 1.05f, 0.32f, 1.4f);
    [Min(0.1f)] public float dissolveNoiseScale = 7.5f;
    [Tooltip("Stems/leaves first, then flowers, then fruit.")]
    public bool sequentialOrgans = true;

    [Header("Events")]
    public UnityEvent<int> stageStarted = new UnityEvent<int>();
    /// <summary>
    /// Receives the outgoing stage index when a build-in begins, or when its outgoing stage
    /// changes.
    /// </summary>
    public UnityEvent<int> transitionStarted = new UnityEvent<int>();
    /// <summary>
    /// Receives the outgoing stage index when a running transition ends by settling on any stage.
    /// </summary>
    public UnityEvent<int> stageCompleted = new UnityEvent<int>();

    public int ActiveStageIndex { get; private set; }
    /// <summary>
    /// Set to -1 whenever no build-in is running.
    /// </summary>
    public int IncomingStageIndex { get; private set; } = -1;
    public bool IsPlaying { get; private set; }
    public bool IsTransitioning { get; private set; }
    public float NormalizedGrowth { get; private set; }
    public string PipelineLabel => PlantGrowthPipeline.DisplayName;

    /// <summary>
    /// Canopy is the fallback class, Pot slots get the lock flag so the front leaves them alone,
    /// and Hidden slots keep their original material.
    /// </summary>
    public enum OrganKind { Canopy, Bloom, Fruit, Pot, Hidden }

    /// <summary>
    /// Per-stage data built once by BuildCache and then reused every frame.
    /// </summary>
    private class StageCache
    {
        public GameObject root;
        /// <summary>
        /// The transform that gets scaled; it can be a child, so the pot under the stage root keeps
        /// its size.
        /// </summary>
        public Transform growthRoot;
        /// <summary>
        /// The growth root's localScale taken when the cache was built, treated as full size.
        /// </summary>
        public Vector3 restScale;
        /// <summary>
        /// One entry per renderer found under the stage, inactive children included.
        /// </summary>
        public Unit[] units;
        /// <summary>
        /// World-space lowest and highest y of the stage's non-pot renderers, sent to the shader as
        /// the range the front travels.
        /// </summary>
        public Vector2 boundsY;
        /// <summary>
        /// Parallel to swayBones: the rest rotation each sway is applied on top of, so the motion
        /// never builds up over frames.
        /// </summary>
        public Quaternion[] swayRest;
        public Transform[] swayBones;
        /// <summary>
        /// Parallel to swayBones: a fixed offset that keeps bones out of step with each other.
        /// </summary>
        public float[] swayPhase;
    }

    /// <summary>A custom slot carries its source colour/texture and its own mask role.</summary>
    private struct Slot
    {
        public Color color;
        public Texture map;
        public OrganKind organ;
        public bool hidden;
    }

    /// <summary>
    /// A struct, so any method that changes one must write the copy back into the units array.
    /// </summary>
    private struct Unit
    {
        public Renderer renderer;
        /// <summary>
        /// The renderer's shared materials as found, put back by RestoreStage.
        /// </summary>
        public Material[] original;
        /// <summary>
        /// Same length as original: the dissolve template for organ slots, and the original
        /// material for hidden slots.
        /// </summary>
        public Material[] dissolveSlots;
        public UnityEngine.Rendering.ShadowCastingMode shadows;
        public Slot[] slots;
        /// <summary>
        /// True when every slot is hidden, so the renderer is never swapped, swayed or measured.
        /// </summary>
        public bool skip;
        /// <summary>
        /// Whether the renderer currently shows dissolveSlots, so the material arrays are swapped
        /// only once each way.
        /// </summary>
        public bool dissolveLive;
    }

    /// <summary>
    /// Property IDs are looked up once and shared by every instance.
    /// </summary>
    private static readonly int UnlitColorId = Shader.PropertyToID("_UnlitColor");
    private static readonly int UnlitMapId = Shader.PropertyToID("_UnlitColorMap");
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int BaseMapId = Shader.PropertyToID("_BaseColorMap");
    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    /// <summary>
    /// The inputs to the dissolve shader written by PushDissolve.
    /// </summary>
    private static readonly int ThresholdId = Shader.PropertyToID("_GrowThreshold");
    private static readonly int DirectionId = Shader.PropertyToID("_GrowDirection");
    private static readonly int LockId = Shader.PropertyToID("_GrowLock");
    private static readonly int OrganDelayId = Shader.PropertyToID("_GrowOrganDelay");
    private static readonly int NoiseScaleId = Shader.PropertyToID("_GrowNoiseScale");
    private static readonly int EdgeWidthId = Shader.PropertyToID("_GrowEdgeWidth");
    private static readonly int EdgeColorId = Shader.PropertyToID("_GrowEdgeColor");
    private static readonly int BoundsId = Shader.PropertyToID("_GrowBounds");
    private static readonly int TimeId = Shader.PropertyToID("_GrowTime");
    private static readonly int SwayId = Shader.PropertyToID("_GrowSway");
    /// <summary>
    /// Render-state properties PrepareTemplate sets only when the shader has them.
    /// </summary>
    private static readonly int AlphaCutoffEnableId = Shader.PropertyToID("_AlphaCutoffEnable");
    private static readonly int SurfaceTypeId = Shader.PropertyToID("_SurfaceType");
    private static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");
    private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
    private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");

    /// <summary>
    /// Indexed like growthStages; an entry stays null when its stage object is null.
    /// </summary>
    private StageCache[] cache;
    /// <summary>
    /// One material shared by every dissolving slot; the per-slot colour, texture and threshold all
    /// come from property blocks instead.
    /// </summary>
    private Material dissolveTemplate;
    /// <summary>
    /// Reused for every slot and cleared before it is filled, so no value leaks from one slot to
    /// the next.
    /// </summary>
    private MaterialPropertyBlock block;
    /// <summary>
    /// -1 means nothing has settled yet; this drives stageStarted and the early return in
    /// ApplySettled.
    /// </summary>
    private int lastSettled = -1;
    private int lastTransitionFrom = -1;
    private bool bound;
    /// <summary>
    /// Set by SetStage and SetNormalizedGrowth; while true, Update no longer advances playTime.
    /// </summary>
    private bool drivenExternally;
    private bool paused;
    /// <summary>
    /// Seconds along the timeline, kept in step with NormalizedGrowth times TotalDuration.
    /// </summary>
    private float playTime;

    /// <summary>
    /// Copies the given list so later changes to the caller's list do not change the stages, then
    /// rebuilds the cache at once instead of waiting for EnsureCache.
    /// </summary>
    public void Bind(IList<GameObject> stages)
    {
        growthStages = new List<GameObject>(stages.Count);
        for (int i = 0; i < stages.Count; i++)
        {
            growthStages.Add(stages[i]);
        }
        bound = false;
        BuildCache();
    }

    /// <summary>
    /// Overrides the scaled transform for one stage; whatever localScale the root has at call time
    /// becomes that stage's full size.
    /// </summary>
    public void SetGrowthRoot(int stageIndex, Transform root)
    {
        EnsureCache();

        // Builds the cache first, so this also works before Awake; indexes out of range and null
        // stages are ignored.
        if (cache == null || stageIndex < 0 || stageIndex >= cache.Length || cache[stageIndex] == null)
        {
            return;
        }

        cache[stageIndex].growthRoot = root;
        cache[stageIndex].restScale = root.localScale;
    }

    public void Play()
    {
        drivenExternally = false;
        IsPlaying = true;
        paused = false;

        // A finished timeline is started again from zero, so Play after the end replays instead of
        // doing nothing.
        if (NormalizedGrowth >= 0.999f)
        {
            Restart();
        }
    }

    public void Pause()
    {
        paused = true;
        IsPlaying = false;
    }

    /// <summary>
    /// Unlike Play, this does not restart a finished timeline; Update just clamps again at 1.
    /// </summary>
    public void Resume()
    {
        paused = false;
        IsPlaying = true;
        drivenExternally = false;
    }

    public void Restart()
    {
        playTime = 0f;
        NormalizedGrowth = 0f;
        paused = false;
        // Read before SetNormalizedGrowth, which stops playback.
        bool playing = playAutomatically || IsPlaying;
        drivenExternally = false;
        SetNormalizedGrowth(0f);
        // SetNormalizedGrowth left the flag set to true, so it is cleared again here to let Update
        // drive the clock.
        drivenExternally = false;
        IsPlaying = playing;
    }

    public void ShowNextStage()
    {
        // Clamped at the last stage, so calling this on the final stage settles it again in place.
        SetStage(Mathf.Min(ActiveStageIndex + 1, StageCount - 1), true);
    }

    public void ShowPreviousStage()
    {
        SetStage(Mathf.Max(ActiveStageIndex - 1, 0), true);
    }

    public void SetStage(int stageIndex, bool animate)
    {
        int count = StageCount;

        if (count <= 0)
        {
            return;
        }

        stageIndex = Mathf.Clamp(stageIndex, 0, count - 1);
        // Choosing a stage hands control to the caller and stops the automatic clock until Play or
        // Resume.
        drivenExternally = true;
        IsPlaying = false;

        // A jump, or the stage already shown, forces a full settle, which re-activates the objects
        // and restores materials even when nothing changed.
        if (!animate || stageIndex == ActiveStageIndex)
        {
            ApplySettled(stageIndex, true);
            NormalizedGrowth = StageToNormalized(stageIndex);
            playTime = NormalizedGrowth * TotalDuration;
            return;
        }

        // For example, with 3 stages, stage 1 gives 1.001 / 3 ≈ 0.3337, and with 15 s per stage
        // playTime becomes about 15.02 s.
        float target = StageToNormalized(stageIndex);
        NormalizedGrowth = target;
        playTime = target * TotalDuration;

        // Decoding the target works out which stage that point shows; the small offset in
        // StageToNormalized places it in the settled part of a slot.
        Decode(target, out int from, out int to, out float blend, out bool transitioning);

        if (transitioning)
        {
            ApplyTransition(from, to, blend);
        }
        else
        {
            ApplySettled(stageIndex, true);
        }
    }

    public void SetNormalizedGrowth(float value)
    {
        drivenExternally = true;
        IsPlaying = false;
        // Out-of-range input is clamped, so -1 shows the first stage and 2 shows the last.
        NormalizedGrowth = Mathf.Clamp01(value);
        playTime = NormalizedGrowth * TotalDuration;

        Decode(NormalizedGrowth, out int from, out int to, out float blend, out bool transitioning);

        if (transitioning)
        {
            ApplyTransition(from, to, blend);
        }
        else
        {
            // Not forced, so scrubbing inside one settled section only updates the indexes instead
            // of restoring every renderer each call.
            ApplySettled(from, false);
        }
    }

    private int StageCount => growthStages == null ? 0 : growthStages.Count;

    /// <summary>
    /// For example, 3 stages at 15 s each give 45 s; with no stages it still returns one stage's
    /// length, so it is never zero.
    /// </summary>
    private float TotalDuration => Mathf.Max(1, StageCount) * Mathf.Max(0.05f, secondsPerStage);

    /// <summary>How much of each stage is spent building the next one.</summary>
    private float TransitionPortion
    {
        get
        {
            float perStage = Mathf.Max(0.05f, secondsPerStage);
            // For example, 2.2 / 15 ≈ 0.147 of each slot goes to the build-in; a 1 s transition at
            // 60 s per stage would be raised to 0.08.
            return Mathf.Clamp(transitionDuration / perStage, 0.08f, 0.4f);
        }
    }

    private void Awake()
    {
        EnsureCache();
    }

    private void OnEnable()
    {
        EnsureCache();

        if (playAutomatically)
        {
            Play();
        }
        else if (!drivenExternally)
        {
            // Without autoplay or an outside driver, the current stage is forced on screen so only
            // one stage is visible after enabling.
            ApplySettled(Mathf.Clamp(ActiveStageIndex, 0, Mathf.Max(0, StageCount - 1)), true);
        }
    }

    private void OnDisable()
    {
        // Puts the original materials back so a disabled plant never keeps the dissolve material.
        RestoreAll();
    }

    private void OnDestroy()
    {
        RestoreAll();

        if (dissolveTemplate != null)
        {
            // The template was created at run time with new Material, so it has to be destroyed
            // here.
            Destroy(dissolveTemplate);
        }
    }

    private void Update()
    {
        // Only the clock is gated; SwayOrgans below still runs while paused or driven from
        // outside.
        if (!drivenExternally && IsPlaying && !paused)
        {
            playTime += Time.deltaTime;
            float total = TotalDuration;
            float normalized = total <= 0.0001f ? 1f : playTime / total;

            // With loop set, the clock wraps to 0; otherwise it holds at 1, where Decode shows the
            // last stage, and playback stops.
            if (normalized >= 1f)
            {
                if (loop)
                {
                    playTime = 0f;
                    normalized = 0f;
                }
                else
                {
                    normalized = 1f;
                    IsPlaying = false;
                    playTime = total;
                }
            }

            NormalizedGrowth = normalized;
            Decode(NormalizedGrowth, out int from, out int to, out float blend, out bool transitioning);

            if (transitioning)
            {
                ApplyTransition(from, to, blend);
            }
            else
            {
                // Not forced, so frames inside one settled section do no activation or material
                // work.
                ApplySettled(from, false);
            }
        }

        SwayOrgans();
    }

    private void EnsureCache()
    {
        // A cache already built is kept; Bind clears bound so the next call rebuilds it.
        if (bound && cache != null)
        {
            return;
        }

        BuildCache();
    }

    private void BuildCache()
    {
        // Renderers still showing the old dissolve material get their originals back before the
        // old cache and its records are dropped.
        RestoreAll();
        bound = false;

        if (block == null)
        {
            block = new MaterialPropertyBlock();
        }

        // When no dissolve shader is found, the template stays null and every slot keeps its own
        // material, so PushDissolve does nothing.
        Shader dissolveShader = PlantGrowthPipeline.FindDissolveShader();

        if (dissolveShader != null)
        {
            if (dissolveTemplate == null)
            {
                dissolveTemplate = new Material(dissolveShader);
            }
            else
            {
                dissolveTemplate.shader = dissolveShader;
            }

            PrepareTemplate(dissolveTemplate);
        }

        int count = StageCount;
        cache = new StageCache[count];

        for (int s = 0; s < count; s++)
        {
            GameObject stage = growthStages[s];

            if (stage == null)
            {
                continue;
            }

            Renderer[] renderers = stage.GetComponentsInChildren<Renderer>(true);
            StageCache entry = new StageCache
            {
                root = stage,
                growthRoot = stage.transform,
                restScale = Vector3.one,
                units = new Unit[renderers.Length]
            };
            // Only bloom and fruit parts sway; the canopy stays still so the plant
            // does not pivot about the pot.
            List<Transform> swayBones = new List<Transform>(4);
            Transform growthRoot = FindGrowthRoot(stage.transform);

            if (growthRoot != null)
            {
                entry.growthRoot = growthRoot;
            }

            // Read after the growth root is chosen, so the rest scale belongs to the transform
            // that will actually be scaled.
            entry.restScale = entry.growthRoot.localScale;

            for (int r = 0; r < renderers.Length; r++)
            {
                Renderer current = renderers[r];
                Material[] original = current.sharedMaterials;
                Unit unit = new Unit
                {
                    renderer = current,
                    original = original,
                    shadows = current.shadowCastingMode,
                    slots = new Slot[original.Length],
                    dissolveSlots = new Material[original.Length]
                };
                // Starts true only when there is at least one slot, so a renderer with no
                // materials is not skipped.
                bool allHidden = original.Length > 0;

                for (int m = 0; m < original.Length; m++)
                {
                    Material source = original[m];
                    OrganKind organ = Classify(current, source);
                    // A slot is hidden if it is classified as Hidden or its material looks
                    // invisible.
                    bool hiddenSlot = organ == OrganKind.Hidden || IsInvisible(source);

                    unit.slots[m] = new Slot
                    {
                        color = ReadColor(source),
                        map = ReadMap(source),
                        organ = organ,
                        hidden = hiddenSlot
                    };
                    // Hidden slots stay on their ORIGINAL material so they remain invisible;
                    // only real organs are swapped to the dissolve graph.
                    unit.dissolveSlots[m] = hiddenSlot || dissolveTemplate == null ? source : dissolveTemplate;

                    if (!hiddenSlot)
                    {
                        allHidden = false;
                    }
                }

                unit.skip = allHidden;
                entry.units[r] = unit;

                OrganKind partKind = ClassifyTransform(current.transform);

                // Only bloom and fruit renderers are swayed; when the parent has the same class,
                // the parent rotates instead, so the whole group moves together.
                if (!unit.skip && (partKind == OrganKind.Bloom || partKind == OrganKind.Fruit))
                {
                    Transform part = current.transform.parent != null && ClassifyTransform(current.transform.parent) == partKind
                        ? current.transform.parent
                        : current.transform;
                    swayBones.Add(part);
                }
            }

            entry.swayBones = swayBones.ToArray();
            entry.swayRest = new Quaternion[swayBones.Count];
            entry.swayPhase = new float[swayBones.Count];

            for (int b = 0; b < swayBones.Count; b++)
            {
                entry.swayRest[b] = swayBones[b].localRotation;
                // For example, stage 1, bone 2 gets 0.37 + 2.26 = 2.63 radians.
                entry.swayPhase[b] = 0.37f * s + 1.13f * b;
            }

            // Height of this stage's living part so the dissolve front spans the model
            // instead of raking across the whole pot.
            entry.boundsY = MeasureBounds(entry);

            cache[s] = entry;

            // Every stage starts inactive after caching; a later ApplySettled or ApplyTransition
            // turns the right ones back on.
            if (stage.activeSelf)
            {
                stage.SetActive(false);
            }
        }

        bound = true;
        // Clearing these makes the next settle run fully and fire stageStarted, even for the index
        // shown before the rebuild.
        lastSettled = -1;
        lastTransitionFrom = -1;
    }

    /// <summary>The transform the grow-up animation should act on — keeps the soil grounded.</summary>
    private static Transform FindGrowthRoot(Transform stage)
    {
        // The results include the stage itself; the first name containing "_Grow" wins, then the
        // first containing "Canopy", and otherwise the stage root is used.
        Transform[] all = stage.GetComponentsInChildren<Transform>(true);

        for (int i = 0; i < all.Length; i++)
        {
            if (all[i].name.IndexOf("_Grow", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return all[i];
            }
        }

        for (int i = 0; i < all.Length; i++)
        {
            if (all[i].name.IndexOf("Canopy", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return all[i];
            }
        }

        return stage;
    }

    /// <summary>
    /// Makes the shared dissolve material opaque and alpha-tested so the front cuts pixels instead
    /// of blending them.
    /// </summary>
    private static void PrepareTemplate(Material mat)
    {
        if (mat.HasProperty(AlphaCutoffEnableId))
        {
            mat.SetFloat(AlphaCutoffEnableId, 1f);
        }

        if (mat.HasProperty(SurfaceTypeId))
        {
            mat.SetFloat(SurfaceTypeId, 0f);
        }

        if (mat.HasProperty(ZWriteId))
        {
            mat.SetFloat(ZWriteId, 1f);
        }

        if (mat.HasProperty(SrcBlendId))
        {
            mat.SetFloat(SrcBlendId, 1f);
        }

        if (mat.HasProperty(DstBlendId))
        {
            mat.SetFloat(DstBlendId, 0f);
        }

        mat.EnableKeyword("_ALPHATEST_ON");
        mat.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
        mat.SetOverrideTag("RenderType", "Opaque");
        // One step after the usual opaque queue of 2000.
        mat.renderQueue = 2001;
        mat.SetInt("_ZWrite", 1);
        // CullMode value 0, which is Off, so both faces of thin leaves draw.
        mat.SetInt("_CullMode", 0);
    }

    /// <summary>
    /// Decodes normalized progress into (from, to, blend, transitioning).
    ///
    /// The timeline is split into uniform slots, one per stage. Each slot is a settled
    /// stage followed by the build-in to the next one; the last stage stays settled.
    /// </summary>
    private void Decode(float normalized, out int from, out int to, out float blend, out bool transitioning)
    {
        from = 0;
        to = 0;
        blend = 0f;
        transitioning = false;
        int count = StageCount;

        if (count <= 0)
        {
            return;
        }

        // The top end of the timeline counts as finished, so values from 0.999 up settle on the
        // last stage.
        if (count == 1 || normalized >= 0.999f)
        {
            from = to = count - 1;
            return;
        }

        // For example, with 3 stages and a stay portion of about 0.853, 0.3 gives ramp 0.9 and
        // slot 0; within 0.9 is past 0.853, so raw ≈ (0.9 − 0.853) / 0.147 ≈ 0.32 in a 0→1
        // build-in.
        float ramp = Mathf.Clamp01(normalized) * count;
        int slot = Mathf.Clamp(Mathf.FloorToInt(ramp), 0, count - 1);
        float within = ramp - slot;

        // The last slot has no next stage, so the whole of it is settled.
        if (slot >= count - 1)
        {
            from = to = count - 1;
            return;
        }

        float transitionPortion = TransitionPortion;
        float stayPortion = 1f - transitionPortion;

        if (within <= stayPortion)
        {
            // Settled stage, visible in full.
            from = to = slot;
            return;
        }

        // Both stages are on screen while the edge travels: the outgoing one is already
        // at its largest the instant this begins, which is what holds its size.
        from = slot;
        to = slot + 1;
        float raw = Mathf.InverseLerp(stayPortion, 1f, within);
        blend = (dissolveCurve != null && dissolveCurve.length > 0)
            ? dissolveCurve.Evaluate(raw)
            : raw;
        transitioning = true;
    }

    private float StageToNormalized(int stageIndex)
    {
        int count = StageCount;

        // With one or no stages the only position is the end of the timeline.
        if (count <= 1)
        {
            return 1f;
        }

        // Lands just inside the start of stage N's own settled slot.
        return Mathf.Clamp01((stageIndex + 0.001f) / count);
    }

    private void ApplySettled(int index, bool force)
    {
        EnsureCache();

        if (cache == null || index < 0 || index >= cache.Length || cache[index] == null)
        {
            return;
        }

        // Same settled stage as last time and no transition: only the indexes are refreshed, so no
        // objects are activated and no materials are reset.
        if (!force && lastSettled == index && !IsTransitioning)
        {
            ActiveStageIndex = index;
            IncomingStageIndex = -1;
            return;
        }

        if (IsTransitioning && lastTransitionFrom >= 0)
        {
            // A transition that ends here, at either end, reports its outgoing stage as completed.
            stageCompleted.Invoke(lastTransitionFrom);
        }

        IsTransitioning = false;
        IncomingStageIndex = -1;

        for (int i = 0; i < cache.Length; i++)
        {
            if (cache[i] == null || cache[i].root == null)
            {
                continue;
            }

            bool active = i == index;

            if (cache[i].root.activeSelf != active)
            {
                cache[i].root.SetActive(active);
            }

            // Every stage, the one shown included, is reset to its original materials, shadows and
            // full rest scale.
            RestoreStage(cache[i]);
            SetScale(cache[i], 1f);
        }

        if (lastSettled != index)
        {
            stageStarted.Invoke(index);
        }

        lastSettled = index;
        lastTransitionFrom = -1;
        ActiveStageIndex = index;
    }

    private void ApplyTransition(int from, int to, float t)
    {
        EnsureCache();

        if (cache == null || from < 0 || to < 0 || from >= cache.Length || to >= cache.Length)
        {
            return;
        }

        if (cache[from] == null || cache[to] == null)
        {
            return;
        }

        t = Mathf.Clamp01(t);

        // Near either end of the build-in, the pair is settled on one stage, which restores
        // materials and ends the transition.
        if (t <= 0.001f)
        {
            ApplySettled(from, false);
            return;
        }

        if (t >= 0.999f)
        {
            // The build-in is over — settle on the incoming stage.
            ApplySettled(to, false);
            return;
        }

        if (!IsTransitioning || lastTransitionFrom != from)
        {
            transitionStarted.Invoke(from);
        }

        IsTransitioning = true;
        // Clearing this makes the settle that ends the transition run fully instead of taking the
        // early return.
        lastSettled = -1;
        lastTransitionFrom = from;
        ActiveStageIndex = from;
        IncomingStageIndex = to;

        for (int i = 0; i < cache.Length; i++)
        {
            if (cache[i] == null || cache[i].root == null)
            {
                continue;
            }

            bool inPair = i == from || i == to;

            if (cache[i].root.activeSelf != inPair)
            {
                cache[i].root.SetActive(inPair);
            }

            // Stages outside the pair are switched off and returned to their original state.
            if (!inPair)
            {
                RestoreStage(cache[i]);
            }
        }

        // The activation curve is a custom growth rate: slow to begin, then surging
        // out of the ground — what makes it read as grow-up, not a cut.
        float activation = (growthCurve != null && growthCurve.length > 0)
            ? growthCurve.Evaluate(t)
            : t;
        // The leaving stage stays at full size while the incoming stage grows and
        // dissolves up from the soil over the same t.
        SetScale(cache[from], 1f);
        SetScale(cache[to], Mathf.Lerp(startingScale, 1f, activation));
        // The outgoing stage is drawn with shadows off; only the incoming one keeps its original
        // shadow mode.
        PushDissolve(cache[from], t, false, false);
        PushDissolve(cache[to], t, true, true);
    }

    /// <summary>
    /// Scales the stage's GROWTH ROOT, never its root transform, so the pot is not
    /// resized along with the plant.
    /// </summary>
    private void SetScale(StageCache stage, float amount)
    {
        Transform target = stage.growthRoot != null ? stage.growthRoot : stage.root.transform;
        // Scales relative to the rest scale; for example, with startingScale 0.94 and activation
        // 0.5, the growth root is at 0.97 of full size.
        target.localScale = stage.restScale * amount;
    }

    private void PushDissolve(StageCache stage, float t, bool incoming, bool castShadows)
    {
        if (dissolveTemplate == null)
        {
            return;
        }

        Vector2 bounds = stage.boundsY;
        float time = Time.time;

        for (int r = 0; r < stage.units.Length; r++)
        {
            // A copy of the struct; it is written back after the loop so dissolveLive is kept.
            Unit unit = stage.units[r];

            if (unit.renderer == null || unit.skip)
            {
                continue;
            }

            if (!unit.dissolveLive)
            {
                unit.renderer.sharedMaterials = unit.dissolveSlots;
                unit.dissolveLive = true;
            }

            unit.renderer.shadowCastingMode = castShadows ? unit.shadows : UnityEngine.Rendering.ShadowCastingMode.Off;

            for (int m = 0; m < unit.slots.Length; m++)
            {
                Slot slot = unit.slots[m];

                if (slot.hidden)
                {
                    // A hidden slot keeps its own material, so it has its property block cleared
                    // instead of getting dissolve values.
                    unit.renderer.SetPropertyBlock(null, m);
                    continue;
                }

                block.Clear();
                // The colour and map go under all three common property names, so whichever one
                // the dissolve shader reads gets the source look.
                block.SetColor(UnlitColorId, slot.color);
                block.SetColor(BaseColorId, slot.color);
                block.SetColor(ColorId, slot.color);

                if (slot.map != null)
                {
                    block.SetTexture(UnlitMapId, slot.map);
                    block.SetTexture(BaseMapId, slot.map);
                    block.SetTexture(MainTexId, slot.map);
                }

                // Pot slots are locked so they hold still instead of wiping with the front.
                bool locked = slot.organ == OrganKind.Pot;

                block.SetFloat(ThresholdId, t);
                block.SetFloat(DirectionId, incoming ? 1f : 0f);
                block.SetFloat(LockId, locked ? 1f : 0f);
                // With sequentialOrgans off, every slot runs on the same front with no delay.
                block.SetFloat(OrganDelayId, sequentialOrgans ? OrganDelay(slot.organ, incoming) : 0f);
                block.SetFloat(NoiseScaleId, dissolveNoiseScale);
                block.SetFloat(EdgeWidthId, dissolveEdgeWidth);
                block.SetColor(EdgeColorId, dissolveEdgeColor);
                block.SetVector(BoundsId, new Vector4(bounds.x, bounds.y, 0f, 0f));
                block.SetFloat(TimeId, time);
                // For example, 0.55 becomes 0.0066 for the shader.
                block.SetFloat(SwayId, leafMovementAmount * 0.012f);

                unit.renderer.SetPropertyBlock(block, m);
            }

            stage.units[r] = unit;
        }
    }

    private void RestoreStage(StageCache stage)
    {
        if (stage == null || stage.units == null)
        {
            return;
        }

        for (int r = 0; r < stage.units.Length; r++)
        {
            Unit unit = stage.units[r];

            if (unit.renderer == null)
            {
                continue;
            }

            if (unit.dissolveLive)
            {
                // Only renderers that were swapped get their material arrays assigned again.
                unit.renderer.sharedMaterials = unit.original;
                unit.dissolveLive = false;
            }

            unit.renderer.shadowCastingMode = unit.shadows;

            for (int m = 0; m < unit.slots.Length; m++)
            {
                // One clear per slot, so no dissolve values remain on the original materials.
                unit.renderer.SetPropertyBlock(null, m);
            }

            stage.units[r] = unit;
        }

        if (stage.growthRoot != null)
        {
            stage.growthRoot.localScale = stage.restScale;
        }
    }

    private void RestoreAll()
    {
        if (cache == null)
        {
            return;
        }

        for (int i = 0; i < cache.Length; i++)
        {
            RestoreStage(cache[i]);
        }
    }

    private void SwayOrgans()
    {
        // A movement amount of zero leaves the bones where they last were; it does not reset them.
        if (cache == null || leafMovementAmount <= 0.0001f)
        {
            return;
        }

        // Sways a little more while a transition is running.
        float strength = leafMovementAmount * (IsTransitioning ? 1.15f : 0.7f);
        // Shared by every bone, so bones differ only by their phase.
        float t = Time.time;

        for (int i = 0; i < cache.Length; i++)
        {
            StageCache stage = cache[i];

            if (stage == null || stage.root == null || !stage.root.activeSelf || stage.swayBones == null)
            {
                continue;
            }

            for (int b = 0; b < stage.swayBones.Length; b++)
            {
                Transform bone = stage.swayBones[b];

                if (bone == null)
                {
                    continue;
                }

                float phase = stage.swayPhase[b];
                // For example, phase 2.63 gives 2.63 mod 0.35 = 0.18, so the angle turns at 1.03
                // radians per second, offset by 2.63.
                float angle = t * (0.85f + (phase % 0.35f)) + phase;
                float x = Mathf.Sin(angle) * strength;
                float z = Mathf.Cos(angle * 0.77f) * strength * 0.38f;
                // Euler takes degrees, so at 0.55 × 0.7 = 0.385 the tilt is under half a degree
                // around x and smaller still around y and z.
                Quaternion sway = Quaternion.Euler(x, Mathf.Sin(angle * 0.53f + 0.4f) * strength * 0.28f, z);
                bone.localRotation = stage.swayRest[b] * sway;
            }
        }
    }

    private static float OrganDelay(OrganKind organ, bool incoming)
    {
        float delay;

        switch (organ)
        {
            case OrganKind.Bloom:
                delay = 0.18f;
                break;

            case OrganKind.Fruit:
                delay = 0.34f;
                break;

            default:
                delay = 0f;
                break;
        }

        // Build-in order: leaves/stem land first, petals after, fruit last. On the way
        // out the delays are shortened.
        return incoming ? delay : delay * 0.45f;
    }

    private static Vector2 MeasureBounds(StageCache stage)
    {
        float minY = float.MaxValue;
        float maxY = float.MinValue;
        bool any = false;
        bool wasActive = stage.root.activeSelf;

        // The root is briefly activated so renderer bounds are read while the stage is active,
        // then put back as it was.
        if (!wasActive)
        {
            stage.root.SetActive(true);
        }

        for (int r = 0; r < stage.units.Length; r++)
        {
            Unit unit = stage.units[r];

            if (unit.renderer == null || unit.skip)
            {
                continue;
            }

            bool hasPot = false;

            // One pot slot is enough to leave the whole renderer out of the height range.
            for (int m = 0; m < unit.slots.Length; m++)
            {
                if (unit.slots[m].organ == OrganKind.Pot)
                {
                    hasPot = true;
                }
            }

            // The pot ignores the dissolve front, so its height must not widen it.
            if (hasPot)
            {
                continue;
            }

            Bounds b = unit.renderer.bounds;
            minY = Mathf.Min(minY, b.min.y);
            maxY = Mathf.Max(maxY, b.max.y);
            any = true;
        }

        if (!wasActive)
        {
            stage.root.SetActive(false);
        }

        if (!any)
        {
            // With no measurable renderer, the range falls back to a band 0.35 units high starting
            // at the root's height.
            return new Vector2(stage.root.transform.position.y, stage.root.transform.position.y + 0.35f);
        }

        return new Vector2(minY, maxY);
    }

    private static OrganKind Classify(Renderer renderer, Material material)
    {
        if (IsInvisible(material))
        {
            return OrganKind.Hidden;
        }

        string matName = material != null ? material.name.ToLowerInvariant() : string.Empty;
        string rendName = renderer != null ? renderer.gameObject.name.ToLowerInvariant() : string.Empty;

        // Pot is checked before bloom and fruit, so a renderer named like "flowerpot" counts as
        // the pot.
        if (matName.Contains("planter") || matName.Contains("soil") || matName.Contains("perlite")
            || rendName.Contains("pot"))
        {
            return OrganKind.Pot;
        }

        if (matName.Contains("petal") || matName.Contains("flower")
            || rendName.Contains("bloom") || rendName.Contains("flower"))
        {
            return OrganKind.Bloom;
        }

        if (matName.Contains("fruit") || matName.Contains("seed") || matName.Contains("calyx")
            || rendName.Contains("fruit") || rendName.Contains("berry"))
        {
            return OrganKind.Fruit;
        }

        return OrganKind.Canopy;
    }

    /// <summary>
    /// Uses only the object's name and never returns Hidden; it is used to pick the parts that
    /// sway.
    /// </summary>
    private static OrganKind ClassifyTransform(Transform t)
    {
        string n = t.name.ToLowerInvariant();

        if (n.Contains("pot") || n.Contains("soil"))
        {
            return OrganKind.Pot;
        }

        if (n.Contains("bloom") || n.Contains("flower"))
        {
            return OrganKind.Bloom;
        }

        if (n.Contains("fruit") || n.Contains("berry"))
        {
            return OrganKind.Fruit;
        }

        return OrganKind.Canopy;
    }

    private static bool IsInvisible(Material material)
    {
        if (material == null)
        {
            return true;
        }

        // A non-positive render queue, or "hidden" in the name, marks the slot as invisible.
        if (material.name.ToLowerInvariant().Contains("hidden") || material.renderQueue <= 0)
        {
            return true;
        }

        if (material.HasProperty("_UnlitColor") && material.GetColor("_UnlitColor").a < 0.01f)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks _BaseColor, then _Color, then _UnlitColor, with white when none exists, so an unknown
    /// shader still gets a neutral tint.
    /// </summary>
    private static Color ReadColor(Material material)
    {
        if (material == null)
        {
            return Color.white;
        }

        if (material.HasProperty("_BaseColor"))
        {
            return material.GetColor("_BaseColor");
        }

        if (material.HasProperty("_Color"))
        {
            return material.GetColor("_Color");
        }

        if (material.HasProperty("_UnlitColor"))
        {
            return material.GetColor("_UnlitColor");
        }

        return Color.white;
    }

    /// <summary>
    /// Checks the same way through the three texture names, but skips properties that exist with no
    /// texture; white is the fallback.
    /// </summary>
    private static Texture ReadMap(Material material)
    {
        if (material == null)
        {
            return Texture2D.whiteTexture;
        }

        if (material.HasProperty("_BaseColorMap") && material.GetTexture("_BaseColorMap") != null)
        {
            return material.GetTexture("_BaseColorMap");
        }

        if (material.HasProperty("_MainTex") && material.GetTexture("_MainTex") != null)
        {
            return material.GetTexture("_MainTex");
        }

        if (material.HasProperty("_UnlitColorMap") && material.GetTexture("_UnlitColorMap") != null)
        {
            return material.GetTexture("_UnlitColorMap");
        }

        return Texture2D.whiteTexture;
    }
}
