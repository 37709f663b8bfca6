using UnityEngine;

/// <summary>
/// Reveals the fruit of a plant one berry at a time. Each berry is hidden until its own moment and
/// then eases from a small bud to full size, while its colour runs from unripe green to ripe red,
/// so ripeness runs along the row and the harvest does not happen at once.
/// </summary>
public sealed class FruitGrowth : MonoBehaviour
{
    /// <summary>
    /// Colour stops for ripening: green, then warm yellow, then blush orange, then red.
    /// </summary>
    static readonly Color Unripe = new Color(0.42f, 0.64f, 0.16f, 1f);
    static readonly Color Warm = new Color(0.78f, 0.62f, 0.14f, 1f);
    static readonly Color Blush = new Color(0.90f, 0.32f, 0.14f, 1f);
    static readonly Color Ripe = new Color(0.86f, 0.035f, 0.055f, 1f);
    static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    static readonly int ColorId = Shader.PropertyToID("_Color");
    static readonly int BaseMapId = Shader.PropertyToID("_BaseColorMap");
    static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    static readonly int EmissiveId = Shader.PropertyToID("_EmissiveColor");

    Transform[] berries;
    Renderer[] renderers;
    bool[][] flesh;
    MaterialPropertyBlock block;

    /// <summary>
    /// Caches the direct children as berries and, for every renderer slot, whether it is fruit
    /// flesh. Call this again if children or materials change.
    /// </summary>
    public void Bind()
    {
        int count = transform.childCount;
        berries = new Transform[count];
        for (int index = 0; index < count; index++) berries[index] = transform.GetChild(index);

        renderers = GetComponentsInChildren<Renderer>(true);
        flesh = new bool[renderers.Length][];
        for (int i = 0; i < renderers.Length; i++)
        {
            Material[] shared = renderers[i].sharedMaterials;
            flesh[i] = new bool[shared.Length];
            // Only flesh slots are recoloured later; seeds and the cap keep their own materials.
            for (int slot = 0; slot < shared.Length; slot++) flesh[i][slot] = IsFlesh(shared[slot]);
        }

        block = new MaterialPropertyBlock();
    }

    public void Pose(float amount, float ripeness)
    {
        if (berries == null) Bind();
        amount = Mathf.Clamp01(amount);
        ripeness = Mathf.Clamp01(ripeness);

        // The fruit stay hidden until the cycle is under way.
        bool present = amount >= 0.02f;
        // Hides the whole fruit group below 2% growth, including the berry scaling below.
        if (gameObject.activeSelf != present) gameObject.SetActive(present);
        if (!present || berries == null) return;

        // Resets the group's transform so the berry scales alone decide the size.
        transform.localScale = Vector3.one;
        transform.localRotation = Quaternion.identity;

        int count = berries.Length;
        for (int index = 0; index < count; index++)
        {
            Transform berry = berries[index];
            if (berry == null) continue;

            // Berries appear one after another along the row, each easing from a small bud to
            // full size.
            float position = count <= 1 ? 0f : (float)index / (count - 1);
            // Each berry starts later along the row: the last one begins at amount 0.22, and all
            // finish at 1 with a smoothstep ease.
            float born = Delay(amount, position * 0.22f, 1f);
            if (born < 0.02f)
            {
                if (berry.gameObject.activeSelf) berry.gameObject.SetActive(false);
                continue;
            }

            if (!berry.gameObject.activeSelf) berry.gameObject.SetActive(true);
            // Ease-out curve: born 0.5 gives scale 0.75. The height starts flatter (0.06) than the
            // width (0.1).
            float scale = 1f - (1f - born) * (1f - born);
            berry.localScale = new Vector3(Mathf.Lerp(0.1f, 1f, scale), Mathf.Lerp(0.06f, 1f, scale), Mathf.Lerp(0.1f, 1f, scale));
            berry.localRotation = Quaternion.identity;
        }

        ApplyRipeness(ripeness, amount);
    }

    void ApplyRipeness(float ripeness, float amount)
    {
        if (renderers == null) return;
        if (block == null) block = new MaterialPropertyBlock();

        // Floored at 1 so the per-berry position never divides by zero.
        int count = berries != null ? Mathf.Max(1, berries.Length) : 1;
        // The 0.18..1 growth ramp scales ripeness, so young fruit stay green even at full
        // ripeness.
        float maturity = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.18f, 1f, amount));
        for (int index = 0; index < renderers.Length; index++)
        {
            Renderer target = renderers[index];
            if (target == null || flesh[index] == null) continue;

            // A renderer may hang off a fruit by extra nodes, so resolve the direct child it belongs
            // to instead of assuming the hierarchy is flat.
            float position = 0f;
            Transform owner = target.transform;
            while (owner != null && owner.parent != transform) owner = owner.parent;
            if (owner != null && owner.parent == transform && count > 1) position = (float)owner.GetSiblingIndex() / (count - 1);

            // Later berries lag by up to 0.18 of ripeness, so the last berry reaches red after the
            // first.
            float fruitRipeness = Mathf.Clamp01(ripeness - position * 0.18f) * maturity;
            Color flat = Evaluate(fruitRipeness);
            // Red glow fades in only over the last 30% of a berry's ripeness.
            Color glow = Color.Lerp(Color.black, new Color(0.42f, 0.02f, 0.03f) * 3.2f, Mathf.InverseLerp(0.70f, 1f, fruitRipeness));
            for (int slot = 0; slot < flesh[index].Length; slot++)
            {
                if (!flesh[index][slot]) continue;
                target.GetPropertyBlock(block, slot);
                block.SetColor(BaseColorId, flat);
                block.SetColor(ColorId, flat);
                // A white base map replaces any texture so the flat colour shows undimmed.
                block.SetTexture(BaseMapId, Texture2D.whiteTexture);
                block.SetTexture(MainTexId, Texture2D.whiteTexture);
                block.SetColor(EmissiveId, glow);
                target.SetPropertyBlock(block, slot);
            }
        }
    }

    static Color Evaluate(float t)
    {
        t = Mathf.Clamp01(t);
        // Segment boundaries sit at 0.38 and 0.68; the spans 0.38, 0.30 and 0.32 add up to 1.
        if (t < 0.38f) return Color.Lerp(Unripe, Warm, t / 0.38f);
        if (t < 0.68f) return Color.Lerp(Warm, Blush, (t - 0.38f) / 0.30f);
        return Color.Lerp(Blush, Ripe, (t - 0.68f) / 0.32f);
    }

    static bool IsFlesh(Material material)
    {
        if (material == null) return false;
        // Seeds and the cap are told apart from the fruit by their material name.
        string name = material.name.ToLowerInvariant();
        // Seed and calyx are checked first, so a name that contains both "seed" and "fruit" is
        // still excluded.
        if (name.Contains("seed") || name.Contains("calyx")) return false;
        return name.Contains("fruit");
    }

    static float Delay(float t, float start, float end)
    {
        t = Mathf.Clamp01(Mathf.InverseLerp(start, end, t));
        // Smoothstep over [start, end]: zero slope at both ends, and a midpoint of 0.5 maps to
        // 0.5.
        return t * t * (3f - 2f * t);
    }
}
