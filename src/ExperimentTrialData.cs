/*
 * Holds one strawberry-trial configuration as an asset: the two lamps' wattage, photoperiod, days
 * to the measured stage, yields, energy price and briefing text. Energy to target is wattage ×
 * photoperiod × days ÷ 1000, and each cost, improvement percentage and cycles-per-year figure
 * builds on those results and the day counts. Separate curves turn elapsed days into rendered
 * growth for each sample. The verification flags change only labels and wording, never numbers.
 * The metric rows and text blocks are rebuilt from the current fields on every call, so inspector
 * edits show up at once.
 */
using UnityEngine;

/// <summary>
/// Adds a Create menu entry, so each trial variant can be kept as its own asset with its own field
/// values.
/// </summary>
[CreateAssetMenu(menuName = "RentevioPrirator/Strawberry Trial Data", fileName = "StrawberryTrial")]
public class ExperimentTrialData : ScriptableObject
{
    [Header("Lamps")]
    public string conventionalLampName = "Standard Grow Light";
    public string rentevioLampName = "Patented Grow Light";
    [Min(0f)] public float conventionalWatts = 120f;
    [Min(0f)] public float rentevioWatts = 120f;
    /// <summary>
    /// Hours of light per day. This is the only time factor besides days in the kWh formula, so it
    /// scales both lamps' energy equally.
    /// </summary>
    [Range(1f, 24f)] public float photoperiodHours = 16f;

    [Header("Days to the measured growth stage")]
    [Min(1f)] public int conventionalDays = 90;
    /// <summary>
    /// With the defaults (90 and 60), the time saving is (1 − 60/90) × 100 ≈ 33%, and the
    /// comparison day is 60.
    /// </summary>
    [Min(1f)] public int rentevioDays = 60;
    /// <summary>
    /// Changes only the energy label and the note in the results text; the kWh figures come from
    /// the formula either way.
    /// </summary>
    public bool wattageVerified;

    [Tooltip("Measured = trial protocol. Projected = estimate used for the investor walkthrough.")]
    public bool timeResultVerified;

    [Header("Yield at the measured stage")]
    [Min(0f)] public float conventionalYield;
    [Min(0f)] public float rentevioYield;
    public string yieldUnit = "g / plant";
    public bool yieldVerified;

    [Header("Energy cost")]
    [Min(0f)] public float costPerKwh = 0.14f;
    public string currencySymbol = "$";

    [Header("Company briefing (investor deck, 30 July 2026)")]
    public string companyName = "Rentevio Prirator";
    public string tagline = "Innovative Illumination for Enhanced Growth";
    public string founderLine = "Founded by Dr. Dana Mercer, a biophysics expert from the Weizmann Institute.";
    public string patentTitle = "INFRARED-ENHANCED CULTIVATION CONTROL SYSTEM FOR INDOOR CULTIVATION";
    public string patentStatus = "Patent filed by Luzzatto. Freedom-to-operate search found no similar patent.";

    /// <summary>
    /// Only switches the wording of PitchConfidenceLabel; the pitch percentages are shown whichever
    /// way it is set.
    /// </summary>
    [Tooltip("Company-reported trial outcomes from the investor briefing. Separate from this walkthrough's measured fields.")]
    public bool pitchFiguresVerified;
    [Range(0f, 300f)] public float pitchYieldPerAreaPercent = 80f;
    [Range(0f, 300f)] public float pitchWeightAndBrixPercent = 87f;
    [Range(0f, 100f)] public float pitchCycleShorteningPercent = 40f;
    /// <summary>
    /// Used word for word in both the walkthrough results text and the company briefing text, as is
    /// the note below it.
    /// </summary>
    public string pitchPeakNote = "Some trials reached a 3× yield increase.";
    public string extraHarvestNote = "Shorter cycles enable at least one additional harvest per year, increasing grower annual income by more than 100%.";
    public string fundingAsk = "Pre-seed: seeking at least ₪1.0M matching capital. The Israel Innovation Authority has approved ₪1.5M non-dilutive (NIS 1.5 for every NIS 1 invested). Tnufa pre-grant: ₪100K.";
    public string markets = "Israel, Scandinavia, and the UAE. Strawberries and raspberries first. Global strawberry market projected above $35B by 2032.";
    public string products = "1) Additional Light System for existing indoor / greenhouses. 2) Complete indoor / greenhouse growth system with light/dark control, CO₂, humidity, irrigation, fertilization, temperature, ventilation, and ML that continuously optimizes intensity and wavelengths.";
    public string team = "Dr. Dana Mercer — CEO, Founder (Ph.D. Biophysics / Photosynthesis, MBA). Alex Rowan — CTO (30+ years lighting R&D). Sam Ortiz — CFO (30+ years agricultural finance).";
    public string contact = "Dr. Dana Mercer  ·  +1-555-0100  ·  founder@company.example";

