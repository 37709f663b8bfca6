/*
 * Detects the active render pipeline from the type name of the current pipeline asset, then maps
 * it to a dissolve shader name and a display label. FindDissolveShader looks up that name and, if
 * it is missing, tries the HDRP, URP and Built-in names in that order.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// 选择与 <b>当前工程激活的渲染管线（与画质分层里选什么无关）</b>一致的植物溶解 Shader。
/// HDRP 仅编译 <see cref="PlantGrowthDissolveHDRP.shader"/>，不要用 Built-in 名。
/// URP 仅编译 <see cref="PlantGrowthDissolveURP.shader"/>，Built-in 工程用 <see cref="PlantGrowthDissolveBuiltIn.shader"/>。
/// </summary>
public static class PlantGrowthPipeline
{
    public enum Kind
    {
        BuiltIn,
        URP,
        HDRP,
    }

    public static Kind Current
    {
        get
        {
            var rp = GraphicsSettings.currentRenderPipeline;
            // A null asset means no scriptable pipeline is assigned, so Built-in is used.
            if (rp == null)
                return Kind.BuiltIn;
            var full = rp.GetType().FullName;
            if (string.IsNullOrEmpty(full))
                return Kind.BuiltIn;
            // 官方类型名一般为 UnityEngine.Rendering.HighDefinition.HDRenderPipelineAsset
            if (full.IndexOf("HighDefinition", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return Kind.HDRP;
            // This check runs after the HighDefinition one, so a name containing both words yields
            // HDRP. Any other pipeline type falls through to Built-in.
            if (full.IndexOf("Universal", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return Kind.URP;
            return Kind.BuiltIn;
        }
    }

    public static string ShaderName
    {
        get
        {
            switch (Current)
            {
                case Kind.URP:
                    return "Photophil/PlantGrowthDissolveURP";
                case Kind.HDRP:
                    return "Photophil/PlantGrowthDissolveHDRP";
                default:
                    return "Photophil/PlantGrowthDissolveBuiltIn";
            }
        }
    }

    public static Shader FindDissolveShader()
    {
        // Shader.Find returns null when the shader isn't found, which triggers the fallback chain.
        var s = Shader.Find(ShaderName);
        if (s != null)
            return s;
        // 回退：保证至少能编辑层并发现装配问题
        s = Shader.Find("Photophil/PlantGrowthDissolveHDRP");
        if (s != null)
            return s;
        s = Shader.Find("Photophil/PlantGrowthDissolveURP");
        if (s != null)
            return s;
        // This can still be null if none of the three shaders exists.
        return Shader.Find("Photophil/PlantGrowthDissolveBuiltIn");
    }

    public static string DisplayName
    {
        get
        {
            switch (Current)
            {
                case Kind.URP:
                    return "URP";
                case Kind.HDRP:
                    return "HDRP";
                default:
                    return "Built-in";
            }
        }
    }
}
