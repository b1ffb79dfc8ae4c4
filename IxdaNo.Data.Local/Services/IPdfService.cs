/*
 * Renders a protocol and an optional technician profile as PDF bytes, saves it to a file, and
 * opens a file by path.
 */
using IxdaNo.Shared;

namespace IxdaNo.Data.Local.Services;

public interface IPdfService
{
    byte[] GeneratePdf(Protocol protocol, TechnicianProfile? profile = null);
    Task<string> SavePdfToFileAsync(Protocol protocol, TechnicianProfile? profile = null, string? customFolderPath = null);
    void OpenPdf(string filePath);
}
