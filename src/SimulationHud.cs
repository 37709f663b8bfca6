using System.IO;
using UnityEngine;

/// <summary>
/// Where the scene's runtime images are read from.
/// </summary>
public static class SimulationHud
{
    private const string LogoFileName = "CompanyLogo.png";

    public static string RuntimeTexturePath(string fileName) => Path.Combine(Application.streamingAssetsPath, fileName);

    /// <summary>Null when the file is missing or does not decode.</summary>
    public static Texture2D LoadLogoTexture()
    {
        string path = RuntimeTexturePath(LogoFileName);
        if (!File.Exists(path)) return null;
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "CompanyLogo" };
        if (!texture.LoadImage(File.ReadAllBytes(path))) return null;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        return texture;
    }
}
