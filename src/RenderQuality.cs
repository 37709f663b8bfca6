using UnityEngine;

/// <summary>
/// The stored rendering tier. A missing or unknown value gives High.
/// </summary>
public static class RenderQuality
{
    public const string PrefsKey = "RenderQualityLevel";

    public static RenderQualityLevel Current { get; private set; } = RenderQualityLevel.High;

    public static void Load()
    {
        int stored = PlayerPrefs.GetInt(PrefsKey, (int)RenderQualityLevel.High);
        Current = System.Enum.IsDefined(typeof(RenderQualityLevel), stored) ? (RenderQualityLevel)stored : RenderQualityLevel.High;
    }
}
