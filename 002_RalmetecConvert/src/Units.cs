using System.Globalization;

namespace Ralmetec.Convert;

/// <summary>
/// What unit the geometry was saved in, and therefore how much to scale it by
/// to get feet.
///
/// The facts available are what the file itself says about its unit and the
/// size of the model.
/// </summary>
internal static class Units
{
    /// <summary>
    /// The units a file may be in: name, feet per unit, and how likely each is
    /// before the size is looked at.
    /// </summary>
    private static readonly (string Name, double FeetPerUnit, double Prior)[] candidates =
    [
        ("m", 1 / 0.3048, 0.35),
        ("cm", 1 / 30.48, 0.25),
        ("mm", 1 / 304.8, 0.20),
        ("in", 1d / 12, 0.15),
        ("ft", 1, 0.05),
    ];

    /// <summary>The largest dimension, in feet, that scores best.</summary>
    private const double TypicalFeet = 5d;

    /// <summary>The range of largest dimensions, in feet, that count as plausible.</summary>
    private const double MinPlausible = 0.3;
    /// <summary>
    /// Upper bound: 80 units of metres comes to about 262 ft, so metres fails it and size inference
    /// takes over.
    /// </summary>
    private const double MaxPlausible = 80d;

    /// <param name="forced">auto, or one of the candidate names.</param>
    public static UnitDecision Decide(string format, Dictionary<string, string> meta,
        string forced, double rawMaxDimension)
    {
        // Any value other than auto must name a candidate, or conversion stops with an error.
        if (!forced.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            var named = candidates.FirstOrDefault(x => x.Name.Equals(forced, StringComparison.OrdinalIgnoreCase));
            // A miss leaves a default tuple, and its null Name is the sign that no candidate
            // matched.
            if (named.Name is null)
                throw new ConvertFailure($"The unit {forced} is not one the converter knows (auto, mm, cm, m, in or ft).");
            return new UnitDecision { Chosen = named.Name, FeetPerUnit = named.FeetPerUnit, Confidence = 1,
                Reason = "forced by option" };
        }

        // What the file says about its unit, if anything. FBX gives centimetres
        // per unit, glTF is always metres, USD gives metres per unit (centimetres
        // when it is missing), and files this pipeline wrote name their unit.
        (string Name, double FeetPerUnit)? declared = null;

        // For example, UnitScaleFactor 2.54 gives 2.54 / 30.48 = 0.0833 ft per unit, which is
        // inches.
        if (format == "fbx" && meta.TryGetValue("UnitScaleFactor", out var scale)
            && double.TryParse(scale, NumberStyles.Float, CultureInfo.InvariantCulture, out var unitScale) && unitScale > 0)
            declared = (Describe(unitScale), unitScale / 30.48);          // centimetres per unit, to feet
        else if (format is "gltf" or "glb")
            declared = ("m", 1 / 0.3048);                                 // glTF is always metres
        else if (format.StartsWith("usd"))
        {
            // Missing, unparsable or non-positive metersPerUnit falls back to 0.01, so the file is
            // read as centimetres.
            var perUnit = meta.TryGetValue("USD.metersPerUnit", out var m)
                && double.TryParse(m, NumberStyles.Float, CultureInfo.InvariantCulture, out var mpu) && mpu > 0
                ? mpu : 0.01;
            // Times 100 turns metres per unit into centimetres per unit for naming: 0.01 becomes
            // 1, cm.
            declared = (Describe(perUnit * 100), perUnit / 0.3048);
        }
        else if (meta.TryGetValue("Source.Unit", out var written))
        {
            // An exporter this pipeline wrote. Trust what it wrote first.
            var named = candidates.FirstOrDefault(x => x.Name.Equals(written, StringComparison.OrdinalIgnoreCase));
            if (named.Name is not null)
                declared = (named.Name, named.FeetPerUnit);
        }

        // A declared unit is kept only when it gives a plausible size; otherwise it goes only into
        // the reason.
        if (declared is { } d)
        {
            var feet = rawMaxDimension * d.FeetPerUnit;
            // Example: 5000 mm gives 5000 / 304.8 = 16.4 ft, inside 0.3 to 80, so the declared
            // unit stands.
            if (feet is >= MinPlausible and <= MaxPlausible)
                return new UnitDecision { Declared = d.Name, Chosen = d.Name, FeetPerUnit = d.FeetPerUnit,
                    Confidence = 1, Reason = $"declared by the file; largest dimension {feet:0.##} ft" };
        }

        // Nothing written, or what was written gives an implausible size.
        // Score each scale by how far the size it produces is from a typical
        // model (on a log scale, so twice as big and half as big are equally far
        // off), weighted by how likely that scale is a priori.
        var sigma = Math.Log(3); // a factor of three off scores e^-1/2
        // An implausible size scores zero whatever its prior.
        var scored = candidates.Select(c =>
        {
            var feet = rawMaxDimension * c.FeetPerUnit;
            // Example: 2 m is 6.56 ft; ln(6.56 / 5) = 0.27, so the weight is about 0.97 and the
            // score 0.35 × 0.97 = 0.34.
            var myFeet = feet is < MinPlausible or > MaxPlausible ? 0
                : Math.Exp(-Math.Pow(Math.Log(feet / TypicalFeet), 2) / (2 * sigma * sigma));
            return (c, feet, score: c.Prior * myFeet);
        }).OrderByDescending(x => x.score).ToList();

        // There are always five candidates, so the list is never empty even when every score is
        // zero.
        var top = scored[0];
        // When every score is zero, confidence is 0 and the first candidate in sort order is
        // chosen.
        var total = scored.Sum(x => x.score);
        return new UnitDecision
        {
            Declared = declared is { } dd ? dd.Name : null,
            Chosen = top.c.Name,
            FeetPerUnit = top.c.FeetPerUnit,
            Confidence = total > 0 ? System.Math.Round(top.score / total, 2) : 0,
            Reason = (declared is { } ddd
                    ? $"declared {ddd.Name} gives an implausible size; "
                    : "no unit in file; ")
                + $"inferred from size: " + string.Join(", ",
                    scored.Select(x => $"{x.c.Name}={x.feet:0.##}ft")),
        };
    }

    /// <summary>
    /// Only exact values get a short name; 2.5400001 would read "2.54 cm/unit".
    /// </summary>
    private static string Describe(double cmPerUnit) => cmPerUnit switch
    {
        0.1 => "mm", 1 => "cm", 2.54 => "in", 30.48 => "ft", 100 => "m",
        _ => cmPerUnit.ToString("0.####", CultureInfo.InvariantCulture) + " cm/unit",
    };
}
