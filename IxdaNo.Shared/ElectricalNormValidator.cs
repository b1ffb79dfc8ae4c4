using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace IxdaNo.Shared;

/// <summary>
/// Shared validator enforcing electrical installation norms.
/// </summary>
public static class ElectricalNormValidator
{
    /// <summary>
    /// Calculates potential short-circuit current (Ik) based on Zs and nominal voltage (Un).
    /// Formula: Ik = Un / Zs
    /// </summary>
    public static double CalculateShortCircuitCurrent(double zsOhm, double nominalVoltageV = 230)
    {
        // Impedances at or below 0.0001 Ω are treated as no reading, which avoids a division by
        // zero or a huge current; 0 means not computable.
        if (double.IsNaN(zsOhm) || double.IsInfinity(zsOhm) || zsOhm <= 0.0001 || nominalVoltageV <= 0)
            return 0;

        // Example: 230 V / 0.5 Ω = 460.0 A.
        return Math.Round(nominalVoltageV / zsOhm, 1);
    }

    /// <summary>
    /// Parses fuse/breaker type (e.g. B16, C10, gG63) and calculates maximum allowed Zs.
    /// </summary>
    public static double? GetMaxAllowedLoopImpedance(string fuseType, double nominalVoltageV = 230)
    {
        // Null means the limit is unknown, and the caller then picks its own fallback.
        if (string.IsNullOrWhiteSpace(fuseType) || nominalVoltageV <= 0)
            return null;

        // Parse letter type and numeric amperage
        var match = Regex.Match(fuseType.Trim(), @"(?<type>[BCD]|gG)\s*(?<in>\d+)", RegexOptions.IgnoreCase);
        if (!match.Success)
            return null;

        // Upper-casing makes gG match the "GG" case below.
        var characteristic = match.Groups["type"].Value.ToUpperInvariant();
        if (!double.TryParse(match.Groups["in"].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var inAmps) || inAmps <= 0)
            return null;

        // Standard breaker tripping multipliers
        double tripMultiplier = characteristic switch
        {
            "B" => 5.0,  // Type B: 3In to 5In (conservative upper bound 5In)
            "C" => 10.0, // Type C: 5In to 10In
            "D" => 20.0, // Type D: 10In to 20In
            "GG" => 5.0, // gG: 4In to 5In
            _ => 5.0
        };

        // Example: C16 gives 10 × 16 = 160 A, so max Zs = 230 / 160 = 1.44 Ω after rounding to two
        // places.
        var iTripAmps = tripMultiplier * inAmps;
        
        // Max Zs allowed = Un / Itrip
        var maxZs = nominalVoltageV / iTripAmps;
        return Math.Round(maxZs, 2);
    }

    /// <summary>
    /// Validates loop impedance and marks compliance status.
    /// </summary>
    public static bool EvaluateLoopImpedance(MeasurementLoopImpedance measurement, double nominalVoltageV = 230)
    {
        if (measurement == null) throw new ArgumentNullException(nameof(measurement));

        // Ik is always overwritten, even when the measurement then fails.
        measurement.ShortCircuitCurrent = CalculateShortCircuitCurrent(measurement.Zs_Measured, nominalVoltageV);

        // A missing or zero reading fails outright, before any fuse limit is considered.
        if (measurement.Zs_Measured <= 0)
        {
            measurement.IsPassed = false;
            return false;
        }

        var maxZs = GetMaxAllowedLoopImpedance(measurement.FuseType, nominalVoltageV);
        if (maxZs.HasValue)
        {
            // The bound is inclusive, so a reading equal to the rounded limit passes.
            measurement.IsPassed = measurement.Zs_Measured <= maxZs.Value;
        }
        else
        {
            // Fallback loop limit of 2.87 Ohms
            measurement.IsPassed = measurement.Zs_Measured <= 2.87;
        }

        return measurement.IsPassed;
    }

