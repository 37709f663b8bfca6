using UnityEngine;

/// <summary>
/// Builds the HDRP materials the scene uses in code, so no material asset has to be authored.
/// </summary>
public static class HdrpMaterialFactory
{
    public static Material Lit(Color color, float smoothness, float metallic = 0f)
    {
        var material = new Material(Shader.Find("HDRP/Lit"));
        material.SetColor("_BaseColor", color);
        material.SetFloat("_Smoothness", smoothness);
        material.SetFloat("_Metallic", metallic);
        return material;
    }

    /// <summary>
    /// Emits the colour at the given luminance in nits. An exposure weight of 0 keeps the emission
    /// at full strength under the fixed exposure, so it clears the bloom threshold.
    /// </summary>
    public static Material Emissive(Color color, float nits, float exposureWeight = 1f)
    {
        var material = Lit(color, 0.5f);
        material.SetColor("_EmissiveColor", color * nits);
        material.SetFloat("_EmissiveExposureWeight", exposureWeight);
        return material;
    }

    /// <summary>Shows the texture unlit, at the given luminance.</summary>
    public static Material Backdrop(Texture2D texture, float nits)
    {
        var material = new Material(Shader.Find("HDRP/Unlit"));
        material.SetColor("_UnlitColor", Color.black);
        material.SetTexture("_UnlitColorMap", texture);
        material.SetTexture("_EmissiveColorMap", texture);
        material.SetColor("_EmissiveColor", Color.white * nits);
        return material;
    }

    public static Material Logo(Texture2D texture)
    {
        var material = Lit(Color.white, 0.3f);
        material.SetTexture("_BaseColorMap", texture);
        return material;
    }
}
