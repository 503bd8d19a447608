namespace Seltevan.PdfEditor;

/// <summary>
/// Pixel-space barcode scan result. The points/images are in the coordinate system of the
/// supplied raster and must be converted by the caller before mapping back to PDF user space.
/// </summary>
public sealed record PdfBarcodeScanResult(
    int Index,
    string BarcodeType,
    string Value,
    PdfPointF[] Points,
    byte[]? PreprocessedImagePng
);
