/// <summary>
/// Three ordered quality tiers, numbered 0 to 2 from lowest to highest.
/// </summary>
public enum RenderQualityLevel
{
    Low = 0,
    Medium = 1,
    High = 2,
}
