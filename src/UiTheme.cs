using TMPro;
using UnityEngine;

/// <summary>
/// The labels' shared look: the theme font, a rounded card sprite and the two text colours.
/// </summary>
public static class UiTheme
{
    private const int Size = 32;
    private const int Corner = 10;

    public static readonly Color Muted = new Color(0.70f, 0.77f, 0.72f);
    public static readonly Color Gold = new Color(0.95f, 0.78f, 0.42f);

    public static TMP_FontAsset Font { get; private set; }

    /// <summary>White rounded rectangle with a nine-slice border; null until Bind.</summary>
    public static Sprite Round { get; private set; }

    public static void Bind(TMP_FontAsset themeFont)
    {
        Font = themeFont;
        if (Round == null) Round = BuildRound();
    }

    private static Sprite BuildRound()
    {
        var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "RoundCard" };
        var pixels = new Color32[Size * Size];
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                // Distance past the corner's circle, anti-aliased over one pixel.
                float dx = Mathf.Max(0f, Mathf.Max(Corner - (x + 0.5f), x + 0.5f - (Size - Corner)));
                float dy = Mathf.Max(0f, Mathf.Max(Corner - (y + 0.5f), y + 0.5f - (Size - Corner)));
                float alpha = Mathf.Clamp01(Corner + 0.5f - Mathf.Sqrt(dx * dx + dy * dy));
                pixels[y * Size + x] = new Color(1f, 1f, 1f, alpha);
            }
        texture.SetPixels32(pixels);
        texture.Apply(false, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        return Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
            new Vector4(Corner, Corner, Corner, Corner));
    }
}
