/*
 * Checks the default trial's walkthrough figures, its growth timelines and its formatting and
 * guard methods. Each test gets its trial from CreateDefault, reads derived properties and
 * strings, then sets public fields such as the verified flags, yields or conventionalDays to reach
 * the other branches.
 */
using System.Linq;
using Xunit;

public class TrialDataTests : SceneTest
{
    [Fact]
    public void DefaultTrialGivesTheWalkthroughFigures()
    {
        var trial = ExperimentTrialData.CreateDefault();

        // The two totals share 1.92 kWh a day: 172.8 / 90 and 115.2 / 60, so energy falls by a
        // third, which is the "33" below.
        Assert.Equal(172.8f, trial.ConventionalKwhToTarget, 3);
        Assert.Equal(115.2f, trial.RentevioKwhToTarget, 3);
        Assert.Equal("33", trial.EnergyImprovementPercent.ToString("0"));
        // 4.1 and 6.1 match 365 / 90 ≈ 4.06 and 365 / 60 ≈ 6.08; their difference gives the "+2.0
        // harvests" checked further down.
        Assert.Equal("4.1", trial.ConventionalCyclesPerYear.ToString("0.0"));
        Assert.Equal("6.1", trial.RentevioCyclesPerYear.ToString("0.0"));
        var rows = trial.ComparisonMetrics();
        Assert.Equal(new[] { "Time to target stage", "Development at day 60", "Electricity / cycle" }, rows.Select(r => r.label));
        // The deltas use the Unicode minus sign U+2212, not a hyphen, so an ASCII "-33%" would
        // fail.
        Assert.Equal(("90 days", "60 days", "−33%"), (rows[0].standard, rows[0].patented, rows[0].delta));
        // At day 60 the standard plant has 60 / 90 ≈ 67% of its development.
        Assert.Equal(("67%", "100%"), (rows[1].standard, rows[1].patented));
        Assert.Equal(("172.8 kWh", "115.2 kWh", "−33%"), (rows[2].standard, rows[2].patented, rows[2].delta));
        Assert.Equal("+2.0 harvests", trial.ImpactMetrics()[2].delta);
        Assert.Equal("Walkthrough illustration: Target growth in 60 days instead of 90.", trial.TimeHeadline());
        Assert.Contains("Investor briefing cites around 40% shorter cycles.", trial.TimeSupportLine());
        Assert.Contains("awaiting measured grams / plant", trial.WalkthroughResultsCopy());

        // Setting the verified flag drops the "Walkthrough illustration: " prefix and changes the
        // confidence label.
        trial.timeResultVerified = true;
        Assert.Equal("Target growth in 60 days instead of 90.", trial.TimeHeadline());
        Assert.Equal("MEASURED RESULT", trial.TimeConfidenceLabel);
    }

    [Fact]
    public void TimelinesHoldTheirSchedules()
    {
        var trial = ExperimentTrialData.CreateDefault();

        // Patented growth is linear over 60 days, so day 30 gives 0.5, and day 75 is capped at 1.
        Assert.Equal(0.5f, trial.Growth01(true, 30f), 4);
        Assert.Equal(1f, trial.Growth01(true, 75f), 4);
        // The standard sample covers 0.48 by day 62, then the rest by day 90.
        Assert.Equal(0.48f, trial.VisualGrowth(false, 62f), 4);
        // Day 76 is halfway from 62 to 90: 0.48 + 0.52 × 0.5 = 0.74.
        Assert.Equal(0.74f, trial.VisualGrowth(false, 76f), 4);
        Assert.Equal(1f, trial.VisualGrowth(false, 95f), 4);
        // The patented cycle holds ripe through day 62, then starts again.
        Assert.Equal(1f, trial.VisualGrowth(true, 61f), 4);
        // Day 92 is 30 days into the restarted 60-day cycle, so 0.5; day 200 is capped at 1.
        Assert.Equal(0.5f, trial.PatentedCycleGrowth(92f), 4);
        Assert.Equal(1f, trial.PatentedCycleGrowth(200f), 4);
        Assert.Equal(60f, trial.DisplayDays(true, 80f));
        Assert.Equal(0f, trial.DisplayDays(false, -5f));
        Assert.Equal(60, trial.ComparisonDay);

        // With zero conventional days, growth and both improvement percentages read 0.
        trial.conventionalDays = 0;
        Assert.Equal(0f, trial.Growth01(false, 10f));
        Assert.Equal(0f, trial.TimeImprovementPercent);
        Assert.Equal(0f, trial.EnergyImprovementPercent);
    }

    [Fact]
    public void FormattingAndGuards()
    {
        var trial = ExperimentTrialData.CreateDefault();

        // Non-finite input returns false and sets the out value to 0.
        Assert.False(trial.TryGrowthPointDelta(float.NaN, 40f, out float points));
        Assert.Equal(0f, points);
        Assert.False(trial.TryGrowthPointDelta(10f, float.PositiveInfinity, out _));
        Assert.True(trial.TryGrowthPointDelta(40f, 70f, out points));
        Assert.Equal(30f, points);
        // Deltas round to whole points: 2.6 gives "+3", −4.2 gives "−4", and 0.4 gives "0" with no
        // sign.
        Assert.Equal("+3", trial.FormatGrowthPointDelta(2.6f));
        Assert.Equal("−4", trial.FormatGrowthPointDelta(-4.2f));
        Assert.Equal("0", trial.FormatGrowthPointDelta(0.4f));
        Assert.Equal(0f, trial.ConventionalKwhForDays(-5f));
        // $24.19 is consistent with 172.8 kWh at 0.14 a kWh (24.192).
        Assert.Equal("$24.19", trial.FormatMoney(trial.ConventionalCostToTarget));

        // Verified yield without a number is still awaiting data, and shows a dash.
        trial.yieldVerified = true;
        Assert.Equal("AWAITING TRIAL DATA", trial.YieldConfidenceLabel);
        Assert.Equal("—", trial.FormatYield(12f));
        trial.conventionalYield = 200f;
        trial.rentevioYield = 260f;
        // The label switches only once the flag and both yields are set; 260 / 200 gives the +30%.
        Assert.Equal("MEASURED RESULT", trial.YieldConfidenceLabel);
        Assert.Contains("Strawberry yield: 200.0 g / plant → 260.0 g / plant   (+30%)", trial.WalkthroughResultsCopy());
    }
}
