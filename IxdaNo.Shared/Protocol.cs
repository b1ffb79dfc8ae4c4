using System.ComponentModel.DataAnnotations;

namespace IxdaNo.Shared;

/// <summary>
/// Inspection protocol, the root that rooms, the instrument and every measurement list hang from.
/// </summary>
public class Protocol : ISyncableEntity
{
    public int Id { get; set; }
    public bool IsDeleted { get; set; }

    public string UserId { get; set; } = string.Empty; // Powiązanie z Supabase Auth
    public Guid SyncId { get; set; } = Guid.NewGuid();
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public string ProtocolNumber { get; set; } = string.Empty;
    
    // INITIAL or PERIODIC
    public string Type { get; set; } = "INITIAL";
    
    /// <summary>
    /// Set in UTC, while the dashboard shows this value unchanged.
    /// </summary>
    public DateTime CreationDate { get; set; } = DateTime.UtcNow;
    public DateTime? NextExamDate { get; set; } // Kiedy nastepny pomiar? (np. +5 lat / +2 lata)
    
    public string ClientName { get; set; } = string.Empty;
    public string ClientAddress { get; set; } = string.Empty;
    public string InstallationPlace { get; set; } = string.Empty;
    public bool IsCompleted { get; set; }

    // Parametry otoczenia (Strona 2 PDF)
    public double? Temperature { get; set; }
    public int? Humidity { get; set; }
    public int? Pressure { get; set; }
    public string Weather { get; set; } = "Słonecznie";

    // 1.3 Parametry instalacji (Strona 3 PDF)
    public string NetworkSystem { get; set; } = "TN-S";
    public string ConnectionCable { get; set; } = string.Empty;
    public string MainProtection { get; set; } = string.Empty;
    public string MeterVoltage { get; set; } = "230/400 V";
    public string MeterAmperage { get; set; } = ""; // np. 32 A
    
    // 1.4 Instalacja odbiorcza (metraż)
    public int RoomCount { get; set; }
    public int LightingPoints { get; set; }
    public int SocketPoints { get; set; }
    public int PowerSockets { get; set; }
    public double TotalPowerKw { get; set; }

    // 1.5 Przyrządy
    public string MeterModel { get; set; } = string.Empty;
    public string MeterSerial { get; set; } = string.Empty;
    public string MeterInfo { get; set; } = string.Empty;
    public string MeterType { get; set; } = string.Empty;
    public DateTime? MeterCalibrationDate { get; set; }

    // Building type (e.g. Nowa, Istniejąca)
    public string BuildingType { get; set; } = "Nowa";

    // Uprawnienia Inżyniera (Strona 5 PDF)
    public string PermissionNumber_E { get; set; } = string.Empty;
    public string PermissionNumber_D { get; set; } = string.Empty;
    
    public string Remarks { get; set; } = "Instalacja wykonana zgodnie z projektem i normami. Usterek nie stwierdzono.";

    /// <summary>
    /// The instrument is linked both by local Id and by SyncId, so sync can resolve it across
    /// devices.
    /// </summary>
    public int? InstrumentId { get; set; }
    public Guid? InstrumentSyncId { get; set; }
    public Instrument? Instrument { get; set; }

    public List<Room> Rooms { get; set; } = new();
    
    // Legacy support
    public List<Measurement> Measurements { get; set; } = new();

    public List<MeasurementLoopImpedance> LoopImpedanceMeasurements { get; set; } = new();
    public List<MeasurementRCD> RcdMeasurements { get; set; } = new();
    public List<MeasurementGrounding> GroundingMeasurements { get; set; } = new();
    public List<MeasurementInsulation> InsulationMeasurements { get; set; } = new();

    public bool Check_ShockProtection { get; set; }
    public bool Check_FireProtection { get; set; }
    public bool Check_Conductors { get; set; }
    public bool Check_Settings { get; set; }
    public bool Check_Labels { get; set; }
    public bool Check_Access { get; set; }
    public bool Check_Diagrams { get; set; }

    /// <summary>
    /// Reading is true only when all seven checks pass; setting it to the other value overwrites
    /// every check with it. Setting the value it already has changes nothing, so a serializer or
    /// the database, which set it after the checks, keeps each check as stored.
    /// </summary>
    public bool IsVisualInspectionPassed
    {
        get => Check_ShockProtection && Check_FireProtection && Check_Conductors && Check_Settings && Check_Labels && Check_Access && Check_Diagrams;
        set
        {
            if (value == IsVisualInspectionPassed) return;
            Check_ShockProtection = value;
            Check_FireProtection = value;
            Check_Conductors = value;
            Check_Settings = value;
            Check_Labels = value;
            Check_Access = value;
            Check_Diagrams = value;
        }
    }
}