    /// <summary>
    /// The longer of the two schedules, so a timeline of this length lets both samples reach their
    /// target.
    /// </summary>
    public int TimelineDays => Mathf.Max(conventionalDays, rentevioDays);

    /// <summary>
    /// Equals rentevioDays whenever it is at least 1, because TimelineDays is never smaller than
    /// rentevioDays. The patented sample is therefore always fully grown on this day.
    /// </summary>
    public int ComparisonDay => Mathf.Clamp(rentevioDays, 1, TimelineDays);
    public string TimeConfidenceLabel => timeResultVerified ? "MEASURED RESULT" : "PROJECTED RESULT";
    public string EnergyConfidenceLabel => wattageVerified ? "MEASURED" : "CALCULATED";
    /// <summary>
    /// Needs the flag and at least one nonzero yield. A verified trial with both yields at 0 still
    /// reads as awaiting data.
    /// </summary>
    public string YieldConfidenceLabel =>
        yieldVerified && HasYieldNumbers ? "MEASURED RESULT" : "AWAITING TRIAL DATA";

    public string PitchConfidenceLabel =>
        pitchFiguresVerified ? "COMPANY TRIAL RESULT" : "COMPANY-REPORTED (INVESTOR BRIEFING)";

    public bool HasYieldNumbers => conventionalYield > 0f || rentevioYield > 0f;

    /// <summary>
    /// Defaults: 120 W × 16 h × 90 days / 1000 = 172.8 kWh for the standard lamp, and 115.2 kWh for
    /// the patented lamp over 60 days.
    /// </summary>
    public float ConventionalKwhForDays(float days) => Kwh(conventionalWatts, days);
    public float RentevioKwhForDays(float days) => Kwh(rentevioWatts, days);
    public float ConventionalKwhToTarget => ConventionalKwhForDays(conventionalDays);
    public float RentevioKwhToTarget => RentevioKwhForDays(rentevioDays);
    /// <summary>
    /// With the default 0.14 per kWh: 172.8 × 0.14 ≈ 24.19 for the standard lamp and 115.2 × 0.14 ≈
    /// 16.13 for the patented lamp.
    /// </summary>
    public float ConventionalCostToTarget => ConventionalKwhToTarget * costPerKwh;
    public float RentevioCostToTarget => RentevioKwhToTarget * costPerKwh;

    /// <summary>Maps elapsed days into rendered plant growth. The two layouts intentionally have
    /// different day counts, so they deliberately reach full growth at different times.</summary>
    public float Growth01(bool patented, float elapsedDays)
    {
        float target = patented ? rentevioDays : conventionalDays;
        // Linear progress clamped to 0..1. For example, the standard sample at day 60 of 90 gives
        // 0.667.
        return target <= 0 ? 0f : Mathf.Clamp01(elapsedDays / target);
    }

    public bool TryGrowthPointDelta(float standardPercent, float patentedPercent, out float points)
    {
        // NaN or infinite input yields false and 0 points, so callers can skip showing a delta.
        if (float.IsNaN(standardPercent) || float.IsNaN(patentedPercent)
            || float.IsInfinity(standardPercent) || float.IsInfinity(patentedPercent))
        {
            points = 0f;
            return false;
        }

        points = patentedPercent - standardPercent;
        return true;
    }

    public string FormatGrowthPointDelta(float points)
    {
        // Mathf.Round rounds .5 to the even number, so 2.5 becomes "+2" and −3.6 becomes "−4". The
        // minus sign is the typographic character, not a hyphen.
        float rounded = Mathf.Round(points);
        if (rounded > 0f) return "+" + rounded.ToString("0");
        if (rounded < 0f) return "−" + Mathf.Abs(rounded).ToString("0");
        return "0";
    }

