/*
 * Exercises the technician profile service, which keeps its data in a JSON file resolved next to
 * the database, and the QR code service. The profile test walks the states in order: no profile,
 * saved, onboarding completed. It then lets the PDF service fall back to the saved profile when
 * none is passed. The QR test checks both the SVG output and the base64 PNG output.
 */
using IxdaNo.Data.Local;
using IxdaNo.Data.Local.Services;
using IxdaNo.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace IxdaNo.Tests;

public class ProfileAndQrTests
{
    [Fact]
    public async Task Profile_SaveGetOnboarding_AndPdfReadsSavedFile()
    {
        // The profile file is deleted before the services start, so the test begins with no
        // profile. The finally block deletes it again, so later tests do not inherit it.
        var file = DatabasePathResolver.GetDatabaseFilePath("technician_profile.json");
        File.Delete(file);
        await using var sp = await TestEnvironment.NewDataAsync();
        var service = sp.GetRequiredService<ITechnicianProfileService>();
        try
        {
            Assert.Null(await service.GetProfileAsync());
            Assert.False(await service.IsOnboardingCompletedAsync());

            var profile = new TechnicianProfile { FullName = "Adam Nowak", CompanyName = "Zakład Elektryczny Volt", Nip = "5261040828", DefaultInstrumentCalibrationDate = new DateTime(2025, 6, 1) };
            await service.SaveProfileAsync(profile);
            var read = await service.GetProfileAsync();
            Assert.Equal(("Adam Nowak", "Zakład Elektryczny Volt", "5261040828", new DateTime(2025, 6, 1)),
                (read!.FullName, read.CompanyName, read.Nip, read.DefaultInstrumentCalibrationDate));
            // Saving a profile alone leaves onboarding open. Only CompleteOnboardingAsync below
            // turns it on.
            Assert.False(await service.IsOnboardingCompletedAsync());

            await service.CompleteOnboardingAsync(read);
            // CompleteOnboardingAsync sets the flag on the object passed in, as well as in what
            // IsOnboardingCompletedAsync reads.
            Assert.True(read.IsOnboardingCompleted);
            Assert.True(await service.IsOnboardingCompletedAsync());
            Assert.True(File.Exists(file));

            // Without a profile argument the PDF takes the contractor from the saved file.
            var text = PdfTests.PdfText(sp.GetRequiredService<IPdfService>().GeneratePdf(CsvTests.SampleProtocol()));
            Assert.Contains("Zakład Elektryczny Volt", text);
            Assert.Contains("Adam Nowak", text);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task QrCode_AsSvgAndBase64Png()
    {
        await using var sp = await TestEnvironment.NewDataAsync();
        var qr = sp.GetRequiredService<IQrCodeService>();

        var svg = qr.GenerateSvgQrCode("IXDANO:P/12/2024");
        // The PNG arrives as base64 text and is decoded to bytes. Its first eight bytes are then
        // compared with the fixed PNG signature below.
        var png = Convert.FromBase64String(qr.GenerateBase64PngQrCode("IXDANO:P/12/2024"));

        Assert.Contains("<svg", svg);
        Assert.Contains("</svg>", svg);
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, png[..8]);
    }
}
