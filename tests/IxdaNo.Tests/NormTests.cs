/*
 * Pins the thresholds of the static norm validator: short-circuit current from Zs, the loop
 * impedance limit per fuse, RCD trip time and current bands, insulation limits by test voltage,
 * and the grounding limit. The record overloads are checked both for their return value and for
 * writing IsPassed. Two helpers, for decimal input and for circuit names, are covered at the end.
 */
using IxdaNo.Shared;

namespace IxdaNo.Tests;

public class NormTests
{
    [Theory]
    [InlineData(0.5, 230, 460.0)]      // Ik = Un / Zs
    [InlineData(0.45, 230, 511.1)]     // rounded to one place
    [InlineData(0.0001, 230, 0.0)]     // guard: at or below 0.0001 Ω is no reading
    [InlineData(0.0, 230, 0.0)]
    [InlineData(-1.0, 230, 0.0)]
    [InlineData(double.NaN, 230, 0.0)]
    [InlineData(0.5, 0, 0.0)]
    public void ShortCircuitCurrent_IsUnOverZs_WithGuards(double zs, double un, double expected)
    {
        Assert.Equal(expected, ElectricalNormValidator.CalculateShortCircuitCurrent(zs, un));
    }

    [Theory]
    [InlineData("B16", 2.88)]   // 230 / (5 × 16)
    [InlineData("C16", 1.44)]   // 230 / (10 × 16)
    [InlineData("D16", 0.72)]   // 230 / (20 × 16)
    [InlineData("gG63", 0.73)]  // 230 / (5 × 63)
    [InlineData(" c 10 ", 2.3)] // case and spaces ignored
    [InlineData("", null)]
    [InlineData("X16", null)]
    [InlineData("B0", null)]
    [InlineData("B", null)]
    public void MaxLoopImpedance_PerFuseCharacteristic(string fuse, double? expected)
    {
        // Limits come out rounded to two places, e.g. gG63: 230 / 315 = 0.730… → 0.73. An unknown
        // letter, a zero rating or a missing rating gives null.
        Assert.Equal(expected, ElectricalNormValidator.GetMaxAllowedLoopImpedance(fuse));
    }

    [Theory]
    [InlineData("B16", 2.88, true)]  // inclusive bound
    [InlineData("B16", 2.89, false)]
    [InlineData("C10", 2.30, true)]
    [InlineData("C10", 2.31, false)]
    [InlineData("", 2.87, true)]     // unknown fuse → 2.87 Ω fallback
    [InlineData("", 2.88, false)]
    [InlineData("XYZ", 2.87, true)]
    [InlineData("B16", 0.0, false)]  // no reading fails outright
    public void LoopImpedance_IsEvaluatedAgainstLimit_AndIkIsWritten(string fuse, double zs, bool passed)
    {
        // IsPassed starts opposite to the expected verdict and ShortCircuitCurrent starts at 99,
        // so the asserts prove that the evaluator overwrites both.
        var m = new MeasurementLoopImpedance { FuseType = fuse, Zs_Measured = zs, IsPassed = !passed, ShortCircuitCurrent = 99 };

        Assert.Equal(passed, ElectricalNormValidator.EvaluateLoopImpedance(m));
        Assert.Equal(passed, m.IsPassed);
        // The stored Ik equals the one-argument calculation whatever the verdict, so a Zs of 0
        // stores 0.
        Assert.Equal(ElectricalNormValidator.CalculateShortCircuitCurrent(zs), m.ShortCircuitCurrent);
    }

    [Theory]
    // normal type: t ≤ 300 ms
    [InlineData(30, 300.0, 0.0, false, true)]
    [InlineData(30, 300.1, 0.0, false, false)]
    // selective [S]: 130 ms ≤ t ≤ 500 ms
    [InlineData(30, 129.9, 0.0, true, false)]
    [InlineData(30, 130.0, 0.0, true, true)]
    [InlineData(30, 500.0, 0.0, true, true)]
    [InlineData(30, 500.1, 0.0, true, false)]
    // trip current band 0.5–1.0 IΔn (0 = not measured, skipped)
    [InlineData(30, 20.0, 14.9, false, false)]
    [InlineData(30, 20.0, 15.0, false, true)]
    [InlineData(30, 20.0, 30.0, false, true)]
    [InlineData(30, 20.0, 30.1, false, false)]
    // missing rated current or time fails
    [InlineData(0, 20.0, 0.0, false, false)]
    [InlineData(30, 0.0, 0.0, false, false)]
    public void Rcd_TimeAndCurrentLimits(int ratedMa, double timeMs, double currentMa, bool typeS, bool passed)
    {
        // With 30 mA rated, the trip current band is 15 to 30 mA inclusive, so 14.9 and 30.1 fail.
        // A current of 0 skips that check, while a rated current or time of 0 fails.
        Assert.Equal(passed, ElectricalNormValidator.EvaluateRcd(ratedMa, timeMs, currentMa, typeS));
    }