    /// <summary>Camera-only visual growth rate. Data/result days stay on the true wall clock.
    /// This timeline gives the slower Standard sample more screen time to develop, while its
    /// rendered model still reaches full maturity earlier than the patented sample.</summary>
    public float VisualGrowth(bool patented, float elapsedDays)
    {
        if (patented) return PatentedCycleGrowth(elapsedDays);

        // With 60 patented days, the standard model grows to 0.48 over the first 62 days (0.24 at
        // day 31). It then covers the remaining 0.52 over max(1, 90 − 62) = 28 days, reaching 0.74
        // at day 76 and 1 at day 90.
        float conventionalViewingDays = rentevioDays + 2f;
        if (elapsedDays <= conventionalViewingDays)
        {
            return Mathf.Lerp(0f, 0.48f, conventionalViewingDays <= 0 ? 1f : elapsedDays / conventionalViewingDays);
        }

        float remaining = Mathf.Max(1, conventionalDays - conventionalViewingDays);
        return Mathf.Lerp(0.48f, 1f, Mathf.Clamp01((elapsedDays - conventionalViewingDays) / remaining));
    }

    /// <summary>A full harvest cycle, then a brief rest/turnover before the next cycle begins.
    /// It never pauses forever, and the standard off-brand sample keeps its slower schedule.</summary>
    public float PatentedCycleGrowth(float elapsedDays)
    {
        // With 60 days: growth is 0.5 at day 30 and 1 from day 60 through the two-day rest to day
        // 62. It regrows to 0.5 at day 92 and holds at 1 from day 122 on.
        float cycle = Mathf.Max(1f, rentevioDays);
        float gap = cycle + 2f;
        if (elapsedDays <= cycle) return Mathf.Clamp01(elapsedDays / cycle);
        if (elapsedDays <= gap) return 1f;
        return Mathf.Clamp01((elapsedDays - gap) / cycle);
    }

    /// <summary>Represented days shown in the UI, capped at each sample's days to target.</summary>
    public float DisplayDays(bool patented, float elapsedDays)
    {
        // Example: at elapsed day 75 the patented sample shows 60 and the standard sample shows
        // 75.
        float target = patented ? rentevioDays : conventionalDays;
        return Mathf.Clamp(elapsedDays, 0f, target);
    }

    public float TimeImprovementPercent =>
        conventionalDays > 0 ? (1f - (float)rentevioDays / conventionalDays) * 100f : 0f;

    public float EnergyImprovementPercent
    {
        get
        {
            float conventional = ConventionalKwhToTarget;
            // The small threshold avoids dividing by a zero or near-zero standard energy, for
            // instance when its wattage is 0, and reports 0% instead.
            return conventional <= 0.0001f ? 0f : (1f - RentevioKwhToTarget / conventional) * 100f;
        }
    }

    /// <summary>
    /// Growth relative to the standard yield. For example, 200 and 260 g give (260/200 − 1) × 100 =
    /// 30%.
    /// </summary>
    public float YieldImprovementPercent =>
        conventionalYield <= 0.0001f ? 0f : (rentevioYield / conventionalYield - 1f) * 100f;

    /// <summary>
    /// The Max(1, …) guard keeps the division finite. Defaults give 365/90 ≈ 4.06 and 365/60 ≈ 6.08
    /// cycles, so ExtraCyclesPerYear shows as "+2.0".
    /// </summary>
    public float ConventionalCyclesPerYear => 365f / Mathf.Max(1, conventionalDays);
    public float RentevioCyclesPerYear => 365f / Mathf.Max(1, rentevioDays);
    public float ExtraCyclesPerYear => RentevioCyclesPerYear - ConventionalCyclesPerYear;

    /// <summary>
    /// One display row: a label plus three strings that are already formatted, so the UI needs no
    /// further formatting.
    /// </summary>
    public struct NamedMetric { public string label, standard, patented, delta; }

