using System.Globalization;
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
        var texture = Texture2D.whiteTexture;
        white = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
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
    private static bool IsNumberSign(char c) => c == '%' || c == '\u2030' || c == '\u00B0' || char.GetUnicodeCategory(c) == UnicodeCategory.CurrencySymbol;
    private const string Brackets = "()[]{}<>";
    private static char Mirror(char c)
    {
        int bracket = Brackets.IndexOf(c);
        return bracket < 0 ? c : Brackets[bracket ^ 1];
    }

    /// <summary>
    /// The line's runs in reverse order, each Hebrew run reversed letter by letter, numbers and
    /// Latin runs kept as they read. Spaces and marks between two Latin characters read with them,
    /// and a percent, per-mille, degree or currency sign reads with the number it touches. Brackets
    /// in a Hebrew run are mirrored, and a letter's combining marks stay after it.
    /// </summary>
    private static string DisplayOrder(string line)
    {
        var rightToLeft = new bool[line.Length];
        for (int i = 0; i < line.Length; i++) rightToLeft[i] = !IsLeftToRight(line[i]);
        for (int i = 0; i < line.Length; i++)
        {
            if (IsHebrew(line[i]) || IsLeftToRight(line[i])) continue;
            int end = i;
            while (end < line.Length && !IsHebrew(line[end]) && !IsLeftToRight(line[end])) end++;
            bool withinLatin = i > 0 && IsLeftToRight(line[i - 1]) && end < line.Length && IsLeftToRight(line[end]);
            for (int k = i; k < end; k++) rightToLeft[k] = !withinLatin;
            if (i > 0 && char.IsDigit(line[i - 1])) for (int k = i; k < end && IsNumberSign(line[k]); k++) rightToLeft[k] = false;
            if (end < line.Length && char.IsDigit(line[end])) for (int k = end - 1; k >= i && IsNumberSign(line[k]); k--) rightToLeft[k] = false;
            i = end - 1;
        }

        var result = new StringBuilder(line.Length);
        for (int runEnd = line.Length; runEnd > 0;)
        {
            int runStart = runEnd - 1;
            while (runStart > 0 && rightToLeft[runStart - 1] == rightToLeft[runEnd - 1]) runStart--;
            if (rightToLeft[runStart])
            {
                for (int i = runEnd - 1; i >= runStart; i--)
                {
                    int letter = i;
                    while (letter > runStart && char.GetUnicodeCategory(line[letter]) == UnicodeCategory.NonSpacingMark) letter--;
                    for (int k = letter; k <= i; k++) result.Append(Mirror(line[k]));
                    i = letter;
                }
            }
            else result.Append(line, runStart, runEnd - runStart);
            runEnd = runStart;
        }
        return result.ToString();
    }
}