    [Theory]
    [InlineData("RCD [S] główny", 100.0, false)] // "[S]" in the name makes it selective
    [InlineData("rcd [s]", 200.0, true)]         // in any case
    [InlineData("RCD główny", 100.0, true)]
    public void RcdRecord_SelectiveTypeFromName(string name, double timeMs, bool passed)
    {
        var m = new MeasurementRCD { Name = name, RcdRatedCurrent = 30, RcdTripTime = timeMs };
        // The record overload takes the selective flag from [S] in the name: 100 ms is below the
        // 130 ms selective minimum, so the first case fails.
        Assert.Equal(passed, ElectricalNormValidator.EvaluateRcd(m));
        Assert.Equal(passed, m.IsPassed);
    }

    [Fact]
    public void RcdRecord_WithoutTimeOrRatedCurrent_Fails()
    {
        var noTime = new MeasurementRCD { Name = "a", RcdRatedCurrent = 30, IsPassed = true };
        var noRated = new MeasurementRCD { Name = "b", RcdTripTime = 20, IsPassed = true };
        // A missing time or an unset rated current fails, and the IsPassed of true set beforehand
        // is cleared.
        Assert.False(ElectricalNormValidator.EvaluateRcd(noTime));
        Assert.False(ElectricalNormValidator.EvaluateRcd(noRated));
        Assert.False(noTime.IsPassed || noRated.IsPassed);
    }

    [Theory]
    [InlineData(1.0, 500.0, true)]   // ≥ 1 MΩ at 500 V
    [InlineData(0.99, 500.0, false)]
    [InlineData(0.5, 250.0, true)]   // ≥ 0.5 MΩ at ≤ 250 V
    [InlineData(0.49, 250.0, false)]
    [InlineData(0.6, 251.0, false)]
    [InlineData(0.6, null, false)]   // no voltage → 1 MΩ
    [InlineData(0.0, 250.0, false)]
    public void Insulation_LimitDependsOnTestVoltage(double rIso, double? volts, bool passed)
    {
        var m = new MeasurementInsulation { R_Iso_Measured = rIso, Voltage = volts, IsPassed = !passed };
        // The 0.5 MΩ limit ends at exactly 250 V: at 251 V, 0.6 MΩ falls short of the 1 MΩ limit.
        Assert.Equal(passed, ElectricalNormValidator.EvaluateInsulation(m));
        Assert.Equal(passed, m.IsPassed);
    }

    [Theory]
    [InlineData(10.0, true)]
    [InlineData(10.01, false)]
    [InlineData(0.5, true)]
    [InlineData(null, false)]
    [InlineData(0.0, false)]
    public void Grounding_AtMostTenOhm_NullFails(double? ra, bool passed)
    {
        var m = new MeasurementGrounding { Ra_Re_Measured = ra, IsPassed = !passed };
        // The limit is inclusive at 10 Ω; a null or 0 reading fails.
        Assert.Equal(passed, ElectricalNormValidator.EvaluateGrounding(m));
        Assert.Equal(passed, m.IsPassed);
    }

    [Theory]
    [InlineData("0,45", true, 0.45)]
    [InlineData(" 1.5 ", true, 1.5)]
    [InlineData("1,234.5", false, 0.0)]
    [InlineData("abc", false, 0.0)]
    [InlineData("", false, 0.0)]
    [InlineData(null, false, 0.0)]
    public void TryParseMeasurementDecimal_AcceptsCommaOrDot(string? input, bool ok, double value)
    {
        // On failure the out value is 0; a string holding both a comma and a dot, such as 1,234.5,
        // is refused.
        Assert.Equal(ok, ElectricalNormValidator.TryParseMeasurementDecimal(input, out var result));
        Assert.Equal(value, result);
    }

    [Theory]
    [InlineData("Gn.1", "Gn.2")]
    [InlineData("19.1", "19.2")]
    [InlineData("De.09", "De.10")]
    [InlineData("L99", "L100")]
    [InlineData("Test", "Test")]
    [InlineData("", "")]
    [InlineData("   ", "")]
    public void AutoIncrementName_IncrementsTrailingNumber(string current, string expected)
    {
        // The trailing number is incremented and keeps its zero padding (De.09 → De.10), and it
        // may gain a digit (L99 → L100). A name with no trailing number comes back unchanged, and
        // whitespace alone comes back empty.
        Assert.Equal(expected, CircuitNamingHelper.AutoIncrementName(current));
    }
}