    /// <summary>Time, development and electricity comparisons for the walkthrough.</summary>
    public NamedMetric[] ComparisonMetrics()
    {
        // Standard progress is measured on the day the patented sample finishes, for example 60/90
        // → "67%". That is why the patented column is fixed at "100%".
        float standardProgress = Growth01(false, ComparisonDay) * 100f;
        return new[]
        {
            new NamedMetric
            {
                label = "Time to target stage",
                standard = conventionalDays + " days",
                patented = rentevioDays + " days",
                delta = "−" + TimeImprovementPercent.ToString("0") + "%"
            },
            new NamedMetric
            {
                label = "Development at day " + ComparisonDay,
                standard = standardProgress.ToString("0") + "%",
                patented = "100%",
                delta = "Patented at target"
            },
            new NamedMetric
            {
                label = "Electricity / cycle",
                standard = FormatKwh(ConventionalKwhToTarget),
                patented = FormatKwh(RentevioKwhToTarget),
                delta = "−" + EnergyImprovementPercent.ToString("0") + "%"
            }
        };
    }

    /// <summary>Broader strawberry-trial summary (time, energy, yield, cycles).</summary>
    public NamedMetric[] ImpactMetrics() => new[]
    {
        new NamedMetric
        {
            // Unlike ComparisonMetrics, this set adds cycles per year and a row drawn from the
            // briefing's yield-per-area figure, which is not computed from trial fields.
            label = "Growing cycle",
            standard = conventionalDays + " days",
            patented = rentevioDays + " days",
            delta = TimeImprovementPercent.ToString("0") + "% faster"
        },
        new NamedMetric
        {
            label = "Electricity to target",
            standard = FormatKwh(ConventionalKwhToTarget),
            patented = FormatKwh(RentevioKwhToTarget),
            delta = EnergyImprovementPercent.ToString("0") + "% less"
        },
        new NamedMetric
        {
            label = "Cycles per year",
            standard = ConventionalCyclesPerYear.ToString("0.0"),
            patented = RentevioCyclesPerYear.ToString("0.0"),
            delta = "+" + ExtraCyclesPerYear.ToString("0.0") + " harvests"
        },
        new NamedMetric
        {
            label = "Yield / area (briefing)",
            standard = "Baseline",
            patented = "+" + pitchYieldPerAreaPercent.ToString("0") + "%",
            delta = "Briefing figure"
        }
    };

    public string TimeHeadline()
    {
        string headline = "Target growth in " + rentevioDays + " days instead of " + conventionalDays + ".";
        // Unverified time results get the "Walkthrough illustration:" prefix, so a projection is
        // not read as measured.
        return timeResultVerified ? headline : "Walkthrough illustration: " + headline;
    }

    public string TimeSupportLine()
    {
        string walkthrough = "A " + TimeImprovementPercent.ToString("0") + "% reduction in growth time in this scene.";
        // The briefing's cycle-shortening figure is added only when the scene's time result is
        // unverified, giving it outside context.
        return timeResultVerified
            ? walkthrough
            : walkthrough + " Investor briefing cites around " + pitchCycleShorteningPercent.ToString("0") + "% shorter cycles.";
    }

    public string FormatMoney(float amount) => currencySymbol + amount.ToString("0.00");
    /// <summary>
    /// With no yield numbers at all, any value is shown as a dash instead of "0.0 g / plant".
    /// </summary>
    public string FormatYield(float value) => HasYieldNumbers ? value.ToString("0.0") + " " + yieldUnit : "—";
    public string FormatKwh(float kwh) => kwh.ToString("0.0") + " kWh";

