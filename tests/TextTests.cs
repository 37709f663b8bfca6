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
        // Brackets mirrored, number signs kept with their number, vowel points after their letter.
        Assert.Equal("(LED) הליגר הרונמ", Shown("מנורה רגילה (LED)"));
        Assert.Equal("40%+ טנטפ תרונמ", Shown("מנורת פטנט +40%"));
        Assert.Equal("₪1.5M קנעמ", Shown("מענק ₪1.5M"));
        Assert.Equal("5 \u05DD\u05D5\u05B9\u05DC\u05E9\u05B8\u05C1", Shown("שָׁלוֹם 5"));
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
