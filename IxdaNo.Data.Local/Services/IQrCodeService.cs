/*
 * Encodes text as a QR code, either as SVG or as a Base64 PNG string.
 */
namespace IxdaNo.Data.Local.Services;

public interface IQrCodeService
{
    string GenerateSvgQrCode(string content);
    string GenerateBase64PngQrCode(string content);
}
