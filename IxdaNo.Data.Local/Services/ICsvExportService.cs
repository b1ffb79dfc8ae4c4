/*
 * Builds CSV text from a protocol and an optional technician profile, saves it to a file,
 * optionally in a given folder, and opens a file by path.
 */
using IxdaNo.Shared;

namespace IxdaNo.Data.Local.Services;

public interface ICsvExportService
{
    string GenerateCsv(Protocol protocol, TechnicianProfile? profile = null);
    Task<string> ExportToFileAsync(Protocol protocol, TechnicianProfile? profile = null, string? customFolderPath = null);
    void OpenCsv(string filePath);
}