    public string WalkthroughResultsCopy()
    {
        // Computed first because its wording depends on whether both yields are present and
        // verified.
        string yieldLine = trialYieldLine();
        string energyNote = wattageVerified
            ? "measured fixture wattage"
            : "calculated from configured wattage × photoperiod × days to target";

        // The first block uses trial fields and computed figures, and the block under
        // PitchConfidenceLabel uses briefing figures, so the two sources stay under separate
        // headings.
        return $"{TimeConfidenceLabel}  ·  this strawberry walkthrough\n\n" +
               $"Shorter growth cycle: {conventionalDays} → {rentevioDays} days\n" +
               $"Growth-time improvement: {TimeImprovementPercent:0}% faster\n" +
               $"Electricity per growth cycle: {FormatKwh(ConventionalKwhToTarget)} → {FormatKwh(RentevioKwhToTarget)}\n" +
               $"Energy efficiency improvement: {EnergyImprovementPercent:0}%   ({energyNote})\n" +
               $"{yieldLine}\n" +
               $"Potential additional growing cycles per year: +{ExtraCyclesPerYear:0.0}\n\n" +
               $"{PitchConfidenceLabel}\n" +
               $"Yield per area: around +{pitchYieldPerAreaPercent:0}%   ·   Produce weight & BRIX: +{pitchWeightAndBrixPercent:0}%\n" +
               $"Cycle shortening: around {pitchCycleShorteningPercent:0}%   ·   {pitchPeakNote}\n" +
               $"{extraHarvestNote}\n\n" +
               "IR-enhanced wavelengths, plant-specific protocols, and ML control. Quality preserved. High-value crops first: strawberries, raspberries, cherry tomatoes.";
    }

    public string CompanyBriefingCopy()
    {
        // The <b> tags are Unity rich-text markup, so the target text component must have rich
        // text enabled for them to render as bold.
        return founderLine + "\n\n" +
               "<b>The problem</b>\n" +
               "A severe worldwide food shortage. UN SDG 2 — Zero Hunger.\n\n" +
               "<b>The solution</b>\n" +
               "Advanced photosynthesis lighting with specialized wavelengths (some newly used) and sophisticated control, proven in experiments over the past three years.\n\n" +
               "<b>Patent</b>\n" + patentTitle + "\n" + patentStatus + "\n" +
               "Wavelengths and smart lighting conditions cannot be measured with standard equipment. Protocols update each cycle from sensors and ML.\n\n" +
               "<b>Products</b>\n" + products + "\n\n" +
               $"<b>{PitchConfidenceLabel}</b>\n" +
               $"~{pitchYieldPerAreaPercent:0}% more yield per area, ~{pitchCycleShorteningPercent:0}% shorter cycles, +{pitchWeightAndBrixPercent:0}% produce weight and sugar (BRIX). {pitchPeakNote} {extraHarvestNote}\n\n" +
               "<b>Milestones and funding</b>\n" +
               "Proof of concept, grant awarded, patent filed. " + fundingAsk + "\n\n" +
               "<b>Markets</b>\n" + markets + " In-space agriculture is a longer-term opportunity.\n\n" +
               "<b>Team</b>\n" + team + "\n\n" +
               "<b>Contact</b>\n" + contact;
    }

    public string TechnologyCopy()
    {
        // Reuses the patent and product fields that the company briefing also prints, so editing
        // them changes both texts.
        return "Infrared-enhanced cultivation\n\n" +
               patentTitle + "\n" + patentStatus + "\n\n" +
               "The patented fixture uses a distinct spectral profile, including infrared, so more of the canopy is working. ML software continuously optimizes intensity and wavelengths. The cone is an illustrative coverage cue for investors — not a photon-map from the lab.\n\n" +
               "Two product configurations:\n" + products + "\n\n" +
               "Compare it with the standard beam: narrower, cooler, and less enveloping.";
    }

    string trialYieldLine()
    {
        // Yield numbers appear only when both are present and verified; otherwise a
        // placeholder line is shown.
        if (conventionalYield > 0f && rentevioYield > 0f && yieldVerified)
            return "Strawberry yield: " + FormatYield(conventionalYield) + " → " + FormatYield(rentevioYield) +
                   "   (+" + YieldImprovementPercent.ToString("0") + "%)";

        return "Strawberry yield in this scene: awaiting measured grams / plant";
    }

    /// <summary>
    /// Negative days are treated as zero, so energy can never be negative as long as wattage and
    /// photoperiod are not.
    /// </summary>
    float Kwh(float watts, float days) => watts * photoperiodHours * Mathf.Max(0f, days) / 1000f;

    public static ExperimentTrialData CreateDefault()
    {
        // The new instance takes the field initialisers above as its defaults. It is created in
        // memory and is not saved as a project asset here.
        var data = CreateInstance<ExperimentTrialData>();
        data.name = "StrawberryTrial";
        return data;
    }
}
