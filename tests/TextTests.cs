using TMPro;
using UnityEngine;
using Xunit;

public class TextTests : SceneTest
{
    private static string Shown(string value)
    {
        var text = new GameObject("Text").AddComponent<TextMeshProUGUI>();
        HebrewText.Apply(text, value);
        return text.text;
    }

    [Fact]
    public void HebrewLinesAreSetInDisplayOrder()
    {
        // Hebrew run reversed, the number and the Latin run kept, the runs in reverse order.
        Assert.Equal("120 W רוא", Shown("אור 120 W"));
        Assert.Equal("Grow Light: 16 h\n90 ימי לודיג", Shown("Grow Light: 16 h\nגידול ימי 90"));
        Assert.Equal("Standard Grow Light", Shown("Standard Grow Light"));
        Assert.Equal("", Shown(null));
    }

    [Fact]
    public void FontAssetIsKeptForLaterLabels()
    {
        var made = HebrewText.Load(new Font { name = "Heebo" });

        Assert.Equal("Heebo SDF", made.name);
        Assert.Same(made, HebrewText.Load(null));
        Assert.Same(HebrewText.WhiteSprite(), HebrewText.WhiteSprite());
    }
}
