using ZXing;
using ZXing.QrCode.Internal;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// An encoded QR code: the module matrix without its quiet zone.
/// </summary>
internal sealed class QrSymbol
{
    public int Version;
    public int Size;                // modules across (17 + 4 × Version)
    public bool[,] Modules = new bool[0, 0];   // [row, col], true = dark
}

/// <summary>
/// QR code encoding through ZXing's encoder (mode, version and mask chosen by ZXing).
/// </summary>
internal static class QrCodeEncoder
{
    /// <summary>Encodes the content; throws ArgumentException when it does not fit even version 40.</summary>
    public static QrSymbol Encode(string content, QrErrorCorrection ecc)
    {
        QRCode code;
        try { code = Encoder.encode(content, Level(ecc), Hints(content)); }
        catch (WriterException)
        {
            throw new ArgumentException($"The content is too long for a QR code at error-correction level {ecc} " +
                $"({content.Length} characters).");
        }
        var m = code.Matrix;
        var modules = new bool[m.Height, m.Width];
        for (int row = 0; row < m.Height; row++)
            for (int col = 0; col < m.Width; col++)
                modules[row, col] = m[col, row] == 1;   // ByteMatrix is indexed [x, y]
        return new QrSymbol { Version = code.Version.VersionNumber, Size = m.Width, Modules = modules };
    }

    /// <summary>The smallest version that holds the content, or -1 when none does.</summary>
    public static int RequiredVersion(string content, QrErrorCorrection ecc)
    {
        try { return Encoder.encode(content, Level(ecc), Hints(content)).Version.VersionNumber; }
        catch (WriterException) { return -1; }
    }

    public static int SizeForVersion(int version) => 17 + 4 * version;

    private static ErrorCorrectionLevel Level(QrErrorCorrection ecc) => ecc switch
    {
        QrErrorCorrection.L => ErrorCorrectionLevel.L,
        QrErrorCorrection.Q => ErrorCorrectionLevel.Q,
        QrErrorCorrection.H => ErrorCorrectionLevel.H,
        _ => ErrorCorrectionLevel.M,
    };

    // ZXing's byte mode defaults to ISO-8859-1; text outside Latin-1 is sent as UTF-8 (with an ECI)
    // instead of being turned into '?'.
    private static Dictionary<EncodeHintType, object>? Hints(string content) =>
        content.Any(c => c > '\u00FF') ? new() { [EncodeHintType.CHARACTER_SET] = "UTF-8" } : null;
}