    /// <summary>
    /// Validates RCD measurement criteria: max trip time and trip current limits.
    /// </summary>
    public static bool EvaluateRcd(int ratedCurrentMa, double tripTimeMs, double tripCurrentMa = 0, bool isSelectiveTypeS = false)
    {
        // A non-positive rated current or trip time counts as a fail rather than a skip.
        if (ratedCurrentMa <= 0 || tripTimeMs <= 0)
            return false;

        // Selective (S) devices must trip no sooner than 130 ms and no later than 500 ms; all
        // other types must trip within 300 ms.
        bool timeOk = isSelectiveTypeS
            ? (tripTimeMs >= 130.0 && tripTimeMs <= 500.0)
            : (tripTimeMs <= 300.0);

        bool currentOk = true;
        // A trip current of 0 means it was not measured, so only the time is checked. Example: for
        // 30 mA the accepted band is 15–30 mA inclusive.
        if (tripCurrentMa > 0)
        {
            double lowerLimit = 0.5 * ratedCurrentMa;
            double upperLimit = 1.0 * ratedCurrentMa;
            currentOk = tripCurrentMa >= lowerLimit && tripCurrentMa <= upperLimit;
        }

        return timeOk && currentOk;
    }

    /// <summary>
    /// Validates full RCD measurement record.
    /// </summary>
    public static bool EvaluateRcd(MeasurementRCD measurement, bool isSelectiveTypeS = false)
    {
        if (measurement == null) throw new ArgumentNullException(nameof(measurement));

        // Type S is detected from the text "[S]" in the name in any case, or from the caller's
        // flag.
        bool typeS = isSelectiveTypeS || (measurement.Name?.Contains("[S]", StringComparison.OrdinalIgnoreCase) == true);
        // Missing values become 0, so a record without a rated current or trip time always fails.
        measurement.IsPassed = EvaluateRcd(
            measurement.RcdRatedCurrent ?? 0,
            measurement.RcdTripTime ?? 0,
            measurement.RcdTripCurrent ?? 0,
            typeS);

        return measurement.IsPassed;
    }

    /// <summary>
    /// Validates insulation resistance based on nominal test voltage.
    /// </summary>
    public static bool EvaluateInsulation(double rIsoMOhm, double? testVoltageV = 500)
    {
        if (double.IsNaN(rIsoMOhm) || rIsoMOhm <= 0)
            return false;

        // >= 1 MΩ przy 500V DC. SELV/PELV 250V >= 0.5 MΩ
        double minimumRequiredMOhm = testVoltageV.HasValue && testVoltageV.Value <= 250 ? 0.5 : 1.0;
        return rIsoMOhm >= minimumRequiredMOhm;
    }

    /// <summary>
    /// Evaluates insulation measurement record.
    /// </summary>
    public static bool EvaluateInsulation(MeasurementInsulation measurement)
    {
        if (measurement == null) throw new ArgumentNullException(nameof(measurement));

        measurement.IsPassed = EvaluateInsulation(measurement.R_Iso_Measured, measurement.Voltage);
        return measurement.IsPassed;
    }

    /// <summary>
    /// Evaluates grounding resistance measurement (must be <= 10 Ω or the given limit).
    /// </summary>
    public static bool EvaluateGrounding(double? raReOhm, double maxAllowedOhm = 10.0)
    {
        // A null, NaN or non-positive resistance fails.
        if (!raReOhm.HasValue || double.IsNaN(raReOhm.Value) || raReOhm.Value <= 0)
            return false;

        return raReOhm.Value <= maxAllowedOhm;
    }

    /// <summary>
    /// Evaluates grounding measurement record (must be <= 10 Ω or the given limit).
    /// </summary>
    public static bool EvaluateGrounding(MeasurementGrounding measurement, double maxAllowedOhm = 10.0)
    {
        if (measurement == null) throw new ArgumentNullException(nameof(measurement));

        measurement.IsPassed = EvaluateGrounding(measurement.Ra_Re_Measured, maxAllowedOhm);
        return measurement.IsPassed;
    }

    /// <summary>
    /// Safely parses measurement decimals (handles , and . decimal separators).
    /// </summary>
    public static bool TryParseMeasurementDecimal(string? input, out double result)
    {
        // On failure result stays 0, so callers must check the return value.
        result = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        // A comma becomes the decimal point, so "0,45" parses as 0.45; a value with thousands
        // separators such as "1,234.5" becomes "1.234.5" and fails.
        var normalized = input.Trim().Replace(',', '.');
        return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
    }
}
