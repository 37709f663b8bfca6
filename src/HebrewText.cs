using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

/// <summary>
/// The scene's text: its font, its styling, and Hebrew lines put into display order, since
/// TextMeshPro lays every line out left to right.
/// </summary>
public static class HebrewText
{
    private static TMP_FontAsset loaded;
    private static Sprite white;

    /// <summary>A font asset made from the font; with null, the one made last, else TextMeshPro's default.</summary>
    public static TMP_FontAsset Load(Font font)
    {
        if (font != null) loaded = TMP_FontAsset.CreateFontAsset(font);
        return loaded != null ? loaded : TMP_Settings.defaultFontAsset;
    }

    public static Sprite WhiteSprite()
    {
        if (white != null) return white;
        var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "White" };
        var pixels = new Color32[16];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, 255, 255, 255);
        texture.SetPixels32(pixels);
        texture.Apply(false, false);
        white = Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        return white;
    }

    public static void Style(TextMeshProUGUI text, float size, Color color, TMP_FontAsset font, TextAlignmentOptions alignment)
    {
        text.fontSize = size;
        text.color = color;
        if (font != null) text.font = font;
        text.alignment = alignment;
    }

    public static void Apply(TextMeshProUGUI text, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            text.text = string.Empty;
            return;
        }
        var lines = value.Split('\n');
        for (int i = 0; i < lines.Length; i++)
            if (HasHebrew(lines[i])) lines[i] = DisplayOrder(lines[i]);
        text.text = string.Join("\n", lines);
    }

    private static bool HasHebrew(string line)
    {
        foreach (char c in line) if (IsHebrew(c)) return true;
        return false;
    }

    private static bool IsHebrew(char c) => c >= '\u0590' && c <= '\u05FF';
    private static bool IsLeftToRight(char c) => char.IsLetterOrDigit(c) && !IsHebrew(c);

    /// <summary>
    /// The line's runs in reverse order, each Hebrew run reversed letter by letter, numbers and
    /// Latin runs kept as they read. Spaces and marks between two Latin runs belong to them.
    /// </summary>
    private static string DisplayOrder(string line)
    {
        var runs = new List<(string text, bool leftToRight)>();
        int start = 0;
        while (start < line.Length)
        {
            bool leftToRight = IsLeftToRight(line[start]);
            int end = start + 1;
            while (end < line.Length && !IsHebrew(line[end]) && (leftToRight || !IsLeftToRight(line[end])))
            {
                // A neutral stretch stays in a Latin run only when Latin text follows it.
                if (leftToRight && !IsLeftToRight(line[end]))
                {
                    int next = end;
                    while (next < line.Length && !IsHebrew(line[next]) && !IsLeftToRight(line[next])) next++;
                    if (next >= line.Length || IsHebrew(line[next])) break;
                }
                end++;
            }
            runs.Add((line.Substring(start, end - start), leftToRight));
            start = end;
        }

        var result = new StringBuilder(line.Length);
        for (int r = runs.Count - 1; r >= 0; r--)
        {
            if (runs[r].leftToRight) result.Append(runs[r].text);
            else for (int i = runs[r].text.Length - 1; i >= 0; i--) result.Append(runs[r].text[i]);
        }
        return result.ToString();
    }
}
