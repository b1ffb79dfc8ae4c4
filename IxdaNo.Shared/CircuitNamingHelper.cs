using System.Text.RegularExpressions;

namespace IxdaNo.Shared;

/// <summary>
/// Smart name incrementer for consecutive measurements.
/// Detects a trailing number and increments by 1.
/// Examples: "Gn.1" → "Gn.2", "19.1" → "19.2", "De.09" → "De.10", "Test" → "Test" (no change)
/// </summary>
public static class CircuitNamingHelper
{
    /// <summary>
    /// The lazy prefix leaves every trailing digit to the number group, so "De.09" splits into
    /// "De." and "09".
    /// </summary>
    private static readonly Regex TrailingNumberRegex = new(@"^(.*?)(\d+)$", RegexOptions.Compiled);

    /// <summary>
    /// Auto-increments a circuit name that has a trailing number.
    /// Keeps any prefix (e.g. "Gn.", "19.").
    /// If no trailing number is found, the name is returned unchanged.
    /// </summary>
    public static string AutoIncrementName(string current)
    {
        if (string.IsNullOrWhiteSpace(current)) return string.Empty;

        // Matching runs on the trimmed text, but the no-match path returns the untrimmed input.
        var match = TrailingNumberRegex.Match(current.Trim());
        if (match.Success)
        {
            var prefix = match.Groups[1].Value;
            var numStr = match.Groups[2].Value;

            // TryParse fails only when the digit run overflows long, and then the name comes back
            // unchanged; leading zeros are lost, so "09" becomes "10" and "007" becomes "8".
            if (long.TryParse(numStr, out long num))
            {
                return $"{prefix}{num + 1}";
            }
        }

        // No trailing number found — return unchanged
        return current;
    }
}
