/*
 * Keeps one flat reading that mixes loop, insulation, earth and RCD values. Validate recomputes
 * IsPassed with its own fixed limits, apart from ElectricalNormValidator. The reading has no
 * ISyncableEntity fields.
 */
using System.Text.Json.Serialization;

namespace IxdaNo.Shared;

public class Measurement
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public double Zs_Measured { get; set; } = 0.0;
    public string FuseType { get; set; } = "B16";
    public double R_Iso_Measured { get; set; } = 0.0;
    /// <summary>
    /// Stays true until Validate runs and overwrites it; insulation must reach 1.0 MΩ in every
    /// branch.
    /// </summary>
    public bool IsPassed { get; set; } = true;

    public int? RoomId { get; set; }
    [JsonIgnore]
    public Room? Room { get; set; }

    // ─── Ground / RCD / Extended properties ───
    public double? Ra_Re_Measured { get; set; }
    public int? RcdRatedCurrent { get; set; }
    public double? RcdTripTime { get; set; }
    public double? RcdTripCurrent { get; set; }

    // Navigation properties
    public int ProtocolId { get; set; }
    [JsonIgnore]
    public Protocol? Protocol { get; set; }
    
    public string? PhotoUrl { get; set; }

    // Network voltage (Un)
    public double? Voltage { get; set; }

    // Derived, calculated prospective short-circuit current (Ik)
    public double? ShortCircuitCurrent { get; set; }

    public void Validate()
    {
        bool isIsoOk = R_Iso_Measured >= 1.0;

        // Zerowanie/Impedancja (Dla RCD bierzemy inną logikę)
        bool isLoopOk = false;
        // A fuse label containing RCD or Różnic switches to the residual-current test instead of
        // the impedance limit.
        if (FuseType.Contains("RCD") || FuseType.Contains("Różnic"))
        {
            // Prosta walidacja RCD (In=30mA, czas <= 300ms)
            bool timeOk = RcdTripTime.HasValue && RcdTripTime.Value <= 300;
            // A missing rating defaults to 30, so trip current must lie from 15 to 30; a missing
            // trip current or time fails.
            var rated = RcdRatedCurrent ?? 30;
            double minCurrent = rated * 0.5;
            double maxCurrent = rated * 1.0;
            bool currentOk = false;
            if (RcdTripCurrent.HasValue)
                currentOk = RcdTripCurrent.Value >= minCurrent && RcdTripCurrent.Value <= maxCurrent;
            isLoopOk = timeOk && currentOk;
        }
        else
        {
            double Uo = 230.0;

            // Prąd znamionowy z oznaczenia (np "C16" -> In:16)
            var numbers = new string(FuseType.Where(char.IsDigit).ToArray());
            // Every digit of the label is joined and parsed; with no digits, In stays 0 and the
            // loop check fails.
            double.TryParse(numbers, out double In);

            if(In > 0)
            {
                // Krotność prądu zadziałania wg charakterystyki
                if (FuseType.StartsWith("B")) In *= 5.0;
                else if (FuseType.StartsWith("C")) In *= 10.0;
                else if (FuseType.StartsWith("D")) In *= 20.0;
                else In *= 5.0;
                
                // Worked case: "B16" gives In 16, times 5 is 80, and 2/3 of 230/80 = 2.875 sets a
                // limit of about 1.92 Ω.
                double maxZs = 2.0 / 3.0 * (Uo / In);
                isLoopOk = Zs_Measured <= maxZs;
            }
        }

        IsPassed = isIsoOk && isLoopOk;
    }
}
