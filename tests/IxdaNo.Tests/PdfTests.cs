/*
 * Checks the PDF service end to end by rendering protocols and reading the result back as plain
 * text with the external pdftotext tool. The tool must be on the path. PdfText is shared with the
 * profile tests. Both tests here start from CsvTests.SampleProtocol and search the extracted text
 * for the protocol number, measurement names and contractor data.
 */
using System.Diagnostics;
using System.Text;
using IxdaNo.Data.Local.Services;
using IxdaNo.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace IxdaNo.Tests;

public class PdfTests
{
    /// <summary>The text of a PDF as poppler's pdftotext reads it.</summary>
    internal static string PdfText(byte[] pdf)
    {
        // pdftotext reads from a path, so the bytes go to a file in a folder from
        // TestEnvironment.NewFolder. The trailing "-" argument in the command sends the text to
        // standard output.
        var file = Path.Combine(TestEnvironment.NewFolder(), "doc.pdf");
        File.WriteAllBytes(file, pdf);
        using var process = Process.Start(new ProcessStartInfo("pdftotext", $"-enc UTF-8 \"{file}\" -")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        })!;
        var text = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A non-zero exit fails the test with pdftotext's error text, instead of handing back
        // empty text that would only fail later assertions.
        Assert.True(process.ExitCode == 0, "pdftotext failed: " + error);
        return text;
    }

    [Fact]
    public async Task GeneratePdf_HoldsProtocolNumberAndMeasurements()
    {
        await using var sp = await TestEnvironment.NewDataAsync();
        var pdf = sp.GetRequiredService<IPdfService>();
        var profile = new TechnicianProfile { CompanyName = "Elektro-Pomiar", FullName = "Adam Nowak" };

        var protocol = CsvTests.SampleProtocol();
        protocol.Remarks = null!;

        var bytes = pdf.GeneratePdf(protocol, profile);

        // A PDF file begins with "%PDF", so checking the first four bytes shows a PDF was produced
        // before any text is extracted.
        Assert.Equal("%PDF", Encoding.ASCII.GetString(bytes, 0, 4));
        var text = PdfText(bytes);
        Assert.Contains("12/2024", text);
        // Without remarks, a protocol with failed readings is not called correctly done.
        Assert.DoesNotContain("prawidłowo", text);
        Assert.Contains("Gn.1", text);
        Assert.Contains("RCD Kuchnia", text);
        Assert.Contains("L1-PE", text);
        Assert.Contains("Elektro-Pomiar", text);
    }

    [Fact]
    public async Task SavePdfToFile_WritesPdfWithSafeNumberInName()
    {
        await using var sp = await TestEnvironment.NewDataAsync();
        var pdf = sp.GetRequiredService<IPdfService>();
        // The path points two levels below a new test folder. The assertion below expects the file
        // to land exactly in that folder.
        var folder = Path.Combine(TestEnvironment.NewFolder(), "nested", "pdf");
        var protocol = CsvTests.SampleProtocol();
        // The doubled slash tests name cleaning. The file name must hold "PN_7_2025", while the
        // PDF body still shows "PN//7/2025" unchanged.
        protocol.ProtocolNumber = "PN//7/2025";

        var path = await pdf.SavePdfToFileAsync(protocol, new TechnicianProfile(), folder);

        Assert.Equal(folder, Path.GetDirectoryName(path));
        // The expected name is the prefix, then the cleaned number, then a group of eight digits
        // and a group of six digits.
        Assert.Matches(@"^Protokol_PN_7_2025_\d{8}_\d{6}\.pdf$", Path.GetFileName(path));
        var bytes = await File.ReadAllBytesAsync(path);
        Assert.Equal("%PDF", Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.Contains("PN//7/2025", PdfText(bytes));
    }
}
