/*
 * Encodes text as a QR code at error-correction level Q, returned either as SVG markup at 5 pixels
 * per module or as Base64 PNG bytes at 10 pixels per module.
 */
using QRCoder;

namespace IxdaNo.Data.Local.Services;

public class QrCodeService : IQrCodeService
{
    public string GenerateSvgQrCode(string content)
    {
        using var data = QRCodeGenerator.GenerateQrCode(content, QRCodeGenerator.ECCLevel.Q);
        return new SvgQRCode(data).GetGraphic(5);
    }

    public string GenerateBase64PngQrCode(string content)
    {
        using var data = QRCodeGenerator.GenerateQrCode(content, QRCodeGenerator.ECCLevel.Q);
        return Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(10));
    }
}
